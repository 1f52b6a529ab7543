/*
 * Drives the plugin's level-selection screens through a scripted game and checks what they show
 * and what they write to disk. Game writes host, scores and playlist JSON into a fresh folder,
 * installs Song One and Two, zips Song Three into the folder that host.json names for BeatSaver,
 * and starts the game ready for input. Each test sends menu commands through Do and reads the
 * returned screen text. It then inspects files under the plugin's data folder or components in the
 * scene. A few tests set static Plugin.cfg values themselves before acting.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Versus.Tests
{
    public class LevelSelectionTests
    {
        /// <summary>
        /// Steam ids shared by host.json, scores.json and the playlist, so the plugin can match the
        /// player and the friend Alice across all three files.
        /// </summary>
        private const ulong Me = 1001, Alice = 1002;

        /// <summary>
        /// The four levels are built once for the class; their hashes are what the playlist,
        /// scores.json and the ignore files refer to.
        /// </summary>
        private static readonly (string hash, byte[] info, byte[] map) One = TestLevels.Level("Song One"), Two = TestLevels.Level("Song Two"), Three = TestLevels.Level("Song Three"), Four = TestLevels.Level("Song Four");

        /// <summary>
        /// Builds one playlist song entry; the hex key string is parsed in base 16 into songKey, so
        /// "1a2b" becomes 6699.
        /// </summary>
        private static object Item((string hash, byte[] info, byte[] map) level, string key, string name) =>
            new { hash = level.hash, songKey = System.Convert.ToInt32(key, 16), songName = name, songSubName = "", songAuthorName = "Artist", levelAuthorName = "Mapper" };

        /// <summary>Two installed levels and a Versus list of Alice's naming them and two more: Three, whose zip BeatSaver has, and Four, which it doesn't.</summary>
        private static TestGame Game(bool withList = true, bool withFour = false)
        {
            // host.json lists Alice as a Steam friend and names "zips" as the BeatSaver folder;
            // scores.json knows Song Three by hash and key, so a download can resolve it.
            var game = new TestGame()
                .WithJson("host.json", new { steam = new { id = Me, name = "Player", friends = new[] { new { id = Alice, name = "Alice" } } }, beatSaverFolder = "zips" })
                .WithJson("scores.json", new { players = new[] { new { steamId = Me, name = "Player" }, new { steamId = Alice, name = "Alice" } }, songs = new[] { new { hash = Three.hash, key = "5e6f", name = "Song Three" } } });
            TestLevels.Install(game, "1a2b (Song One - Mapper)", One);
            TestLevels.Install(game, "3c4d (Song Two - Mapper)", Two);
            // Three is only zipped, never installed, which makes it the one missing song in
            // Alice's list.
            TestLevels.Zip(Path.Combine(game.Folder, "zips", "5e6f.zip"), Three);
            var songs = new[] { Item(One, "1a2b", "Song One"), Item(Two, "3c4d", "Song Two"), Item(Three, "5e6f", "Song Three") }.ToList();
            // Inserting at index 2 puts Four before Three, so the list reads One, Two, Four,
            // Three.
            if (withFour) songs.Insert(2, Item(Four, "7a8b", "Song Four"));
            // The file name carries Alice's id and the difficulty; difficulty 3 and gameMode 0 are
            // read back by the selection tests as Expert and Standard.
            if (withList)
                game.WithJson($"Playlists/{Alice}.Expert.vslist", new { playlistTitle = "Alice - Standard Expert songs to beat", versusName = "Alice", steamId = Alice, difficulty = 3, gameMode = 0, songs });
            return game.StartReady();
        }

        [Fact]
        public void VersusCategoryShowsAPackPerListWithItsCounts()
        {
            using var game = Game();
            // Opening the Versus Lists category shows one pack per playlist file.
            var screen = game.Do("click Solo", "category Versus Lists");
            Assert.Contains("Alice - Standard Expert songs to beat", screen);
            // The counts come from the list: One and Two are installed and Three is not, giving
            // Songs 2 and Missing 1.
            Assert.Contains("Alice / Standard / Expert /  / Songs 2 / Missing 1", screen);
            var versusCell = game.Host.Scene.Packs.GetComponentsInChildren<AnnotatedBeatmapLevelCollectionTableCell>().Single();
            // The Versus pack cell is never availability-checked, while the CustomSongs cell is
            // once that category is chosen; the && only orders the category switch before the
            // check.
            Assert.False(versusCell.availabilityChecked);
            Assert.True(game.Do("category CustomSongs") != null && game.Host.Scene.Packs.GetComponentsInChildren<AnnotatedBeatmapLevelCollectionTableCell>().Single().availabilityChecked);
        }

        [Fact]
        public void EmptyVersusCategoryTellsThereAreNoLists()
        {
            using var game = Game(withList: false);
            // With no playlist file, the category shows this message instead of packs.
            Assert.Contains("You don't have any Versus Lists generated.", game.Do("click Solo", "category Versus Lists"));
        }

        [Fact]
        public void SelectingAListSetsTheDifficultyAndShowsThePanel()
        {
            using var game = Game();
            var screen = game.Do("click Solo", "category Versus Lists", "pack Alice");
            // Choosing the pack sets the player's last selected difficulty from the list's
            // difficulty value.
            Assert.Equal(BeatmapDifficulty.Expert, game.Host.Scene.PlayerData.playerData.lastSelectedBeatmapDifficulty);
            Assert.Contains("Standard on Expert", screen);
            Assert.Contains("Missing <color=\"red\">1</color> song(s)", screen);
            // Line endings are normalised and a newline is appended, so the button line matches
            // even when it is the last line of the screen.
            Assert.Contains("[button download] Download\n", screen.Replace("\r", "") + "\n");
        }

        [Fact]
        public void IgnoreButtonsWriteTheFilesAndFlipTheGlobalButton()
        {
            using var game = Game();
            // A later menu load adds nothing twice.
            game.Menu<Versus.UI.MainUIAdditions>().OnLoad();
            // FindObjectsOfTypeAll also returns inactive objects, so a duplicate button is caught
            // wherever it was attached.
            Assert.Single(UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.UI.Button>(), b => b.name == "VersusMainIgnoreGlobally");
            var screen = game.Do("click Solo", "category Versus Lists", "pack Alice", "level Song One");
            // The per-friend ignore button appears on a level chosen from a Versus list and
            // disappears once clicked.
            Assert.Contains("VersusMainIgnoreForFriend", screen);
            screen = game.Do("click VersusMainIgnoreForFriend");
            Assert.DoesNotContain("VersusMainIgnoreForFriend", screen);
            // friends.json holds one entry per friend; Alice's ignored songs are grouped under a
            // difficulty key whose case is not fixed, hence the lower-case comparison.
            var alice = JArray.Parse(File.ReadAllText(game.Data("friends.json"))).Single(f => (ulong)f["steamId"] == Alice);
            Assert.Equal(One.hash, (string)((JObject)alice["ignored"]).Properties().Single(p => p.Name.ToLowerInvariant() == "expert").Value[0]["hash"]);

            // Ignoring globally writes the hash to ignored.json and turns the same button into its
            // remove action.
            screen = game.Do("click VersusMainIgnoreGlobally");
            Assert.Contains("Remove selected song from Versus global ignore", screen);
            Assert.Equal(One.hash, (string)JObject.Parse(File.ReadAllText(game.Data("ignored.json")))["songs"][0]["hash"]);
        }

        [Fact]
        public void BuiltInLevelDisablesTheIgnoreButtons()
        {
            using var game = Game();
            // Built-in levels come from the OstAndExtras category; none of the plugin's ignore or
            // golf controls are shown for them.
            var screen = game.Do("click Solo", "category OstAndExtras", "pack Original", "level Built-in Song One");
            Assert.DoesNotContain("VersusMainIgnore", screen);
            Assert.DoesNotContain("VersusGolfToggle", screen);
        }

        [Fact]
        public void GolfModeTogglesModifiersPlayTextAndCapability()
        {
            using var game = Game();
            // No Bombs is switched on first so the test can see golf mode switch it off.
            game.Do("click Solo", "category CustomSongs", "pack Custom", "level Song One", "click NoBombsGameplayModifierToggle");
            var screen = game.Do("click VersusGolfToggle");
            // Golf mode is stored in settings.json, shown as the FORE! play button and added as
            // the VersusGolf capability, and it stays on when another level is picked.
            Assert.True((bool)JObject.Parse(File.ReadAllText(game.Data("settings.json")))["golfModeEnabled"]);
            Assert.Contains("[toggle NoBombsGameplayModifierToggle] off", screen);
            Assert.Contains("[button ActionButton] FORE!", screen);
            Assert.Contains("VersusGolf", SongCore.Collections.Capabilities);
            Assert.Contains("FORE!", game.Do("level Song Two"));

            // Turning a modifier on again ends golf mode, restoring PLAY and removing the
            // capability.
            screen = game.Do("click NoArrowsGameplayModifierToggle");
            Assert.False(Plugin.cfg.GolfModeEnabled);
            Assert.Contains("[button ActionButton] PLAY", screen);
            Assert.DoesNotContain("VersusGolf", SongCore.Collections.Capabilities);
        }

        [Fact]
        public void DownloadTakesTheZipCacheThenBeatSaverAndSkipsWhatItLacks()
        {
            // Four joins the list, so one song is absent from both the zip cache and the BeatSaver
            // folder.
            using var game = Game(withFour: true);
            var cache = Path.Combine(game.Folder, "zipcache");
            // Cache zips are named key, underscore, hash.
            TestLevels.Zip(Path.Combine(cache, $"1a2b_{One.hash}.zip"), One);
            Plugin.cfg.LocalFileCache = cache;
            // Removing One's installed folder and refreshing the loader makes One missing, so the
            // download has to find it in the cache.
            Directory.Delete(Path.Combine(game.Folder, "Beat Saber_Data", "CustomLevels", "1a2b (Song One - Mapper)"), true);
            SongCore.Loader.Instance.RefreshSongs();

            game.Do("click Solo", "category Versus Lists", "pack Alice", "click download");
            // Downloads run in the background, so the test waits on the log and on the installed
            // folder rather than on the screen.
            Assert.True(game.Host.WaitUntil(() => game.Log.ToString().Contains("Found 1a2b locally, using zip.")));
            Assert.True(game.Host.WaitUntil(() => Directory.Exists(Path.Combine(game.Folder, "Beat Saber_Data", "CustomLevels", "5e6f (Song Three - Mapper)"))));
            Assert.Contains("BeatSaver: 7a8b no longer exists.", game.Log.ToString());
            // Switching away and back reloads the pack: One and Three are installed again and Four
            // is still missing, giving Songs 3 and Missing 1.
            Assert.Contains("Songs 3 / Missing 1", game.Do("category CustomSongs", "category Versus Lists"));
        }

        [Fact]
        public void CancelStopsTheDownload()
        {
            using var game = Game();
            game.Do("click Solo", "category Versus Lists", "pack Alice");
            // Cancel is clicked straight after download; after a one-second wait Song Three must
            // still not be installed.
            game.Host.Click("download");
            game.Host.Click("Cancel");
            game.Host.Wait(1);
            Assert.False(Directory.Exists(Path.Combine(game.Folder, "Beat Saber_Data", "CustomLevels", "5e6f (Song Three - Mapper)")));
        }
    }
}
