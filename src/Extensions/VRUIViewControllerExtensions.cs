/*
 * Lets a ViewController build the same UI elements as the RectTransform helpers. Each call is
 * forwarded, with its arguments unchanged, to the matching extension on the controller's own
 * rectTransform. The elements therefore land directly under the view controller's root transform
 * and follow the same template lookup, centering and listener rules.
 */
using HMUI;
using System;
using UnityEngine;
using UnityEngine.UI;
using static Versus.Extensions.RectTransformExtensions;

namespace Versus.Extensions
{
    public static class VRUIViewControllerExtensions
    {
        public static Button CreateUIButton(this ViewController parent, string name, string buttonTemplate, Vector2 anchoredPosition, Vector2 sizeDelta, UnityEngine.Events.UnityAction onClick = null, string buttonText = "BUTTON", Sprite icon = null, bool removeStroke = false)
        {
            return parent.rectTransform.CreateUIButton(name, buttonTemplate, anchoredPosition, sizeDelta, onClick, buttonText, icon, removeStroke);
        }

        /// <summary>
        /// Here onClick and icon default to null; a null icon leaves the created image without a
        /// sprite, and a null onClick adds no handler.
        /// </summary>
        public static Button CreateIconButton(this ViewController parent, string name, string buttonTemplate, Vector2 anchoredPosition, Vector2 sizeDelta, UnityEngine.Events.UnityAction onClick = null, Sprite icon = null)
        {
            return parent.rectTransform.CreateIconButton(name, buttonTemplate, anchoredPosition, sizeDelta, onClick, icon);
        }

        public static Toggle CreateToggle(this ViewController parent, string name, Vector2 anchoredPosition, Vector2 sizeDelta, Action<bool> onToggle = null, Sprite placeHolder = null, Sprite checkMark = null, Color checkMarkColor = new Color())
        {
            return parent.rectTransform.CreateToggle(name, anchoredPosition, sizeDelta, onToggle, placeHolder, checkMark, checkMarkColor);
        }

        public static Button CreateBorderButton(this ViewController parent, string name, Vector2 anchoredPosition, Vector2 sizeDelta, UnityEngine.Events.UnityAction onClick = null, string buttonText = "BUTTON")
        {
            return parent.rectTransform.CreateBorderButton(name, anchoredPosition, sizeDelta, onClick, buttonText);
        }
    }
}
