/*
 * Holds a Twitch challenge reply: the Steam id, both players' scores, difficulty, modifiers, game
 * mode, song details and a challenge key. Valid and an optional Error code sit alongside these,
 * together with a Songs list that uses the same song-info shape.
 */
using System.Collections.Generic;
using Versus.Enums;

namespace Versus.VersusRepo.Models
{
    public class TwitchResponse
    {
        /// <summary>
        /// These fields are nullable, so a reply may lack the Steam id, either score, difficulty or
        /// error, and readers must check HasValue first.
        /// </summary>
        public ulong? SteamId { get; set; }
        public int? UserScore { get; set; }
        public int? TwitchUserScore { get; set; }
        public BeatmapDifficulty? Difficulty { get; set; }
        public Modifiers Modifiers { get; set; }
        public GameMode GameMode { get; set; }
        public TwitchSongInfo SongInfo { get; set; }
        public string ChallengeKey { get; set; }
        public bool Valid { get; set; }
        public int? Error { get; set; }
        public List<TwitchSongInfo> Songs { get; set; }
    }

    public class TwitchSongInfo
    {
        public string SongKey { get; set; }
        public string Hash { get; set; }
        public string SongName { get; set; }
        public string SongSubName { get; set; }
        public string Author { get; set; }
        public int Length { get; set; }
        public decimal Rating { get; set; }
        public string CoverUrl { get; set; }
        public string DownloadUrl { get; set; }
        public bool IsAvailable { get; set; }
    }
}
