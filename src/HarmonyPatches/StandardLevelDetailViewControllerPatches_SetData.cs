/*
 * Before the level detail view is set up, renames the play button to "FORE!" when golf mode is
 * enabled in the config.
 */
using HarmonyLib;
using static Versus.Plugin;

namespace Versus.HarmonyPatches
{
    // Allows us to fetch the score submission value before its used in the browser
    [HarmonyPatch(typeof(StandardLevelDetailViewController), "SetData", new[] { typeof(IBeatmapLevelPack), typeof(IPreviewBeatmapLevel), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(string), typeof(BeatmapDifficultyMask), typeof(BeatmapCharacteristicSO[]) })]
    public class StandardLevelDetailViewControllerPatches_SetData
    {
        public static bool Prefix(
            IBeatmapLevelPack pack,
			IPreviewBeatmapLevel previewBeatmapLevel,
			bool showPlayerStats,
			bool hidePracticeButton,
			bool hide360DegreeBeatmapCharacteristic,
			bool canBuyPack,
			ref string playButtonText,
			BeatmapDifficultyMask allowedBeatmapDifficultyMask,
			BeatmapCharacteristicSO[] notAllowedCharacteristics)
        {
            // Rename play button
            if(Plugin.cfg.GolfModeEnabled)
            {
                // playButtonText is a ref argument, so the original SetData receives this label.
                playButtonText = "FORE!";
            }
            // Always true, so the original method runs every time; the prefix only changes its
            // argument.
            return true;
        }        
	}
}
