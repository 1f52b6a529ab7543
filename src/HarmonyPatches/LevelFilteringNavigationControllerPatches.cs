/*
 * Adds a Versus Lists category to the game's level category selector and makes choosing it show
 * the Versus packs. The Setup prefix adds category value 42 to the enabled categories on every
 * call, and on the first call it also injects a VersusLevelCategoryInfo with its icon and widens
 * the selector. When that category is chosen, the UpdateSecondChildControllerContent prefix sets a
 * BSML-built no-data message, calls Reload, shows VersusPacks and skips the original method. Other
 * categories run the original unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using static Versus.Plugin;
using static Versus.VersusListManager;

namespace Versus.HarmonyPatches
{
    // Patch LevelFilteringNavigationController to show our levels
    [HarmonyPatch(typeof(LevelFilteringNavigationController), "UpdateSecondChildControllerContent",
        new[] { typeof(SelectLevelCategoryViewController.LevelCategory) })]
    public class LevelFilteringNavigationControllerPatches_UpdateSecondChildControllerContent
    {
        // Must equal the value injected by SelectLevelCategoryViewController_Setup, or choosing
        // the new button will never match here.
        private const SelectLevelCategoryViewController.LevelCategory VersusLevelCategory = (SelectLevelCategoryViewController.LevelCategory)42;

        private static readonly string _versusNoDataInfoBsml = "<vertical><text color=\"#f9f9f9aa\" text=\"You don't have any Versus Lists generated.\" /></vertical>";
        // Built on first selection and reused afterwards.
        private static GameObject _versusNoDataInfo;
        // Last category passed to this prefix, stored as int and starting at 0, so the empty-list
        // handling fires only when switching into the Versus category.
        private static int _previousLevelCategory;

        // Harmony maps the four-underscore parameters to the controller's private fields of the
        // same name with one leading underscore.
        public static bool Prefix(
            LevelFilteringNavigationController __instance,
            SelectLevelCategoryViewController.LevelCategory levelCategory,
            ref GameObject ____currentNoDataInfoPrefab,
            GameObject ____emptyCustomSongListInfoPrefab)
        {
            /* AnnotatedBeatmapLevelCollectionsViewController
             * Show our versus list menu as a child of packs
             */
            if (levelCategory == VersusLevelCategory)
            {
                // Unity's overloaded null check also treats a destroyed object as null, so a
                // destroyed message is rebuilt.
                if (_versusNoDataInfo == null)
                {
                    _versusNoDataInfo = new GameObject("NoVersusPrefab");
                    BeatSaberMarkupLanguage.BSMLParser.instance.Parse(_versusNoDataInfoBsml, _versusNoDataInfo);
                }

                // Writing the ref parameter replaces the controller's private no-data prefab
                // field.
                ____currentNoDataInfoPrefab = _versusNoDataInfo;
                // Runs before VersusPacks is read, so the count check and the packs shown both
                // follow the reload.
                Reload();

                // This patch may trigger more often than needed but seems to have no side effects
                if (_previousLevelCategory != (int)levelCategory && VersusPacks.Count == 0)
                {
                    Log.Info("Changed to an empty VersusList category");
                    Misc.SongBrowserStuff.EmptyVersusList();
                }

                Log.Info("LevelFilteringNavigationController :: ShowPacksInSecondChildController");
                __instance.ShowPacksInSecondChildController(VersusPacks);
            }

            // Recorded for every category, so leaving and returning to Versus counts as a change
            // again.
            _previousLevelCategory = (int)levelCategory;
            // Harmony skips the original method when a prefix returns false, which happens only
            // for the Versus category.
            return levelCategory != VersusLevelCategory;
        }
    }

    // Patch to add a custom button
    [HarmonyPatch(typeof(SelectLevelCategoryViewController), "Setup",
        new[] { typeof(SelectLevelCategoryViewController.LevelCategory), typeof(SelectLevelCategoryViewController.LevelCategory[]) })]
    public class SelectLevelCategoryViewController_Setup
    {
        // Same cast value as the other patch; the two must agree.
        private const SelectLevelCategoryViewController.LevelCategory VersusLevelCategory = (SelectLevelCategoryViewController.LevelCategory)42;

        public static void Prefix(
            SelectLevelCategoryViewController __instance,
            ref SelectLevelCategoryViewController.LevelCategoryInfo[] ____allLevelCategoryInfos,
            IconSegmentedControl ____levelFilterCategoryIconSegmentedControl,
            SelectLevelCategoryViewController.LevelCategory selectedCategory,
            ref SelectLevelCategoryViewController.LevelCategory[] enabledLevelCategories)
        {
            // The argument is a ref, so the original Setup receives the extended array; this runs
            // on every call, before the early return below.
            var cats = new List<SelectLevelCategoryViewController.LevelCategory>(enabledLevelCategories);
            cats.Add(VersusLevelCategory);
            enabledLevelCategories = cats.ToArray();

            // Check for existing button
            if (____allLevelCategoryInfos.Any(l => l is VersusLevelCategoryInfo)) return;

            Log.Debug("Injecting our custom level category");

            // Make up a fake category
            var newCategories = ____allLevelCategoryInfos.ToList();
            newCategories.Add(new VersusLevelCategoryInfo()
            {
                categoryIcon = UI.Base64Sprites.Texture2DToSprite(UI.Base64Sprites.VersusModIcon),
                levelCategory = VersusLevelCategory,
                localizedKey = "Versus Lists"
            });
            // Replacing the ref field gives the original Setup the extra category; the type check
            // above stops it, and the width growth below, from happening again on later calls.
            ____allLevelCategoryInfos = newCategories.ToArray();

            // Expand the viewsize for our additional buttons
            ((RectTransform)__instance.transform).sizeDelta += new Vector2(14, 0);
        }
    }

    /// <summary>
    /// This injects our version of the level category
    /// </summary>
    public class VersusLevelCategoryInfo : SelectLevelCategoryViewController.LevelCategoryInfo
    {
    }
}
