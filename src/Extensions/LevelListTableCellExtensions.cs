/*
 * Adds a hover hint to a level list cell by passing its RectTransform to the RectTransform
 * overload of AddHintText.
 */
using HMUI;
using UnityEngine;

namespace Versus.Extensions
{
    public static class LevelListTableCellExtensions
    {
        public static HoverHint AddHintText(this LevelListTableCell cell, string hint)
        {
            return (cell.transform as RectTransform).AddHintText(hint);
        }
    }
}
