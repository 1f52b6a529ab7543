namespace Versus.Twitch.Enums
{
    /// <summary>
    /// Contains the user access levels for authentication over Twitch chat
    /// </summary>
    public enum UserLevel
    {
        /// <summary>
        /// Access ranks by number, but Everyone is the highest value, so a &gt;= check ranks it
        /// above Broadcaster.
        /// </summary>
        None        = 0,
        User        = 1,
        Subscriber  = 2,
        VIP         = 3,
        Moderator   = 4,
        Broadcaster = 5,
        Everyone    = 6
    }
}
