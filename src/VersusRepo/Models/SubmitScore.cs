/*
 * Property-only classes describing score records. A played entry pairs a score id with a Steam id
 * and score, a score entry keys a score by song hash, difficulty and characteristic, and the two
 * user wrappers attach a Steam id to one score or to a list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Versus.Enums;

namespace Versus.VersusRepo.Models
{
    public class PlayedEntry
    {
        public int ScoreId { get; set; }
        public ulong SteamId { get; set; }
        public int Score { get; set; }
    }

    public class ScoreEntry
    {
        public string SongHash { get; set; }
        public BeatmapDifficulty Difficulty { get; set; }
        public Characteristic Characteristic { get; set; }
        public int Score { get; set; }
    }

    public class UserScore
    {
        public ulong SteamId { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Holds an ApiScoreEntry, not the ScoreEntry defined in this file.
        /// </summary>
        public ApiScoreEntry Score { get; set; }
    }

    public class UserScores
    {
        public ulong SteamId { get; set; }
        public List<ScoreEntry> Scores { get; set; }
    }
}
