namespace Versus.Enums
{
    /// <summary>
    /// The error codes the score service gives when a Twitch challenge can't be compared
    /// (TwitchResponse.Error).
    /// </summary>
    public static class UserValidationError
    {
        public const int StreamerNotLinked = 1;
        public const int UserNotLinked = 2;
        public const int InvalidSong = 3;
        public const int UserHasNotPlayed = 4;
        public const int MultipleSongs = 5;
    }
}
