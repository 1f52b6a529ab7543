/*
 * Formats a Color as a hex string such as "#FF8000", scaling each 0–1 channel to 0–255 and
 * dropping alpha.
 */
using System;
using UnityEngine;

namespace Versus.Extensions
{
    public static class ColorExtensions
    {
        public static string ToHashEntity(this Color colour)
        {
            /* "#000000" */
            string r = Convert.ToInt32(colour.r * 255).ToString("X2");
            // Convert.ToInt32 rounds to nearest even, so 0.5 * 255 = 127.5 gives 128, written
            // "80".
            string g = Convert.ToInt32(colour.g * 255).ToString("X2");
            string b = Convert.ToInt32(colour.b * 255).ToString("X2");
            return $"#{r}{g}{b}";
        }
    }
}
