/*
 * Represents one song challenge that a chat user has requested, holding the song's metadata, two
 * scores and display helpers built from them. The second constructor copies everything from a
 * ChatUser and a TwitchResponse and stamps the local request time. Two challenges are equal when
 * their song key, difficulty and game mode match and their usernames match without regard to case.
 * Scores, modifiers, hash and request time play no part in equality, and GetHashCode uses the same
 * fields. Attributes mark the computed properties that JSON leaves out, and the properties that
 * DynamicText skips or formats with digit grouping.
 */
namespace Versus.Twitch.Models
{
    using Newtonsoft.Json;

    using System;

    using Versus.Enums;
    using Versus.Misc;
    using Versus.VersusRepo.Models;

    public class ChallengeModel : IEquatable<ChallengeModel>
    {
        [DynamicTextIgnore] public ulong SteamId { get; set; }
        public string Username { get; set; }
        [DynamicTextIgnore] public int Id { get; set; }
        public string SongKey { get; set; }
        public BeatmapDifficulty Difficulty { get; set; }
        public Characteristic Characteristic { get; set; }
        public Modifiers Modifiers { get; set; }
        public GameMode GameMode { get; set; }
        [JsonIgnore] public string FormattedModifiers => this.Modifiers.ToString();
        [JsonIgnore] public string FormattedModifiersShort => Misc.Utilities.ModifiersToShortString(this.Modifiers);
        /// <summary>
        /// Has a leading space so ToString can append it directly, e.g. " in Golf mode". It is
        /// empty for Standard.
        /// </summary>
        [JsonIgnore] public string FormattedGameMode => this.GameMode != GameMode.Standard ? $" in {this.GameMode} mode" : string.Empty;
        public string SongName { get; set; }
        public string SongSubname { get; set; }
        public decimal Rating { get; set; }
        /// <summary>
        /// A rating of exactly zero shows as "NA". Any other value is a percentage with one
        /// decimal, e.g. 0.853 gives "85.3%".
        /// </summary>
        [JsonIgnore] public string FormattedRating => this.Rating == decimal.Zero ? "NA" : this.Rating.ToString("#0.0%");
        public string Author { get; set; }
        public string Hash { get; set; }
        [DynamicTextIgnore] public string CoverUrl { get; set; }
        [DynamicText(Format = "#,###,##0")] public int Score { get; set; }
        [DynamicText(Format = "#,###,##0")] public int TwitchUserScore { get; set; }
        /// <summary>
        /// Absolute gap, so the sign is lost: Score 900,000 against TwitchUserScore 950,000 and the
        /// reverse both give 50,000.
        /// </summary>
        [JsonIgnore, DynamicText(Format = "#,###,##0")] public int PointDiff => Math.Abs(this.Score - this.TwitchUserScore);
        [DynamicText(Format = "#,###,##0")] public int NewScore { get; set; }
        /// <summary>
        /// Same as PointDiff but uses NewScore, e.g. NewScore 960,000 against 950,000 gives 10,000.
        /// </summary>
        [JsonIgnore, DynamicText(Format = "#,###,##0")] public int NewPointDiff => Math.Abs(this.NewScore - this.TwitchUserScore);
        [DynamicTextIgnore] public string ChallengeKey { get; set; }
        [DynamicTextIgnore] public Enums.ChallengeStatus Status { get; set; }
        public DateTime RequestedAt { get; set; }

        [DynamicTextIgnore] public string DownloadUrl { get; set; }

        public string Duration { get; set; }

        public ChallengeModel()
        {

        }

        public ChallengeModel(ChatUser chatUser, TwitchResponse twitchResponse)
        {
            // SteamId and both scores fall back to 0 when the response has no value, while
            // Difficulty is read with .Value, so the response must carry a difficulty.
            this.SteamId = twitchResponse.SteamId.GetValueOrDefault();
            this.Username = chatUser.DisplayName;
            this.Id = chatUser.Id;
            this.Hash = twitchResponse.SongInfo.Hash;
            this.Difficulty = twitchResponse.Difficulty.Value;
            this.Modifiers = twitchResponse.Modifiers;
            this.GameMode = twitchResponse.GameMode;
            this.SongKey = twitchResponse.SongInfo.SongKey;
            this.SongName = twitchResponse.SongInfo.SongName;
            this.SongSubname = twitchResponse.SongInfo.SongSubName;
            this.Rating = twitchResponse.SongInfo.Rating;
            this.Author = twitchResponse.SongInfo.Author;
            this.CoverUrl = twitchResponse.SongInfo.CoverUrl;
            this.Score = twitchResponse.UserScore.GetValueOrDefault();
            this.TwitchUserScore = twitchResponse.TwitchUserScore.GetValueOrDefault();
            this.ChallengeKey = twitchResponse.ChallengeKey;
            // Local time, shown later in the list cell's hover hint.
            this.RequestedAt = DateTime.Now;
            this.DownloadUrl = twitchResponse.SongInfo.DownloadUrl;
            // The song length is turned into the text placed in the list cell's duration field.
            this.Duration = twitchResponse.SongInfo.Length.ToDurationString();
        }

        #region Interface and Operator Overrides
        /// <summary>
        /// The as cast turns any non-ChallengeModel into null, which the typed Equals rejects.
        /// </summary>
        public override bool Equals(object obj) => this.Equals(obj as ChallengeModel);

        public bool Equals(ChallengeModel other)
        {
            if (other is null)
            {
                return false;
            }

            if (object.ReferenceEquals(this, other))
            {
                return true;
            }

            // Requires the exact same runtime type, so a derived instance never equals a base one
            // even with identical fields.
            if (this.GetType() != other.GetType())
            {
                return false;
            }

            // The song key is compared ordinally and with case, and the username without case.
            // "Alice" and "alice" requesting the same key, difficulty and mode are equal even if
            // their modifiers differ.
            bool songKeyEq = string.Equals(this.SongKey, other.SongKey);
            bool difficultyEq = this.Difficulty == other.Difficulty;
            bool gameModeEq = this.GameMode == other.GameMode;
            bool usernameEq = string.Equals(this.Username, other.Username, StringComparison.OrdinalIgnoreCase);

            return songKeyEq && difficultyEq && gameModeEq && usernameEq;
        }

        /// <summary>
        /// Built from the same four fields that Equals compares, the username without regard to
        /// case as there.
        /// </summary>
        public override int GetHashCode() => new { this.SongKey, this.Difficulty, this.GameMode, Username = this.Username?.ToLowerInvariant() }.GetHashCode();

        /// <summary>
        /// The song name in quotes, then " on " and the difficulty text, then the game-mode suffix
        /// for non-Standard modes.
        /// </summary>
        public override string ToString() => $"\"{this.SongName}\" on {Misc.Utilities.DifficultyToString(this.Difficulty)}{this.FormattedGameMode}";

        /// <summary>
        /// Both null gives true and only a null left gives false. A null right with a non-null left
        /// reaches Equals, which returns false.
        /// </summary>
        public static bool operator ==(ChallengeModel l, ChallengeModel r)
        {
            if (l is null)
            {
                if (r is null)
                {
                    return true;
                }
                return false;
            }

            return l.Equals(r);
        }

        public static bool operator !=(ChallengeModel l, ChallengeModel r) => !(l == r);
        #endregion
    }
}
