namespace Versus.Twitch.Enums
{
    /// <summary>
    /// This enum is used to represent the status of a Twitch chatter's challenge
    /// </summary>
    public enum ChallengeStatus : byte
    {
        /// <summary>
        /// Values are implicit, from 0 to 5, and None = 0 is the default.
        /// </summary>
        None,
        Beat,
        Lost,
        Conceded,
        Failed,
        Ignored
    }
}
