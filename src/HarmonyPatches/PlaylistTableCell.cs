/*
 * Changes how pack cells show Versus packs. After the game fills a cell, the info text is replaced
 * with friend, mode, difficulty, song count and missing count, and availability refresh is skipped
 * for Versus packs. Other collections pass through both patches untouched.
 */
using System.Linq;
using HarmonyLib;
using Versus.Extensions;
using Versus.Misc;
using Versus.PlaylistHandling.Models;
using static Versus.Plugin;
using static Versus.VersusListManager;
using static Versus.Misc.Utilities;
using Polyglot;
using TMPro;

namespace Versus.HarmonyPatches
{
    [HarmonyPatch(typeof(AnnotatedBeatmapLevelCollectionTableCell), "SetData")]
    public class PlaylistTableCell_SetDataFromPack
    {
        public static void Postfix(AnnotatedBeatmapLevelCollectionTableCell __instance, TextMeshProUGUI ____infoText, IAnnotatedBeatmapLevelCollection annotatedBeatmapLevelCollection)
        {
            // The as-cast gives null for any other collection type, which ends the postfix early.
            var versusPack = annotatedBeatmapLevelCollection as VersusLevelPack;
            if (versusPack == null) { return; }

            // Update the info string
            string info = $"{versusPack.FriendName}\n" +
                $"{versusPack.GameMode}\n" +
                $"{(versusPack.IsNew ? "New " : string.Empty)}{DifficultyToString(versusPack.Difficulty)}\n" +
                $"\nSongs {versusPack.beatmapLevelCollection.beatmapLevels.Length}";

            // Added only when hashes are missing; for example, 3 missing appends "\nMissing 3".
            if (versusPack.MissingHashes.Count > 0)
            {
                info = $"{info}\nMissing {versusPack.MissingHashes.Count}";
            }

            // Written after the original SetData has run, so it overrides the text the game set.
            ____infoText.text = info;
        }
    }

    // Prevent requests to beatsaver for our custom playlist
    [HarmonyPatch(typeof(AnnotatedBeatmapLevelCollectionTableCell), "RefreshAvailabilityAsync")]
    public class PlaylistTableCell_RefreshAvailabilityAsync
    {
        /// <summary>
        /// Returning false skips the original method, and its tasks, for Versus packs only.
        /// </summary>
        public static bool Prefix(AdditionalContentModel contentModel, IAnnotatedBeatmapLevelCollection ____annotatedBeatmapLevelCollection)
        {
            // Prevent any task during this method from running
            return !(____annotatedBeatmapLevelCollection is VersusLevelPack);
        }
    }
}
