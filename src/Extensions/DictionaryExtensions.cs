/*
 * Add-if-absent and compare-and-set updates for string dictionaries; neither throws on an existing
 * or missing key.
 */
using System.Collections.Generic;

namespace Versus.Extensions
{
    public static class DictionaryExtensions
    {
        public static void SafeAdd(this Dictionary<string, string> dict, string key, string value)
        {
            if (!dict.ContainsKey(key))
            {
                dict.Add(key, value);
            }
        }

        public static void SafeUpdate(this Dictionary<string, string> dict, string key, string oldValue, string newValue)
        {
            // Replaces the value only while it still equals oldValue; for example, a key holding
            // "x" with oldValue "y" stays "x".
            if (dict.ContainsKey(key) && string.Equals(dict[key], oldValue))
            {
                dict[key] = newValue;
            }
        }
    }
}
