/*
 * Checks how the plugin identifies the player at start and builds its friends cache: Steam
 * sign-in, an Oculus account that is or isn't linked to a Steam id, a plugin below the minimum
 * version, and sign-in errors. Each test writes host.json for the platform and scores.json through
 * Data, starts the game, and then reads PlayerInformation and the friends.json the plugin wrote.
 * The tests where the player never becomes ready use Start and then wait on time or on the log.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Versus.Tests
{
    public class IdentityTests
    {
        /// <summary>
        /// friends.json keys its entries by these ids, plus 42 for the entry named All.
        /// </summary>
        private const ulong Me = 76561198000000001, Alice = 76561198000000002, Bob = 76561198000000003, Carol = 76561198000000004, Zed = 76561198000000009;

        private static object SteamHost(params (ulong id, string name)[] friends) =>
            new { steam = new { id = Me, name = "Player", friends = friends.Select(f => new { f.id, f.name }) } };

        /// <summary>
        /// The server answer reports version 2.0.0; a minimumVersion above the plugin's own, or an
        /// outage message, is what keeps the player from becoming ready in these tests.
        /// </summary>
        private static object Data(object players, string minimumVersion = "0.0.0", string outage = null) =>
            new { currentVersion = "2.0.0", apiVersion = "3.1.0", minimumVersion, outage, players };

        private static JArray Friends(TestGame game) => JArray.Parse(File.ReadAllText(game.Data("friends.json")));

        [Fact]
        public void SteamSignInSyncsFriendsFavouritesAndAvatars()
        {
            // An empty friends cache, and Zed both a Steam friend and a favourite, who keeps one entry.
            using var game = new TestGame()
                .WithFile("UserData/Versus/friends.json", "")
                .WithJson("host.json", SteamHost((Alice, "Alice"), (Bob, "Bob"), (Carol, "Carol"), (Zed, "Zed")))
                .WithJson("scores.json", Data(new object[] { new { steamId = Alice, name = "Alice" }, new { steamId = Bob, name = "Bob" }, new { steamId = Zed, name = "Zed" }, new { steamId = Me, name = "Player", favourites = new[] { Zed } } }))
                .StartReady();

            var friends = Friends(game).ToDictionary(f => (ulong)f["steamId"]);
            Assert.Equal("All", (string)friends[42]["name"]);
            // Alice and Bob have records in scores.json and so exist, while Carol has none but is
            // still kept, with exists false and her Steam name.
            Assert.True((bool)friends[Alice]["exists"]);
            Assert.True((bool)friends[Bob]["exists"]);
            Assert.False((bool)friends[Carol]["exists"]);
            Assert.Equal("Carol", (string)friends[Carol]["name"]);
            // Zed is in the player's favourites, which flags his entry twitch.
            Assert.True((bool)friends[Zed]["twitch"]);
            // Avatars download in the background, so the test waits for the jpg files of a Steam
            // friend and of the favourite.
            Assert.True(game.Host.WaitUntil(() => File.Exists(game.Data($"{Alice}.jpg")) && File.Exists(game.Data($"{Zed}.jpg"))));
            Assert.Equal(Me, game.App<PlayerInformation>().SteamId);
        }

        [Fact]
        public void FriendGoneFromSteamOrFavouritesIsRemovedOnNextStart()
        {
            using (var first = new TestGame()
                .WithJson("host.json", SteamHost((Alice, "Alice"), (Bob, "Bob")))
                .WithJson("scores.json", Data(new object[] { new { steamId = Alice, name = "Alice" }, new { steamId = Zed, name = "Zed" }, new { steamId = Me, name = "Player", favourites = new[] { Zed } } }))
                .StartReady())
            {
                // Four entries: All, Alice, Bob and the favourite Zed.
                Assert.Equal(4, Friends(first).Count);
                // The first game exits before the second starts from a copy of its friends.json.
                first.Host.Exit();
                using var second = new TestGame()
                    .WithFile("UserData/Versus/friends.json", File.ReadAllText(first.Data("friends.json")))
                    .WithJson("host.json", SteamHost((Alice, "Alice B")))
                    .WithJson("scores.json", Data(new object[] { new { steamId = Alice, name = "Alice" }, new { steamId = Zed, name = "Zed" }, new { steamId = Me, name = "Player" } }))
                    .StartReady();
                var ids = Friends(second).Select(f => (ulong)f["steamId"]).ToList();
                // Bob left Steam and Zed left the favourites, so only All and Alice remain, in
                // that order, and Alice takes her new Steam name, not the name on her scores
                // record.
                Assert.Equal(new ulong[] { 42, Alice }, ids);
                Assert.Equal("Alice B", (string)Friends(second)[1]["name"]);
            }
        }

        [Fact]
        public void LinkedOculusPlayerGetsItsSteamIdAndFriends()
        {
            using var game = new TestGame()
                .WithJson("host.json", new { platform = "oculus", oculus = new { id = 555, name = "questy" } })
                .WithJson("scores.json", Data(new object[] { new { steamId = Me, oculusId = 555, name = "Player", friends = new[] { Alice }, favourites = new[] { Alice } }, new { steamId = Alice, name = "Alice" } }))
                .StartReady();

            // Oculus id 555 matches the oculusId on the player's record, which supplies the Steam
            // id and a friends list holding Alice, who exists since she has her own record.
            var info = game.App<PlayerInformation>();
            Assert.True(info.IsOculus);
            Assert.Equal(Me, info.SteamId);
            Assert.Single(Friends(game), f => (ulong)f["steamId"] == Alice && (bool)f["exists"]);
        }

        [Fact]
        public void UnlinkedOculusPlayerIsShownTheLinkScreenAndCanGoBack()
        {
            using var game = new TestGame().WithJson("host.json", new { platform = "oculus", oculus = new { id = 777, name = "questy" } }).StartReady();

            // Oculus id 777 matches no record and no scores.json is written, so the Steam id stays
            // 0.
            Assert.Equal(0ul, game.App<PlayerInformation>().SteamId);
            var screen = game.Do("click Versus Playlist");
            Assert.Contains("link your Oculus account", screen);
            Assert.Contains("(back)", screen);
            Assert.Contains("MainMenuViewController", game.Do("back"));
        }

        [Fact]
        public void AboutViewShowsTheNewVersionWhenThePluginIsTooOld()
        {
            // minimumVersion 1.5.0 is above the plugin's 1.0.0, so the player never becomes ready
            // and the test waits a second instead of using StartReady.
            using var game = new TestGame().WithJson("scores.json", Data(new object[0], minimumVersion: "1.5.0")).Start();
            game.Host.Wait(1);

            Assert.False(game.App<PlayerInformation>().PlayerIsReady);
            var screen = game.Do("click Versus Playlist");
            Assert.Contains("<color=#FF0000> 1.0.0</color>", screen);
            Assert.Contains("There is a new version (<color=#ff0000>2.0.0</color>) available.", screen);
        }

        [Theory]
        [InlineData("Unable to authenticate user.")]
        [InlineData("Versus API Error: database down")]
        [InlineData("Unable to get the oculus user.")]
        public void TokenErrorsLeaveThePlayerNotReady(string logLine)
        {
            // The lines starting with Unable come from a blocked player record and the API error
            // from an outage message; the line mentioning oculus also needs the oculus platform.
            var blocked = logLine.StartsWith("Unable");
            using var game = new TestGame()
                .WithJson("host.json", new { platform = logLine.Contains("oculus") ? "oculus" : "steam" })
                .WithJson("scores.json", Data(new object[] { new { steamId = Me, name = "Player", blocked } }, outage: blocked ? null : "database down"))
                .Start();
            Assert.True(game.Host.WaitUntil(() => game.Log.ToString().Contains(logLine)));
            // The short wait after the log line gives any later step time to run before checking
            // that the player is not ready and that no friends.json was written.
            game.Host.Wait(0.3);
            Assert.False(game.App<PlayerInformation>().PlayerIsReady);
            Assert.False(File.Exists(game.Data("friends.json")));
        }
    }
}
