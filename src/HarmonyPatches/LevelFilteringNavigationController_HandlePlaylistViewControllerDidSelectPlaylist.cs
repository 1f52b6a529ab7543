/*
 * Harmony prefix letting the original playlist-selection handler run, unless OnlySubmitScores is
 * off and the chosen collection is a VersusLevelPack.
 */
using Versus.PlaylistHandling.Models;

namespace Versus.HarmonyPatches
{
    public class LevelFilteringNavigationController_HandlePlaylistViewControllerDidSelectPlaylist
    {
        public static bool Prefix(IAnnotatedBeatmapLevelCollection annotatedBeatmapLevelCollection)
        {
            if (Plugin.cfg.OnlySubmitScores)
                return true;

            // Returning false makes Harmony skip the original handler for Versus packs.
            return annotatedBeatmapLevelCollection is VersusLevelPack == false;
        }
    }
}
