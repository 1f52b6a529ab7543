// Stand-in for the score web service (continued): the songs and scores it keeps, and the endpoints
// computed from them.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public partial class ScoreData
    {
        public class Song
        {
            public string Hash = "";
            public string Key = "";
            public string Name = "", SubName = "", Author = "", Mapper = "";
            public int Duration;
            public float Rating;
            public string DownloadUrl;
        }
        public class Score
        {
            public ulong SteamId;
            public string Hash = "";
            public string Difficulty = "Expert";
            public string Characteristic = "Standard";
            public string GameMode = "Standard";
            public int Value, MaxScore, RawScore, MaxRawScore, Modifiers, FullCombo, CutCount, NoteCount;
        }
        public List<Song> Songs = new List<Song>();
        /// <summary>The challenge results the plugin reported, as sent.</summary>
        public List<JObject> ChallengeResults = new List<JObject>();
        public List<Score> Scores = new List<Score>();
    }

    public partial class ScoreServer
    {
        public static readonly string[] Difficulties = { "Easy", "Normal", "Hard", "Expert", "ExpertPlus" };
        private static readonly Dictionary<int, string> Modes = new Dictionary<int, string> { [0] = "Standard", [10] = "Maul", [20] = "Claws", [30] = "Golf", [40] = "Spear", [50] = "ClawsGolf" };

        /// <summary>The plugin sends enums as numbers; the data file keeps their names.</summary>
        public static string Difficulty(JToken t) => t.Type == JTokenType.Integer ? Difficulties[(int)t] : (string)t;
        public static string Mode(JToken t) => t.Type == JTokenType.Integer ? Modes[(int)t] : (string)t;
        private static bool IsGolf(string mode) => mode.EndsWith("Golf");

        private ScoreData.Song SongByHash(string hash) => Data.Songs.FirstOrDefault(s => s.Hash.Equals(hash, StringComparison.OrdinalIgnoreCase));

        private static object Item(ScoreData.Song s) => new
        {
            hash = s.Hash, songKey = Convert.ToInt32(s.Key, 16), songName = s.Name, songSubName = s.SubName, songAuthorName = s.Author, levelAuthorName = s.Mapper
        };

        /// <summary>
        /// The best score of a player on a song, difficulty, mode and characteristic (any when none is
        /// given): highest, or lowest in golf.
        /// </summary>
        private ScoreData.Score Best(ulong steamId, string hash, string difficulty, string mode, string characteristic = null)
        {
            var all = Data.Scores.Where(s => s.SteamId == steamId && s.Hash.Equals(hash, StringComparison.OrdinalIgnoreCase) && s.Difficulty == difficulty
                && s.GameMode == mode && (characteristic == null || s.Characteristic == characteristic));
            return IsGolf(mode) ? all.OrderBy(s => s.Value).FirstOrDefault() : all.OrderByDescending(s => s.Value).FirstOrDefault();
        }

        /// <summary>
        /// Per mode and difficulty: the songs a friend has a score on and the player has not (new), and
        /// those where a friend is ahead by more than threshold percent (existing), ignored ones left out.
        /// </summary>
        private object Compare(ScoreData.Player me, JObject b)
        {
            ulong friendId = (ulong)b["friendSteamId"];
            int threshold = (int?)b["threshold"] ?? 0;
            var global = new HashSet<string>(b["globalIgnored"]?.ToObject<List<string>>() ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            var friendIgnored = ((JObject)b["friendIgnored"])?.Properties().ToDictionary(p => int.TryParse(p.Name, out var n) ? Difficulties[n] : p.Name,
                p => new HashSet<string>(p.Value.ToObject<List<string>>(), StringComparer.OrdinalIgnoreCase)) ?? new Dictionary<string, HashSet<string>>();
            var friends = friendId == 0 ? me.Friends : new List<ulong> { friendId };
            var comparison = new Dictionary<string, Dictionary<string, object>>();
            foreach (var mode in Modes.Values)
            {
                comparison[mode] = new Dictionary<string, object>();
                foreach (var difficulty in Difficulties)
                {
                    var fresh = new List<ScoreData.Song>();
                    var existing = new List<ScoreData.Song>();
                    var theirs = Data.Scores.Where(s => friends.Contains(s.SteamId) && s.GameMode == mode && s.Difficulty == difficulty)
                        .Where(s => !global.Contains(s.Hash) && !(friendIgnored.TryGetValue(difficulty, out var ig) && ig.Contains(s.Hash)));
                    foreach (var hash in theirs.Select(s => s.Hash).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        var song = SongByHash(hash);
                        if (song == null) continue;
                        var mine = Best(me.SteamId, hash, difficulty, mode);
                        if (mine == null) { fresh.Add(song); continue; }
                        bool ahead = friends.Select(f => Best(f, hash, difficulty, mode)).Where(s => s != null).Any(s => IsGolf(mode)
                            ? s.Value * (100 + threshold) < mine.Value * 100
                            : s.Value * 100 > mine.Value * (100 + threshold));
                        if (ahead) existing.Add(song);
                    }
                    comparison[mode][difficulty] = new { @new = fresh.Select(Item), existing = existing.Select(Item) };
                }
            }
            return new { comparison };
        }

        private static readonly string[] Characteristics = { "Standard", "NoArrows", "OneSaber", "360Degree", "90Degree", "Lightshow", "Lawless" };
        public static string Characteristic(JToken t) => t == null ? "Standard" : t.Type == JTokenType.Integer ? Characteristics[(int)t] : (string)t;

        private static object Entry(ScoreData.Score s, int id) => new { scoreId = id, steamId = s.SteamId, score = s.Value };

        /// <summary>The player's own score, the friends (and the Twitch favourite) already beaten, and those still ahead.</summary>
        private object Played(ScoreData.Player me, JObject b)
        {
            string hash = (string)b["hash"], difficulty = Difficulty(b["difficulty"]), characteristic = Characteristic(b["characteristic"]), mode = Mode(b["gameMode"]);
            bool golf = IsGolf(mode);
            var mine = Best(me.SteamId, hash, difficulty, mode, characteristic);
            var others = me.Friends.ToList();
            ulong favourite = (ulong?)b["twitchFavouriteSteamId"] ?? 0;
            if (favourite != 0) others.Add(favourite);
            var theirs = others.Distinct().Select(f => Best(f, hash, difficulty, mode, characteristic)).Where(s => s != null).ToList();
            bool Ahead(ScoreData.Score s) => mine == null || (golf ? s.Value < mine.Value : s.Value > mine.Value);
            return new
            {
                me = mine == null ? null : Entry(mine, Data.Scores.IndexOf(mine)),
                beaten = theirs.Where(s => !Ahead(s)).Select(s => Entry(s, Data.Scores.IndexOf(s))),
                toBeat = theirs.Where(Ahead).Select(s => Entry(s, Data.Scores.IndexOf(s)))
            };
        }

        /// <summary>Keeps the upload when it betters the player's score there (lower in golf).</summary>
        private void Upload(ScoreData.Player me, JObject b)
        {
            var e = (JObject)b["Score"];
            var score = new ScoreData.Score
            {
                SteamId = me.SteamId, Hash = (string)e["SongHash"], Difficulty = Difficulty(e["Difficulty"]), Characteristic = Characteristic(e["Characteristic"]),
                GameMode = Mode(e["GameMode"]), Value = (int)e["Score"], MaxScore = (int)e["MaxScore"], RawScore = (int)e["RawScore"], MaxRawScore = (int)e["MaxRawScore"],
                Modifiers = (int)e["Modifiers"], FullCombo = (int)e["FullCombo"], CutCount = (int)e["CutCount"], NoteCount = (int)e["NoteCount"]
            };
            lock (Data)
            {
                var old = Best(me.SteamId, score.Hash, score.Difficulty, score.GameMode, score.Characteristic);
                if (old != null && (IsGolf(score.GameMode) ? old.Value <= score.Value : old.Value >= score.Value)) return;
                if (old != null) Data.Scores.Remove(old);
                Data.Scores.Add(score);
                Save();
            }
        }

        private object SongInfo(ScoreData.Song s) => new
        {
            songKey = s.Key, hash = s.Hash, songName = s.Name, songSubName = s.SubName, author = s.Author, length = s.Duration, rating = s.Rating,
            coverUrl = $"{Service}/cover/{s.Key}", downloadUrl = s.DownloadUrl
        };

        /// <summary>
        /// A viewer's challenge: the streamer (the caller) against the viewer linked to the Twitch id, on a
        /// song key, a difficulty (or the viewer's hardest played) and a mode.
        /// </summary>
        private object Twitch(ScoreData.Player streamer, JObject b)
        {
            object Invalid(int error, object extra = null) => new { valid = false, error, songs = extra };
            if (streamer.Twitch == null) return Invalid(1);
            int twitchId = (int)b["twitchId"];
            var viewer = Data.Players.FirstOrDefault(p => p.Twitch != null && p.Twitch.Id == twitchId);
            if (viewer == null) return Invalid(2);
            var key = ((int)b["songKey"]).ToString("x");
            var songs = Data.Songs.Where(s => s.Key.TrimStart('0').Equals(key, StringComparison.OrdinalIgnoreCase)).ToList();
            if (songs.Count == 0) return Invalid(3);
            if (songs.Count > 1) return Invalid(5, songs.Select(SongInfo));
            var song = songs[0];
            string mode = Mode(b["gameMode"]);
            var mine = Data.Scores.Where(s => s.SteamId == viewer.SteamId && s.Hash.Equals(song.Hash, StringComparison.OrdinalIgnoreCase) && s.GameMode == mode);
            var difficulty = b["difficulty"]?.Type == JTokenType.Null || b["difficulty"] == null ? null : Difficulty(b["difficulty"]);
            if (difficulty != null) mine = mine.Where(s => s.Difficulty == difficulty);
            var theirs = mine.OrderByDescending(s => Array.IndexOf(Difficulties, s.Difficulty)).FirstOrDefault();
            if (theirs == null) return new { valid = false, error = 4, songInfo = SongInfo(song) };
            var best = Best(viewer.SteamId, song.Hash, theirs.Difficulty, mode, theirs.Characteristic);
            var streamerScore = Best(streamer.SteamId, song.Hash, best.Difficulty, mode, best.Characteristic);
            return new
            {
                valid = true, steamId = viewer.SteamId, userScore = streamerScore?.Value ?? 0, twitchUserScore = best.Value,
                difficulty = Array.IndexOf(Difficulties, best.Difficulty), modifiers = best.Modifiers, gameMode = Modes.First(m => m.Value == mode).Key,
                songInfo = SongInfo(song), challengeKey = Guid.NewGuid().ToString("N")
            };
        }

        partial void MapGame(WebApplication app)
        {
            app.MapPost("/api/twitch", async (HttpContext c) => { var b = await Body(c); return Ok(Twitch(Caller(c), b)); });
            app.MapPost("/api/twitch/challenges", async (HttpContext c) =>
            {
                var b = await Body(c);
                lock (Data) { Data.ChallengeResults.Add(b); Save(); }
                return Reply(new { success = true });
            });
            app.MapPost("/api/played", async (HttpContext c) => { var b = await Body(c); return Ok(Played(Caller(c), b)); });
            app.MapPost("/api/user/score", async (HttpContext c) => { var b = await Body(c); Upload(Caller(c), b); return Reply(new { success = true }); });
            app.MapGet("/cover/{key}", (string key) =>
            {
                if (!Data.Songs.Any(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase))) return Results.NotFound();
                var path = System.IO.Path.Combine(_folder, "covers", System.IO.Path.GetFileName(key) + ".png");
                return Results.Bytes(System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : BlankPng, "image/png");
            });
            app.MapPost("/api/user/compare", async (HttpContext c) => { var b = await Body(c); return Ok(Compare(Caller(c), b)); });
        }
    }
}
