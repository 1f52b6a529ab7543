using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Versus.Misc
{
    /// <summary>
    /// Fills the %token% placeholders of a chat template from the readable properties of the given
    /// objects. A property's token is its lower-cased name, or each [DynamicText] Name on it;
    /// [DynamicTextIgnore] leaves it out. Later objects override earlier ones, and %me% is the
    /// streamer's name. Tokens are matched ignoring case; unknown ones are left as written.
    /// </summary>
    public static class DynamicText
    {
        private static readonly Regex _token = new Regex("%([A-Za-z0-9_]+)%");

        public static string Parse(this string template, params object[] sources)
        {
            if (string.IsNullOrEmpty(template)) return template;
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["me"] = StreamerName() };
            foreach (var source in sources.Where(s => s != null))
                foreach (var property in source.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (property.GetIndexParameters().Length > 0 || !property.CanRead) continue;
                    if (Attribute.IsDefined(property, typeof(DynamicTextIgnoreAttribute), true)) continue;
                    var value = property.GetValue(source);
                    var names = (DynamicTextAttribute[])Attribute.GetCustomAttributes(property, typeof(DynamicTextAttribute), true);
                    if (names.Length == 0) values[property.Name] = Format(value, null);
                    foreach (var name in names) values[name.Name ?? property.Name] = Format(value, name.Format);
                }
            return _token.Replace(template, m => values.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);
        }

        private static string Format(object value, string format)
        {
            if (value == null) return string.Empty;
            if (value is BeatmapDifficulty difficulty) return Utilities.DifficultyToString(difficulty);
            if (format != null && value is IFormattable formattable) return formattable.ToString(format, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        private static string StreamerName()
        {
            if (!string.IsNullOrEmpty(Plugin.cfg?.TwitchUserName)) return Plugin.cfg.TwitchUserName;
            return Plugin.ChatCorePresent ? ChatName() : string.Empty;
        }

        // Touches ChatCore types, so it runs only when ChatCore is present.
        private static string ChatName() => ChatHandler.Connected ? ChatHandler.Self.DisplayName : string.Empty;
    }
}
