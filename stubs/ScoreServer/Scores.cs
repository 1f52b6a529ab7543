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

        /// <summary>The best score of a player on a song, difficulty and mode: highest, or lowest in golf.</summary>
        private ScoreData.Score Best(ulong steamId, string hash, string difficulty, string mode)
        {
            var all = Data.Scores.Where(s => s.SteamId == steamId && s.Hash.Equals(hash, StringComparison.OrdinalIgnoreCase) && s.Difficulty == difficulty && s.GameMode == mode);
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
            var friendIgnored = ((JObject)b["friendIgnored"])?.Properties().ToDictionary(p => Difficulty(JToken.FromObject(int.TryParse(p.Name, out var n) ? (object)n : p.Name)),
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

        partial void MapGame(WebApplication app)
        {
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
