/*
 * Adds a hover hint to a text element by passing its RectTransform to the RectTransform overload
 * of AddHintText.
 */
using HMUI;
using TMPro;
using UnityEngine;

namespace Versus.Extensions
{
    public static class TextMeshProUGUIExtensions
    {
        public static HoverHint AddHintText(this TextMeshProUGUI textMesh, string hint)
        {
            return (textMesh.transform as RectTransform).AddHintText(hint);
        }
    }
}
