using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TMPro;
using UnityEngine;
using Versus.Enums;
using Versus.Extensions;

namespace Versus.Misc
{
    public static class Utilities
    {
        private static readonly Dictionary<Modifiers, (string Short, string Name)> _modifierNames = new Dictionary<Modifiers, (string, string)>
        {
            { Modifiers.None, ("NONE", "No Modifiers") },
            { Modifiers.InstaFail, ("IF", "Insta Fail") },
            { Modifiers.BatteryEnergy, ("BE", "Battery Energy") },
            { Modifiers.DisappearingArrows, ("DA", "Disappearing Arrows") },
            { Modifiers.GhostNotes, ("GN", "Ghost Notes") },
            { Modifiers.FasterSong, ("FS", "Faster Song") },
            { Modifiers.NoFail, ("NF", "No Fail") },
            { Modifiers.NoObstacles, ("NO", "No Obstacles") },
            { Modifiers.NoBombs, ("NB", "No Bombs") },
            { Modifiers.SlowerSong, ("SS", "Slower Song") },
            { Modifiers.NoArrows, ("NA", "No Arrows") },
            { Modifiers.SmallCubes, ("SC", "Small Cubes") },
            { Modifiers.ProMode, ("PM", "Pro Mode") },
            { Modifiers.StrictAngle, ("SA", "Strict Angles") },
            { Modifiers.ZenMode, ("ZM", "Zen Mode") },
            { Modifiers.SuperFastSong, ("SF", "Super Fast Song") },
        };

        /// <summary>
        /// The game's difficulty names, with ExpertPlus written "Expert+".
        /// </summary>
        public static string DifficultyToString(BeatmapDifficulty difficulty) =>
            difficulty == BeatmapDifficulty.ExpertPlus ? "Expert+" : difficulty.ToString();

        private static IEnumerable<(string Short, string Name)> SetModifiers(Modifiers modifiers) =>
            _modifierNames.Where(m => modifiers.HasFlag(m.Key)).Select(m => m.Value);

        public static IEnumerable<string> ModifiersToShortList(Modifiers modifiers) => SetModifiers(modifiers).Select(m => m.Short);

        public static IEnumerable<string> ModifiersToList(Modifiers modifiers) => SetModifiers(modifiers).Select(m => m.Name);

        public static string ModifiersToShortString(Modifiers modifiers) => string.Join(",", ModifiersToShortList(modifiers));

        /// <summary>
        /// Shows message with a growing row of c ("Generating", "Generating.", ... "Generating...")
        /// until the caller stops the coroutine.
        /// </summary>
        public static IEnumerator MessageUpdater(TextMeshProUGUI text, string message, char c)
        {
            int count = 0;
            while (true)
            {
                text.SetText(message + new string(c, count));
                count = (count + 1) % 4;
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// The characteristic whose description is the game's serialized name; Standard when none is.
        /// </summary>
        public static Characteristic ToCharacteristic(string serializedName) =>
            Enum.GetValues(typeof(Characteristic)).Cast<Characteristic>().FirstOrDefault(c => c.GetDescription() == serializedName);

        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute?.Description ?? value.ToString();
        }

        public static string ToDurationString(this int seconds) => TimeSpan.FromSeconds(seconds).ToDuration();
    }
}
