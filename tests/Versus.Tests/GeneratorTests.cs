/*
 * Drives the plugin's Versus Playlist screens end to end through a TestGame, which seeds host.json
 * and scores.json, runs click, row and pick commands, and is checked through its screen text, the
 * playlist files under its Playlists folder and the JSON saved under user data. Game builds the
 * shared scores fixture, Generate picks Expert and a setting and then waits for the summary line,
 * and Hashes reads a written playlist back as song hashes. Row 0 is the All entry, whose playlist
 * carries id 42, and rows 1 to 3 are Alice, Bob and Carol.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Versus.Tests
{
    public class GeneratorTests
    {
        /// <summary>
        /// Steam ids that also name the playlist files, so Alice's Expert list is
        /// 1002.Expert.vslist.
        /// </summary>
        private const ulong Me = 1001, Alice = 1002, Bob = 1003, Carol = 1004;
        /// <summary>
        /// Forty-character hashes that differ only in the last digit, so sorting them gives One,
        /// Two, Three.
        /// </summary>
        private const string One = "AAAA000000000000000000000000000000000001", Two = "AAAA000000000000000000000000000000000002", Three = "AAAA000000000000000000000000000000000003";

        /// <summary>
        /// Every score is on Expert, and the mode defaults to Standard; Game appends any extra
        /// scores after the fixed ones.
        /// </summary>
        private static object Score(ulong id, string hash, int value, string mode = "Standard") => new { steamId = id, hash, difficulty = "Expert", gameMode = mode, value };
        private static object Song(string hash, string key, string name) => new { hash, key, name, author = "Artist", mapper = "Mapper" };

        /// <summary>Alice beats the player on One, not on Two, and has Three that the player never played; Bob has Two above the player.</summary>
        private static TestGame Game(params object[] extraScores) => new TestGame()
            .WithJson("host.json", new { steam = new { id = Me, name = "Player", friends = new[] { new { id = Alice, name = "Alice" }, new { id = Bob, name = "Bob" }, new { id = Carol, name = "Carol" } } } })
            .WithJson("scores.json", new
            {
                players = new[] { new { steamId = Me, name = "Player" }, new { steamId = Alice, name = "Alice" }, new { steamId = Bob, name = "Bob" } },
                songs = new[] { Song(One, "1a2b", "Song One"), Song(Two, "3c4d", "Song Two"), Song(Three, "5e6f", "Song Three") },
                scores = new[] { Score(Alice, One, 900000), Score(Me, One, 800000), Score(Alice, Two, 700000), Score(Me, Two, 750000), Score(Alice, Three, 500000), Score(Bob, Two, 760000) }.Concat(extraScores)
            })
            .StartReady();

        private static string Playlist(TestGame game, string name) => Path.Combine(game.Folder, "Playlists", name);
        /// <summary>
        /// Keeps only the hash of each entry in the file's songs array, in file order.
        /// </summary>
        private static string[] Hashes(TestGame game, string name) => JObject.Parse(File.ReadAllText(Playlist(game, name)))["songs"].Select(s => (string)s["hash"]).ToArray();

        /// <summary>Sets Expert to the given setting (0 HECK NO .. 4 +NEW SEP) and generates.</summary>
        private static string Generate(TestGame game, int setting)
        {
            game.Do("pick Difficulty 3", $"pick Setting {setting}", "click Generate");
            // Generation runs in the background, so the screen is polled for the summary line; on
            // timeout the assertion message is the screen as it then stood.
            Assert.True(game.Host.WaitUntil(() => game.Show().Contains("songs found across")), game.Show());
            return game.Show();
        }

        [Fact]
        public void HellYesWritesTheSongsTheFriendBeatsThePlayerOn()
        {
            using var game = Game();
            // Alice leads on One (900000 to 800000), trails on Two (700000 to 750000), and Three
            // has no score from the player, so setting 1 writes only One.
            game.Do("click Versus Playlist", "row 1");
            Assert.Contains("1 songs found across 1 playlists", Generate(game, 1));
            Assert.Equal(new[] { One }, Hashes(game, $"{Alice}.Expert.vslist"));
            var list = JObject.Parse(File.ReadAllText(Playlist(game, $"{Alice}.Expert.vslist")));
            Assert.Equal("Alice - Standard Expert songs to beat", (string)list["playlistTitle"]);
        }

        [Fact]
        public void NewSeparatedThenIncludeNewThenHeckNo()
        {
            using var game = Game();
            game.Do("click Versus Playlist", "row 1");
            // Setting 4 puts One, which Alice beats, in the main list and Three, which the player
            // never played, in a separate .new.vslist.
            Generate(game, 4);
            Assert.Equal(new[] { One }, Hashes(game, $"{Alice}.Expert.vslist"));
            Assert.Equal(new[] { Three }, Hashes(game, $"{Alice}.Expert.new.vslist"));

            // Setting 3 folds Three into the main list and removes the .new file written by the
            // previous run.
            Assert.Contains("2 songs found across 1 playlists", Generate(game, 3));
            Assert.Equal(new[] { One, Three }, Hashes(game, $"{Alice}.Expert.vslist"));
            Assert.False(File.Exists(Playlist(game, $"{Alice}.Expert.new.vslist")));

            // Setting 0 leaves no playlist, so both files from the earlier runs are gone.
            Generate(game, 0);
            Assert.Empty(Directory.GetFiles(Path.Combine(game.Folder, "Playlists")));
        }

        [Fact]
        public void AllComparesWithEveryFriend()
        {
            using var game = Game();
            game.Do("click Versus Playlist", "row 0");
            Generate(game, 1);
            // Across every friend the beaten songs are One from Alice and Two from Bob (760000
            // over 750000); their order in the file isn't fixed, so they are sorted before
            // comparing.
            Assert.Equal(new[] { One, Two }, Hashes(game, "42.Expert.vslist").OrderBy(h => h));
        }

        [Fact]
        public void CompareThatFindsNothingReportsZero()
        {
            using var game = Game();
            // Row 2 is Bob, who is ahead only on Two, by 10000, yet setting 2 reports zero songs
            // and zero playlists.
            game.Do("click Versus Playlist", "row 2");
            Assert.Contains("0 songs found across 0 playlists", Generate(game, 2));
        }

        [Fact]
        public void FriendNotUsingTheServiceIsMissingOut()
        {
            using var game = Game();
            // Carol is a Steam friend with no record in scores.json, so her row shows no Generate
            // button.
            var screen = game.Do("click Versus Playlist", "row 3");
            Assert.Contains("Carol</color> / Is missing out!", screen);
            Assert.DoesNotContain("VersusFriendsGenerate", screen);
        }

        [Fact]
        public void FavouriteAndHideReachFriendsJsonOnBack()
        {
            using var game = Game();
            // Alice is marked favourite and Bob hidden in one run of commands.
            var screen = game.Do("click Versus Playlist", "row 1", "click VersusFriendFavouriteToggle", "row 2", "click VersusFriendHiddenToggle");
            // Bob, hidden, leaves the list, and the About view takes the left screen again.
            Assert.Contains("-- left: AbootViewController", screen);
            game.Do("back");
            // A few frames pass after back so the save it starts is on disk before friends.json is
            // read.
            game.Host.Frames(3);
            var friends = JArray.Parse(File.ReadAllText(game.Data("friends.json"))).ToDictionary(f => (ulong)f["steamId"]);
            Assert.True((bool)friends[Alice]["favourite"]);
            Assert.True((bool)friends[Bob]["hide"]);
        }

        [Fact]
        public void FiltersChangeTheRowsAndAreSaved()
        {
            using var game = Game();
            Assert.Contains("Carol", game.Do("click Versus Playlist"));
            // Carol has no scores record, so the Using filter drops her row, and the filter state
            // is already in listsettings.json when the click returns.
            var screen = game.Do("click Using");
            Assert.DoesNotContain("Carol", screen);
            Assert.True((bool)JObject.Parse(File.ReadAllText(game.Data("listsettings.json")))["using"]);
            // Rows built by earlier reloads don't pile up under the list.
            game.Do("click Using", "click Using", "click Using");
            // Four clicks in all leave Using off, so exactly four cells remain (All, Alice, Bob,
            // Carol) and none from the earlier reloads.
            Assert.Equal(4, game.Menu<UI.ViewControllers.FriendsListViewController>().GetComponentsInChildren<LevelListTableCell>(true).Length);
        }

        [Fact]
        public void DeleteOneFriendsListsAndDeleteAll()
        {
            using var game = Game();
            game.Do("click Versus Playlist", "row 1");
            Generate(game, 4);
            game.Do("row 0");
            Generate(game, 1);
            // Alice at setting 4 wrote her main and .new lists, and All at setting 1 wrote one
            // more, so three packs are loaded.
            Assert.Equal(3, Plugin_VersusPacks().Count);

            // Deleting Alice's lists removes both of her files and leaves only All's pack.
            game.Do("row 1", "click VersusFriendsDelete");
            Assert.False(File.Exists(Playlist(game, $"{Alice}.Expert.vslist")));
            Assert.False(File.Exists(Playlist(game, $"{Alice}.Expert.new.vslist")));
            Assert.Single(Plugin_VersusPacks());

            game.Do("click Delete All");
            // Delete All clears the folder in the background; the extra frames give the loaded
            // packs time to follow it.
            Assert.True(game.Host.WaitUntil(() => Directory.GetFiles(Path.Combine(game.Folder, "Playlists")).Length == 0));
            game.Host.Frames(3);
            Assert.Empty(Plugin_VersusPacks());
        }

        /// <summary>
        /// Reads the plugin's static list of loaded versus packs directly.
        /// </summary>
        private static System.Collections.Generic.List<IBeatmapLevelPack> Plugin_VersusPacks() => VersusListManager.VersusPacks;

        [Fact]
        public void UnignoringTheLastSongsShowsNoIgnoredSongs()
        {
            // One song is ignored both globally and in Alice's Expert ignore list, so each list
            // starts with a single entry.
            var song = new { hash = One, songName = "Song One", songAuthor = "Artist" };
            using var game = new TestGame()
                .WithJson("UserData/Versus/ignored.json", new { songs = new[] { song } })
                .WithJson("UserData/Versus/friends.json", new[] { new { steamId = Alice, name = "Alice", exists = true, modeSettings = new { Standard = new { Easy = 1 } }, ignored = new { Expert = new[] { song } } } });
            // Alice has a scores record but no scores, and the user data files are written before
            // these two and before the start.
            game.WithJson("host.json", new { steam = new { id = Me, name = "Player", friends = new[] { new { id = Alice, name = "Alice" } } } })
                .WithJson("scores.json", new { players = new[] { new { steamId = Me, name = "Player" }, new { steamId = Alice, name = "Alice" } } })
                .StartReady();

            var screen = game.Do("click Versus Playlist", "row 1");
            Assert.Contains("Ignored songs on Expert", screen);
            Assert.Contains("[dropdown VersusDropdownSetting] HELL YES", screen);
            // After the only song is removed, Alice's expert key, saved in lower case, may be
            // empty or missing; the ?? counts a missing key as empty.
            Assert.Contains("No Ignored Songs", game.Do("row left 0", "click VersusFriendIgnoredRemove"));
            Assert.Empty(JArray.Parse(File.ReadAllText(game.Data("friends.json"))).Single(f => (ulong)f["steamId"] == Alice)["ignored"]["expert"] ?? new JArray());

            // Selecting All at row 0 shows the global list kept in ignored.json instead of a
            // friend's list.
            Assert.Contains("Globally Ignored Songs", game.Do("row 0"));
            Assert.Contains("No Ignored Songs", game.Do("row left 0", "click VersusGlobalIgnoreRemove"));
            Assert.Empty(JObject.Parse(File.ReadAllText(game.Data("ignored.json")))["songs"]);
        }
    }
}
