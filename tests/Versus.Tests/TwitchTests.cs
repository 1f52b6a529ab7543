/*
 * Drives the Twitch challenge feature through chat lines and menu clicks, then checks chat
 * replies, saved files, the song request queue and the reports sent to the test server. Game links
 * the streamer and two viewers to Steam ids in scores.json and seeds songs and scores so each
 * refusal path has a case. Say sends one chat line and returns only the plugin's [twitch] lines
 * that follow it, which is empty when the plugin stays silent. Several tests change static
 * Plugin.cfg values mid-test to reach a guard, then set a value that lets later commands pass.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Versus.Tests
{
    public class TwitchTests
    {
        /// <summary>
        /// scores.json links V1 and V2 to viewer1 and viewer2.
        /// </summary>
        private const ulong Me = 1001, V1 = 2001, V2 = 2002;
        private static readonly (string hash, byte[] info, byte[] map) One = TestLevels.Level("Song One", 20), Three = TestLevels.Level("Song Three", 20);
        /// <summary>
        /// This hash is known only to scores.json; no level with it is installed or zipped.
        /// </summary>
        private const string Four = "DDDD000000000000000000000000000000000004";

        private static object Score(ulong id, string hash, string difficulty, int value) => new { steamId = id, hash, difficulty, value };
        /// <summary>
        /// downloadUrl is given only for Song Three.
        /// </summary>
        private static object Song(string hash, string key, string name, string downloadUrl = null) => new { hash, key, name, author = "Artist", mapper = "Mapper", duration = 150, rating = 0.9, downloadUrl };

        /// <summary>
        /// ChatCore and Song Request Manager present; the streamer and two viewers linked. Song One is
        /// installed (viewer1 900 000 and the streamer 700 000 on Expert), Three can be downloaded, Four
        /// can't, key 9c9c names two songs.
        /// </summary>
        private static TestGame Game(bool streamerLinked = true, object settings = null, string currentChallenges = null)
        {
            // ChatCore and SongRequestManager in mods turn on chat and the request queue.
            // streamerLinked false drops the streamer's Twitch link, so no challenge is stored.
            // Seeded scores: viewer1 leads on Expert 900 000 to 700 000; the streamer leads on
            // Easy 200 000 to 100 000; viewer2 has Hard 800 000 on One and only Expert on Three.
            var game = new TestGame()
                .WithJson("host.json", new { steam = new { id = Me, name = "Player" }, mods = new[] { "ChatCore", "SongRequestManager" }, beatSaverFolder = "zips", twitch = new { id = "5000", userName = "streamer", displayName = "Streamer" } })
                .WithJson("UserData/Versus/settings.json", settings ?? new { twitchChallenges = true, srmIntegration = true, showAdditionalGloats = true, additionalGloatsSummary = true })
                .WithJson("scores.json", new
                {
                    players = new object[] { new { steamId = Me, name = "Player", twitch = streamerLinked ? new { id = 5000, userName = "streamer" } : null },
                        new { steamId = V1, name = "V1", twitch = new { id = 6001, userName = "viewer1" } }, new { steamId = V2, name = "V2", twitch = new { id = 6002, userName = "viewer2" } } },
                    songs = new[] { Song(One.hash, "1a2b", "Song One"), Song(Three.hash, "5e6f", "Song Three", "https://maps.example/5e6f.zip"), Song(Four, "7a8b", "Song Four"),
                        Song("EEEE000000000000000000000000000000000005", "9c9c", "Twin A"), Song("EEEE000000000000000000000000000000000006", "9c9c", "Twin B") },
                    scores = new[] { Score(V1, One.hash, "Expert", 900000), Score(Me, One.hash, "Expert", 700000), Score(V2, One.hash, "Easy", 100000), Score(Me, One.hash, "Easy", 200000),
                        Score(V2, Three.hash, "Expert", 500000), Score(V1, Four, "Expert", 1000), Score(V2, One.hash, "Hard", 800000) }
                });
            // Only One is installed and Three is zipped; Four and the twins exist only in
            // scores.json.
            TestLevels.Install(game, "1a2b (Song One - Mapper)", One);
            TestLevels.Zip(Path.Combine(game.Folder, "zips", "5e6f.zip"), Three);
            // Written before start, so the plugin reads it while loading.
            if (currentChallenges != null) game.WithFile("UserData/Versus/challenges.current.json", currentChallenges);
            return game.StartReady();
        }

        /// <summary>A chat line; returns what the plugin said in chat after it.</summary>
        private static string Say(TestGame game, string user, string text)
        {
            // Only log text written after this point is searched, so replies to earlier lines are
            // never picked up.
            int before = game.Log.Length;
            game.Host.Execute($"chat {user} {text}");
            game.Host.WaitUntil(() => game.Log.ToString().Substring(before).Contains("[twitch]"), 3);
            // The extra 0.2 seconds collects any further lines that follow the first reply.
            game.Host.Wait(0.2);
            return game.Log.ToString().Substring(before).Split('\n').Where(l => l.StartsWith("[twitch]")).Aggregate("", (a, l) => a + l + "\n");
        }

        [Fact]
        public void ViewersChallengeIsRepliedListedSavedAndQueued()
        {
            // The challenges file is empty, as an interrupted write leaves it.
            using var game = Game(currentChallenges: "");
            Assert.Contains("viewer1 has just issued a challenge for Song One on Expert", Say(game, "viewer1", "!challenge 1a2b"));
            // The margin is viewer1's 900 000 less the streamer's 700 000 on Expert.
            Assert.Contains("they're beating you by 200,000 points!", game.Log.ToString());
            // Even though the file started empty, the challenge is saved, written to the text list
            // and queued.
            Assert.Equal(V1, (ulong)JObject.Parse(File.ReadAllText(game.Data("challenges.current.json")))["challenges"][0]["steamId"]);
            Assert.Equal("Song One (viewer1 on Expert, Standard)", File.ReadAllText(game.Data("challengelist.txt")).Trim());
            // The queued request carries the song key and a request text naming the challenger.
            var request = SongRequestManager.RequestQueue.Songs.Single();
            Assert.Equal("1a2b", request.song["id"]);
            Assert.StartsWith("!challenge from viewer1", request.requestInfo);
            Assert.Contains("Challenges (1)", game.Do("click Solo"));
        }

        [Fact]
        public void EachGuardGivesItsReply()
        {
            using var game = Game();
            // Guards in order: a malformed key, an unknown difficulty or mode, a third word, Claws
            // or Maul without their mods, golf while ChallengeGolf is off, a key no song has, a
            // song with no download, an unlinked chatter, and a difficulty the viewer never
            // played.
            Assert.Contains("viewer1 song key is not valid", Say(game, "viewer1", "!challenge zz"));
            Assert.Contains("\"Insane\" is not a valid difficulty, or game mode", Say(game, "viewer1", "!challenge 1a2b Insane"));
            Assert.Contains("viewer1", Say(game, "viewer1", "!challenge 1a2b expert banana"));
            Assert.Contains("does not have the Claws mod installed", Say(game, "viewer1", "!challenge 1a2b claws"));
            Assert.Contains("does not have the Darth Maul mod installed", Say(game, "viewer1", "!challenge 1a2b maul"));
            Plugin.cfg.ChallengeGolf = false;
            Assert.Contains("is not accepting golf challenges", Say(game, "viewer1", "!challenge 1a2b golf").ToLowerInvariant());
            Assert.Contains("the song key abcd was not found", Say(game, "viewer1", "!challenge abcd"));
            Assert.Contains("does not have \"Song Four\"", Say(game, "viewer1", "!challenge 7a8b"));
            Assert.Contains("link your twitch", Say(game, "viewer3", "!challenge 1a2b"));
            Assert.Contains("you have not played \"Song Three\" yet", Say(game, "viewer2", "!challenge 5e6f hard"));
            // Key 9c9c matches Twin A and Twin B, so the reply names the twins instead of picking
            // one.
            Assert.Contains("Twin", Say(game, "viewer1", "!challenge 9c9c"));
            // The streamer's 200 000 on Easy is ahead of viewer2's 100 000 by 100 000, so there is
            // nothing to challenge.
            Assert.Contains("already beating you on Song One on Easy by 100,000 points", Say(game, "viewer2", "!challenge 1a2b easy"));
            // A minimum length of 5 and a maximum of 1 each reject Song One, whose duration is
            // 150; setting them back to 0 and 480 lets it pass.
            Plugin.cfg.ChallengeMinLength = 5;
            Assert.Contains("minimum", Say(game, "viewer1", "!challenge 1a2b"));
            Plugin.cfg.ChallengeMinLength = 0;
            Plugin.cfg.ChallengeMaxLength = 1;
            Assert.Contains("maximum", Say(game, "viewer1", "!challenge 1a2b"));
            Plugin.cfg.ChallengeMaxLength = 480;
            Assert.Contains("has just issued", Say(game, "viewer1", "!challenge 1a2b"));
            // The same viewer cannot challenge the same song and difficulty twice.
            Assert.Contains("already issued a challenge for Song One on Expert", Say(game, "viewer1", "!challenge 1a2b"));
            Assert.Contains("has just issued", Say(game, "viewer2", "!challenge 5e6f"));
            // viewer2 already holds the 5e6f challenge, so a limit of 1 refuses another; a limit
            // of 0 refuses everyone.
            Plugin.cfg.UserChallengeLimit = 1;
            Assert.Contains("Users are limited to 1 challenges", Say(game, "viewer2", "!challenge 1a2b hard"));
            Plugin.cfg.UserChallengeLimit = 0;
            Assert.Contains("are not allowed to challenge", Say(game, "viewer1", "!challenge 5e6f"));
            Plugin.cfg.UserChallengeLimit = 2;
            // A song on the global ignore list cannot be challenged.
            DataAccess.IgnoredSongs.IgnoreSong(new Models.SongInfo { Hash = Three.hash, SongName = "Song Three" });
            Assert.Contains("has Song Three ignored", Say(game, "viewer2", "!challenge 5e6f"));
            // After a moderator closes challenges, the reply is the closed text followed by the
            // user name.
            Say(game, "mod1/moderator", "!vs close");
            Assert.Contains("is not accepting challenges at the moment viewer1", Say(game, "viewer1", "!challenge 1a2b"));
        }

        [Fact]
        public void StreamerNotLinkedIsTold()
        {
            using var game = Game(streamerLinked: false);
            // The chatter gets a reply naming them, but nothing is stored.
            Assert.Contains("viewer1", Say(game, "viewer1", "!challenge 1a2b"));
            Assert.Empty(game.Menu<Twitch.TwitchChallenge>().Challenges.Challenges);
        }

        [Fact]
        public void ModerationNeedsAModeratorAndListAndCurrentReply()
        {
            using var game = Game();
            // An ordinary viewer's close gets no reply and leaves challenges open; a moderator's
            // command is matched regardless of case.
            Assert.Equal("", Say(game, "viewer1", "!vs close"));
            Assert.True(Plugin.cfg.ChallengesOpen);
            Assert.Contains("not accepting challenges", Say(game, "mod1/moderator", "!VS CLOSE"));
            Assert.Contains("ready for challenges", Say(game, "mod1/moderator", "!vs open"));
            Say(game, "viewer1", "!challenge 1a2b");
            Assert.Contains("Song One (1a2b, viewer1)", Say(game, "viewer2", "!vs list"));
            Assert.Contains("is currently not doing a challenge", Say(game, "viewer2", "!vs current"));
            // A viewer's clear changes nothing; a moderator's clear empties the list.
            Say(game, "viewer1", "!vs clear");
            Assert.Single(game.Menu<Twitch.TwitchChallenge>().Challenges.Challenges);
            Say(game, "mod1/moderator", "!vs clear");
            Assert.Empty(game.Menu<Twitch.TwitchChallenge>().Challenges.Challenges);
        }

        private static void OpenChallenge(TestGame game, int row = 0)
        {
            // row picks which challenge the panel opens; rows move up once a challenge is removed.
            game.Do("click Solo", "click VersusChallengesButton", $"row {row}");
        }

        [Fact]
        public void AcceptingDownloadsTheSongAnnouncesAndSelectsIt()
        {
            using var game = Game();
            Say(game, "viewer2", "!challenge 5e6f");
            // A zip that holds another level is no challenge to play.
            var zip = Path.Combine(game.Folder, "zips", "5e6f.zip");
            File.Delete(zip);
            // The replacement zip holds a level with another hash, so the download fails and no
            // challenge becomes current.
            TestLevels.Zip(zip, TestLevels.Level("Not Three", 20));
            OpenChallenge(game);
            game.Do("click VersusChallengePlay");
            Assert.True(game.Host.WaitUntil(() => game.Show().Contains("Error downloading!"), 5), game.Show());
            Assert.Null(game.Menu<Twitch.TwitchChallenge>().CurrentChallenge);

            File.Delete(zip);
            TestLevels.Zip(zip, Three);
            int before = game.Log.Length;
            game.Do("click VersusChallengePlay");
            // With the right zip the level installs under a folder named from key, song and
            // artist, is selected, and is announced in chat.
            Assert.True(game.Host.WaitUntil(() => game.Host.SelectedLevel?.songName == "Song Three", 10), game.Log.ToString().Substring(before));
            Assert.Contains("[twitch]", game.Log.ToString().Substring(before));
            Assert.True(Directory.Exists(Path.Combine(game.Folder, "Beat Saber_Data", "CustomLevels", "5e6f (Song Three - Artist)")));
            Assert.Equal("Song Three", game.Menu<Twitch.TwitchChallenge>().CurrentChallenge.SongName);
            Assert.Contains("Song Three", Say(game, "viewer1", "!vs current"));
            // Only a moderator's ban gets a reply; it adds the current song to the global ignore
            // list.
            Assert.Equal("", Say(game, "viewer1", "!vs ban"));
            Assert.Contains("Song Three (5e6f) was added to global ignore by mod1", Say(game, "mod1/moderator", "!vs ban"));
        }

        [Fact]
        public void ConcedeAndIgnoreReportToTheService()
        {
            using var game = Game();
            Say(game, "viewer1", "!challenge 1a2b");
            Say(game, "viewer2", "!challenge 5e6f");
            Assert.Equal(2, SongRequestManager.RequestQueue.Songs.Count);
            OpenChallenge(game);
            // The friend ignore on the first row and the global ignore on what is then row 0 each
            // report a result with a different status, and both requests leave the queue.
            game.Do("click VersusChallengeFriendIgnore");
            game.Do("row 0", "click VersusChallengeGlobalIgnore");
            Assert.True(game.Host.WaitUntil(() => game.Host.Server.Data.ChallengeResults.Count == 2));
            var statuses = game.Host.Server.Data.ChallengeResults.Select(r => (int)r["challenges"][0]["Status"]).ToList();
            Assert.Equal(2, statuses.Distinct().Count());
            Assert.Empty(game.Menu<Twitch.TwitchChallenge>().Challenges.Challenges);
            Assert.Empty(SongRequestManager.RequestQueue.Songs);
            Assert.Contains(Three.hash, File.ReadAllText(game.Data("ignored.json")));
        }

        private static void PlayChallenge(TestGame game)
        {
            OpenChallenge(game);
            game.Do("click VersusChallengePlay");
            // Song One is installed, so accepting it selects it without a download.
            Assert.True(game.Host.WaitUntil(() => game.Host.SelectedLevel?.songName == "Song One"));
            game.Do("play");
        }

        [Fact]
        public void ChallengeIsSettledBeatOrLostAndReported()
        {
            using var game = Game();
            Say(game, "viewer1", "!challenge 1a2b");
            PlayChallenge(game);
            int before = game.Log.Length;
            // 950 000 against viewer1's 900 000 wins by 50 000; commas are replaced so either
            // thousands separator matches.
            var screen = game.Do("finish 950000");
            Assert.True(game.Host.WaitUntil(() => game.Host.Server.Data.ChallengeResults.Count == 1));
            Assert.Contains("viewer1", game.Log.ToString().Substring(before));
            Assert.Contains("defated by 50 000 points", screen.Replace(",", " "));
        }

        [Fact]
        public void FailedChallengeReportsFailedAndRestartSendsRetry()
        {
            using var game = Game();
            Say(game, "viewer1", "!challenge 1a2b");
            PlayChallenge(game);
            game.Do("finish 100000 failed");
            Assert.True(game.Host.WaitUntil(() => game.Host.Server.Data.ChallengeResults.Count == 1));
            // A failed play reports a score of 0, and restarting sends a chat line.
            Assert.Equal(0, (int)game.Host.Server.Data.ChallengeResults[0]["score"]);
            int before = game.Log.Length;
            game.Do("restart");
            Assert.Contains("[twitch]", game.Log.ToString().Substring(before));
        }

        [Fact]
        public void OtherPendingChallengesOnTheSongAreSettledWithASummary()
        {
            using var game = Game();
            Say(game, "viewer1", "!challenge 1a2b");
            Say(game, "viewer2", "!challenge 1a2b hard");
            // The level is played from the custom pack on Hard, not through the challenge panel,
            // so viewer2's Hard challenge is settled as another challenge on the song.
            game.Do("click Solo", "category CustomSongs", "pack Custom", "level Song One");
            game.Host.Scene.PlayerData.playerData.SetLastSelectedBeatmapDifficulty(BeatmapDifficulty.Hard);
            game.Do("play");
            int before = game.Log.Length;
            game.Do("finish 850000");
            // 850 000 beats viewer2's 800 000 on Hard; viewer1's challenge is on Expert and stays
            // pending.
            Assert.Contains("[twitch] Well look at that Streamer just beat 1 other challenges", game.Log.ToString().Substring(before));
            Assert.True(game.Host.WaitUntil(() => game.Host.Server.Data.ChallengeResults.Count == 1));
            Assert.Single(game.Menu<Twitch.TwitchChallenge>().Challenges.Challenges);
        }
    }
}
