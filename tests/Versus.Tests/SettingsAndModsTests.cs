/*
 * Checks the settings page, the editable chat strings file, the SongBrowser patch, and the game
 * mode uploaded when other mods are present. Game takes the host.json content and optional
 * settings for each test, seeds Alice's 600 000 on Song One, and installs that level. Settings are
 * checked both in settings.json and in how the plugin behaves during play. The strings file is
 * edited on disk while the game runs, to test live reloading.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Versus.Tests
{
    public class SettingsAndModsTests
    {
        private const ulong Me = 1001, Alice = 1002;
        private static readonly (string hash, byte[] info, byte[] map) Song = TestLevels.Level("Song One", 20);

        /// <summary>
        /// host varies the mods list and the mod settings per test; settings is written to
        /// settings.json only when given.
        /// </summary>
        private static TestGame Game(object host, object settings = null)
        {
            var game = new TestGame()
                .WithJson("host.json", host)
                .WithJson("scores.json", new
                {
                    players = new object[] { new { steamId = Me, name = "Player", friends = new[] { Alice }, twitch = new { id = 5000, userName = "streamer" } }, new { steamId = Alice, name = "Alice" } },
                    scores = new[] { new { steamId = Alice, hash = Song.hash, difficulty = "Expert", value = 600000 } }
                });
            if (settings != null) game.WithJson("UserData/Versus/settings.json", settings);
            TestLevels.Install(game, "1a2b (Song One - Mapper)", Song);
            return game.StartReady();
        }

        /// <summary>
        /// Reread on each call, so every assertion sees the latest write.
        /// </summary>
        private static JObject SettingsFile(TestGame game) => JObject.Parse(File.ReadAllText(game.Data("settings.json")));

        [Fact]
        public void SettingsPageWritesSettingsJsonAndTheCodeReadsIt()
        {
            using var game = Game(new { steam = new { id = Me, name = "Player", friends = new[] { new { id = Alice, name = "Alice" } } } });
            // The page lists each setting as a bracketed key followed by its value.
            var page = game.Do("settings");
            Assert.Contains("[results-beat-gloat] = True", page);
            Assert.Contains("[beat-text-colour] = #", page);
            page = game.Do("set results-beat-gloat false", "set twitch-challenges true", "set results-score-diff Difference", "set twitch-limit-user 4");
            Assert.Contains("[results-beat-gloat] = False", page);
            Assert.False((bool)SettingsFile(game)["showBeatGloat"]);
            Assert.False((bool)SettingsFile(game)["twitchChallenges"]);
            // Choosing Difference for the score display is stored as showScore false.
            Assert.False((bool)SettingsFile(game)["showScore"]);
            Assert.Equal(4, (int)SettingsFile(game)["userChallengeLimit"]);

            game.Do("back", "click Solo", "category CustomSongs", "pack Custom", "level Song One", "play");
            // With the beat gloat off, beating Alice's 600 000 with 700 000 shows no beat text.
            Assert.DoesNotContain("Beat <color", game.Do("finish 700000"));
        }

        [Fact]
        public void EditedChatTextIsUsedAndARemovedKeyComesBack()
        {
            // ChatCore in mods and twitchChallenges on make the plugin write customstrings.json;
            // the half-second wait lets that file appear.
            using var game = Game(new { steam = new { id = Me, name = "Player" }, mods = new[] { "ChatCore" } }, new { twitchChallenges = true });
            var file = game.Data("customstrings.json");
            game.Host.Wait(0.5);
            var strings = JObject.Parse(File.ReadAllText(file));
            // Saved in place in one write, as an editor does; the text grows, so nothing is truncated.
            void Save(string text)
            {
                // Padding with spaces to the old length plus 16 makes the write cover every old
                // byte, and trailing spaces still parse as JSON.
                var bytes = System.Text.Encoding.UTF8.GetBytes(text.PadRight((int)new FileInfo(file).Length + 16));
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Write);
                stream.Write(bytes, 0, bytes.Length);
            }
            // Changing help and dropping closed test a changed key and a missing key in one edit.
            strings["strings"]["help"] = "Challenge me, %user%!";
            ((JObject)strings["strings"]).Remove("closed");
            // The first edit counts.
            Save(strings.ToString());
            Assert.True(game.Host.WaitUntil(() => Plugin.strings.Strings["help"] == "Challenge me, %user%!", 3));
            // The removed key is filled back in with its default text.
            Assert.Equal("%me% is not accepting challenges at the moment", Plugin.strings.Strings["closed"]);
            // A file holding null keeps the texts, and the game goes on.
            Save("null");
            Assert.True(game.Host.WaitUntil(() => game.Log.ToString().Contains("Unable to reload custom strings"), 3));
            // After the failed reload the chat command still answers with the edited help text.
            game.Host.Execute("chat viewer1 !challenge");
            Assert.Contains("[twitch] Challenge me, viewer1!", game.Log.ToString());
        }

        [Fact]
        public void SongBrowserIsPatchedAndAnEmptyVersusCategoryClearsItsCollectionOnce()
        {
            using var game = Game(new { steam = new { id = Me, name = "Player" }, mods = new[] { "Song Browser" } });
            // The SongBrowser UI may sit under the scene root or only among loaded objects, so
            // both places are searched.
            var ui = game.Host.Scene.Root.GetComponentsInChildren<SongBrowser.UI.SongBrowserUI>(true).FirstOrDefault()
                ?? UnityEngine.Resources.FindObjectsOfTypeAll<SongBrowser.UI.SongBrowserUI>().Single();
            // Picking a pack and then the empty Versus category stops SongBrowser's collection
            // update.
            game.Do("click Solo", "pack Custom", "category Versus Lists");
            Assert.Contains("Stopping SongBrowser UpdateLevelCollectionSelection because there are no versus lists.", game.Log.ToString());
            game.Do("category CustomSongs");
            // Going back to CustomSongs clears SongBrowser's selected collection once; picking a
            // pack sets it again.
            Assert.Contains("VersusList category was selected, and is empty, overriding SongBrowser level collection!", game.Log.ToString());
            Assert.Null(ui.selectedCollection);
            game.Do("pack Custom");
            Assert.NotNull(ui.selectedCollection);
        }

        /// <summary>
        /// Each row gives the mod, its play mode setting, whether golf is on, and the game mode the
        /// upload must carry; golf appends Golf to the Claws mode.
        /// </summary>
        [Theory]
        [InlineData("Claws", "Normal", false, "Claws")]
        [InlineData("Claws", "Normal", true, "ClawsGolf")]
        [InlineData("AlternativePlay", "Maul", false, "Maul")]
        public void LevelPlayedWithAnotherModIsUploadedInItsMode(string mod, string playMode, bool golf, string mode)
        {
            using var game = Game(new { steam = new { id = Me, name = "Player", friends = new[] { new { id = Alice, name = "Alice" } } }, mods = new[] { mod }, clawsEnabled = true, alternativePlayMode = playMode },
                new { golfModeEnabled = golf });
            game.Do("click Solo", "category CustomSongs", "pack Custom", "level Song One", "play", "finish 700000");
            // The upload is awaited under a lock on the server data, as the other tests read it.
            Assert.True(game.Host.WaitUntil(() => { lock (game.Host.Server.Data) return game.Host.Server.Data.Scores.Any(s => s.SteamId == Me); }));
            Assert.Equal(mode, game.Host.Server.Data.Scores.Single(s => s.SteamId == Me).GameMode);
        }
    }
}
