/*
 * Starts a game from a folder holding only a legacy ignore file and checks the first-load setup
 * and the level detail patch. Loading moves UserData/VersusPlaylist away, writes default settings
 * and custom strings, and creates the Playlists folder.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Versus.Tests
{
    public class StartupTests
    {
        [Fact]
        public void LoadWritesDefaultsMovesOldFolderAndPatchesTheGame()
        {
            using var game = new TestGame().WithFile("UserData/VersusPlaylist/ignored.json", "{\"songs\":[]}").Start();

            Assert.False(Directory.Exists(Path.Combine(game.Folder, "UserData", "VersusPlaylist")));
            Assert.True(File.Exists(game.Data("ignored.json")));
            var settings = JObject.Parse(File.ReadAllText(game.Data("settings.json")));
            Assert.False((bool)settings["golfModeEnabled"]);
            var strings = JObject.Parse(File.ReadAllText(game.Data("customstrings.json")));
            Assert.Contains("help", ((JObject)strings["strings"]).Properties().Select(p => p.Name));
            Assert.True(Directory.Exists(Path.Combine(game.Folder, "Playlists")));

            // With golf on, SetData's PLAY label comes out as FORE!; after Exit the same call
            // gives PLAY again, so the patch is gone.
            Plugin.cfg.Set("GolfModeEnabled", true);
            var detail = game.Host.Scene.LevelDetail;
            detail.SetData(null, null, true, false, false, false, "PLAY", BeatmapDifficultyMask.All, new BeatmapCharacteristicSO[0]);
            Assert.Equal("FORE!", detail.playButtonText);

            game.Host.Exit();
            detail.SetData(null, null, true, false, false, false, "PLAY", BeatmapDifficultyMask.All, new BeatmapCharacteristicSO[0]);
            Assert.Equal("PLAY", detail.playButtonText);
        }
    }
}
