/*
 * Plays a custom level end to end and checks the results panel text and what is uploaded to the
 * test server. Game seeds three friends' scores on Song One (Alice 900 000, Cat 710 000, Bob 600
 * 000), optional settings for the gloat texts, and an optional list for Cat. Play selects the
 * level, starts it, waits until the log reports the scores to beat, then sends the finish command
 * and returns the screen. Uploaded reads the player's own score back from the server data as
 * camel-cased JSON, or null when none has arrived.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Versus.Tests
{
    public class ResultsTests
    {
        /// <summary>
        /// The ids match steam.friends in host.json and the players in scores.json.
        /// </summary>
        private const ulong Me = 1001, Alice = 1002, Bob = 1003, Cat = 1004;
        /// <summary>
        /// Song One has 20 notes, so the tests can compute its maximum scores with ScoreModel.
        /// </summary>
        private static readonly (string hash, byte[] info, byte[] map) Song = TestLevels.Level("Song One", 20);

        /// <summary>
        /// Every seeded score is on Expert for the same hash; mode lets the golf test seed them all
        /// as Golf scores.
        /// </summary>
        private static object Score(ulong id, int value, string mode = "Standard") => new { steamId = id, hash = Song.hash, difficulty = "Expert", gameMode = mode, value };

        /// <summary>Alice 900 000, Cat 710 000 and Bob 600 000 on the installed level; the failed gloat threshold is 5%.</summary>
        private static TestGame Game(bool beatGloat = true, bool failedGloat = true, string mode = "Standard", bool withList = false)
        {
            var game = new TestGame()
                .WithJson("host.json", new { steam = new { id = Me, name = "Player", friends = new[] { new { id = Alice, name = "Alice" }, new { id = Bob, name = "Bob" }, new { id = Cat, name = "Cat" } } } })
                .WithJson("UserData/Versus/settings.json", new { failedGloatThreshold = 5, showBeatGloat = beatGloat, showFailedGloat = failedGloat, showScore = true })
                .WithJson("scores.json", new
                {
                    players = new[] { new { steamId = Me, name = "Player" }, new { steamId = Alice, name = "Alice" }, new { steamId = Bob, name = "Bob" }, new { steamId = Cat, name = "Cat" } },
                    scores = new[] { Score(Alice, 900000, mode), Score(Bob, 600000, mode), Score(Cat, 710000, mode) }
                });
            TestLevels.Install(game, "1a2b (Song One - Mapper)", Song);
            if (withList)
                game.WithJson($"Playlists/{Cat}.Expert.vslist", new { playlistTitle = "Cat - Standard Expert songs to beat", versusName = "Cat", steamId = Cat, difficulty = 3, gameMode = 0,
                    songs = new[] { new { hash = Song.hash, songKey = 0x1a2b, songName = "Song One" } } });
            return game.StartReady();
        }

        /// <summary>
        /// pick is a newline-separated list of commands, so callers can choose another category and
        /// pack before the level.
        /// </summary>
        private static string Play(TestGame game, string finish, string pick = "category CustomSongs\npack Custom")
        {
            game.Do("click Solo");
            game.Do(pick.Split('\n'));
            game.Do("level Song One", "play");
            // Finishing waits until the log shows the scores to beat were fetched, so the panel is
            // built with them.
            Assert.True(game.Host.WaitUntil(() => game.Log.ToString().Contains("scores to beat") || game.Log.ToString().Contains("No scores to beat")));
            return game.Do(finish);
        }

        private static JObject Uploaded(TestGame game)
        {
            // The score is read under a lock on the server data and serialized with camel-case
            // names, so keys such as noteCount and maxRawScore match.
            lock (game.Host.Server.Data)
            {
                var score = game.Host.Server.Data.Scores.SingleOrDefault(s => s.SteamId == Me);
                return score == null ? null : JObject.FromObject(score, Newtonsoft.Json.JsonSerializer.Create(new Newtonsoft.Json.JsonSerializerSettings { ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver() }));
            }
        }

        [Fact]
        public void ClearedLevelIsUploadedWithModifiersAndMaxScores()
        {
            using var game = Game();
            // The modifier is switched on from the Solo screen before Play; Play clicks Solo again
            // and the setting is kept.
            game.Do("click Solo", "click DisappearingArrowsModifierToggle");
            Play(game, "finish 700000");
            Assert.True(game.Host.WaitUntil(() => Uploaded(game) != null));
            var score = Uploaded(game);
            Assert.Equal(700000, (int)score["value"]);
            Assert.Equal(20, (int)score["noteCount"]);
            // The one modifier clicked is expected to upload as 0x08; maxScore is maxRawScore
            // times 1.07, cast to int.
            Assert.Equal(0x08, (int)score["modifiers"]);
            Assert.Equal(ScoreModel.MaxRawScoreForNumberOfNotes(20), (int)score["maxRawScore"]);
            Assert.Equal((int)(ScoreModel.MaxRawScoreForNumberOfNotes(20) * 1.07f), (int)score["maxScore"]);
        }

        [Fact]
        public void GloatNamesTheFriendsBeatenAndThoseJustAhead()
        {
            using var game = Game();
            var screen = Play(game, "finish 700000");
            // 700 000 beats Bob's 600 000; Cat's 710 000 is within 5% above it and is named after
            // the beat text, while Alice's 900 000 is about 29% above and is not named.
            Assert.Contains("Beat <color=#32CD32>Bob</color> (600 000)", screen);
            Assert.Contains("Cat", screen.Substring(screen.IndexOf("Beat <color")));
            Assert.DoesNotContain("Alice (", screen);
        }

        [Fact]
        public void PlaylistFriendComesFirst()
        {
            using var game = Game(withList: true);
            // The level is picked from Cat's list, so 800 000 is compared with Cat's 710 000 first
            // and the message names Cat.
            var screen = Play(game, "finish 800000", "category Versus Lists\npack Cat");
            Assert.Contains("You beat <color=#32CD32>Cat's</color> score!", screen);
        }

        [Fact]
        public void GolfInvertsTheComparison()
        {
            using var game = Game(mode: "Golf");
            // Golf is toggled on the level screen before Play, with all scores seeded in Golf
            // mode, so a lower score now wins.
            game.Do("click Solo", "category CustomSongs", "pack Custom", "level Song One", "click VersusGolfToggle");
            var screen = Play(game, "finish 650000");
            // 650 000 is below Cat's 710 000 and Alice's 900 000, so both count as beaten, while
            // Bob's 600 000 is lower and is not.
            Assert.Contains("Beat <color=#32CD32>Cat</color> (710 000)", screen);
            Assert.Contains("<color=#32CD32>Alice</color> (900 000)", screen);
            Assert.DoesNotContain("<color=#32CD32>Bob</color>", screen);
            Assert.True(game.Host.WaitUntil(() => Uploaded(game) != null));
            Assert.Equal("Golf", (string)Uploaded(game)["gameMode"]);
        }

        [Fact]
        public void ConcedeIgnoresTheSongForTheChosenFriendAndIgnoreGloballyGreysTheButtons()
        {
            using var game = Game();
            // 500 000 is below every friend, so the panel offers the concede controls with a
            // friend picker.
            var screen = Play(game, "finish 500000");
            Assert.Contains("Alice", screen);
            // IncButton moves the picker on from Alice; the chosen name is the line just above the
            // DecButton.
            var lines = game.Do("click IncButton").Split('\n').Select(l => l.Trim()).ToList();
            var shownName = lines[lines.FindIndex(l => l.StartsWith("[button DecButton]")) - 1];
            game.Do("click VersusResultIgnoreForFriend");
            var chosen = game.App<DataAccess.FriendsData>().Friends.Single(f => f.Name == shownName);
            Assert.NotEqual("Alice", shownName);
            // Ignoring for a friend marks the song ignored on Expert for whoever the picker
            // showed.
            Assert.True(chosen.IsSongIgnored(new Models.SongInfo { Hash = Song.hash }, BeatmapDifficulty.Expert));

            // After the global ignore, both result buttons show as disabled, and continuing leaves
            // the panel.
            screen = game.Do("click VersusResultIgnoreGlobally");
            Assert.Contains("[button VersusResultIgnoreGlobally] VersusResultIgnoreGlobally (disabled)", screen);
            Assert.Contains("[button VersusResultIgnoreForFriend] VersusResultIgnoreForFriend (disabled)", screen);
            Assert.Contains(Song.hash, File.ReadAllText(game.Data("ignored.json")));
            Assert.DoesNotContain("VersusEndOfLevelView", game.Do("continue"));
        }

        [Fact]
        public void FailedLevelUploadsNothing()
        {
            using var game = Game();
            Play(game, "finish 700000 failed");
            // The wait gives any upload time to arrive before asserting there is none.
            game.Host.Wait(0.3);
            Assert.Null(Uploaded(game));
        }

        [Fact]
        public void PracticeBuiltInAndOutsideSoloShowNoPanelAndUploadNothing()
        {
            using var game = Game();
            game.Do("click Solo", "category CustomSongs", "pack Custom", "level Song One");
            // Three plays run in turn: a practice play, a built-in level, and a play with
            // InSoloFreeplay cleared; none may show the panel or upload.
            game.Host.Play(practice: true);
            Assert.DoesNotContain("VersusEndOfLevelView", game.Do("finish 700000"));
            game.Do("continue", "category OstAndExtras", "pack Original", "level Built-in Song One", "play");
            Assert.DoesNotContain("VersusEndOfLevelView", game.Do("finish 700000"));
            game.Do("continue", "category CustomSongs", "pack Custom", "level Song One");
            // Clearing the static flag makes the plugin treat the next play as outside Solo.
            Plugin.InSoloFreeplay = false;
            game.Do("play");
            Assert.DoesNotContain("VersusEndOfLevelView", game.Do("finish 700000"));
            game.Host.Wait(0.3);
            Assert.Null(Uploaded(game));
        }

        [Fact]
        public void BothGloatsOffHideTheText()
        {
            // With both gloats off the panel is still shown but names no friend.
            using var game = Game(beatGloat: false, failedGloat: false);
            var screen = Play(game, "finish 700000");
            Assert.Contains("VersusEndOfLevelView", screen);
            Assert.DoesNotContain("Bob", screen);
        }
    }
}
