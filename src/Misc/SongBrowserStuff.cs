using HarmonyLib;
using IPA.Utilities;
using Versus.PlaylistHandling.Models;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Versus.Misc
{
    public class SongBrowserStuff
    {
        /// <summary>
        /// One-shot flag. EmptyVersusList sets it, and the next SelectLevelCollection call consumes
        /// and clears it.
        /// </summary>
        static bool _emptyVersusListOverride;

        internal static void ApplyPatch(Harmony harmony)
        {
            try
            {
                // If the second patch fails, the first stays applied.
                harmony.Patch(typeof(SongBrowser.UI.SongBrowserUI).GetMethod(nameof(SongBrowser.UI.SongBrowserUI.SelectLevelCollection), BindingFlags.Instance | BindingFlags.Public),
                        prefix: new HarmonyMethod(typeof(SongBrowserStuff).GetMethod(nameof(SelectLevelCollection_Prefix), BindingFlags.Public | BindingFlags.Static)));
                // This method is looked up by a string name, so a rename in SongBrowser makes
                // GetMethod return null.
                harmony.Patch(typeof(SongBrowser.UI.SongBrowserUI).GetMethod("UpdateLevelCollectionSelection", BindingFlags.Instance | BindingFlags.Public),
                        prefix: new HarmonyMethod(typeof(SongBrowserStuff).GetMethod(nameof(UpdateLevelCollectionSelection_Prefix), BindingFlags.Public | BindingFlags.Static)));
            }
            catch (Exception)
            {
                Plugin.Log.Debug("Error encountered trying to harmony patch SongBrowser, Versus List selection will miss-behave at times");
            }
        }

        internal static void EmptyVersusList()
        {
            _emptyVersusListOverride = true;
        }

        /// <summary>
        /// When an empty Versus list was selected, the level collection passed to the SongBrowser is replaced with null once.
        /// </summary>
        public static void SelectLevelCollection_Prefix(ref IAnnotatedBeatmapLevelCollection levelCollection)
        {
            if (_emptyVersusListOverride)
            {
                Plugin.Log.Info("VersusList category was selected, and is empty, overriding SongBrowser level collection!");
                levelCollection = null;
                _emptyVersusListOverride = false;
            }
        }

        /// <summary>
        /// Harmony fills the four-underscore parameters from the original's private fields of the
        /// same name. Returning false skips the original method.
        /// </summary>
        public static bool UpdateLevelCollectionSelection_Prefix(SongBrowser.SongBrowserModel ____model, SongBrowser.DataAccess.BeatSaberUIController ____beatUi, ref IAnnotatedBeatmapLevelCollection ____lastLevelCollection, bool ____uiCreated)
        {
            // Until SongBrowser has built its UI, the original always runs unchanged.
            if (!____uiCreated)
                return true;

            bool retVal = true;
            // Only .vslist files in the playlist folder count as Versus lists here. A missing
            // folder makes GetFiles throw.
            var playlists = Directory.GetFiles(Plugin.PlaylistPath, "*.vslist").ToList();

            // This causes issues in song browser, the original detected the IAnnotatedBeatmapLevelCollection is a PlaylistLevelCollection
            // and NOT an IPreviewBeatmapLevel thus crashing this method.
            // First Condition: Selected Collection was from a removed Versus Challenge, if so, select the category, and stop this method.
            if (playlists.Count == 0 && string.Equals(____model.Settings.currentLevelCategoryName, "42"))
            {
                Plugin.Log.Info($"Stopping SongBrowser UpdateLevelCollectionSelection because there are no versus lists.");
                ____beatUi.SelectLevelCategory(____model.Settings.currentLevelCategoryName);
                retVal = false;
            }
            //Case where if the COllection was not a VersusLevelCollection and get a VersusLevel to be selected, this will cause an Index out of range exception
            //and, and doesnt seem to work well. Basically: song browser not be on, go back to 1st chalenge, then click on VL's.
            //Track if the _lastLevelCollection was a VersusCollection, just let the song browser filter refresh.
            else if (playlists.Count > 0 && ____lastLevelCollection is not VersusLevelPack)
            {
                Plugin.Log.Info($"Clearing collection name");
                ____model.Settings.currentLevelCollectionName = "";
                // This branch needs VersusPacks to hold at least one pack whenever a .vslist file
                // exists. The first level of the first pack becomes SongBrowser's selected level.
                if (VersusListManager.VersusPacks[0].beatmapLevelCollection.beatmapLevels.Length != 0)
                {
                    ____model.Settings.currentLevelId = VersusListManager.VersusPacks[0].beatmapLevelCollection.beatmapLevels[0].levelID;
                }
            }
            return retVal;
        }

        public static void SongBrowserCancelFilter()
        {
            if (Plugin.SongBrowserPluginPresent)
            {
                // SongBrowser keeps its UI in a private field, so it is read by reflection.
                var songBrowserUI = SongBrowser.SongBrowserApplication.Instance.GetField<SongBrowser.UI.SongBrowserUI, SongBrowser.SongBrowserApplication>("_songBrowserUI");
                if (songBrowserUI)
                {
                    // Cancels only when a filter is set and the sort is not Original. Either one
                    // alone is left as is.
                    if (songBrowserUI.Model.Settings.filterMode is not SongBrowser.DataAccess.SongFilterMode.None && songBrowserUI.Model.Settings.sortMode is not SongBrowser.DataAccess.SongSortMode.Original)
                    {
                        Plugin.Log.Info("SongBrowsers current selected collection was a VersusList that has been removed, clearing it.");
                        songBrowserUI.CancelFilter();
                    }
                }
                else
                {
                    Plugin.Log.Debug("There was a problem obtaining SongBrowserUI object, unable to reset filters");
                }
            }
        }
    }
}
