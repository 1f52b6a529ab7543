/*
 * Maps a Twitch user to one UserLevel, testing broadcaster, moderator, VIP, then subscriber; the
 * first match wins, so a subscribing moderator is Moderator.
 */
using ChatCore.Models.Twitch;
using Versus.Twitch.Enums;

namespace Versus.Extensions
{
    public static class TwitchUserExtension
    {
        public static UserLevel GetUserLevel(this TwitchUser twitchUser)
        {
            if (twitchUser.IsBroadcaster) return UserLevel.Broadcaster;
            if (twitchUser.IsModerator) return UserLevel.Moderator;
            if (twitchUser.IsVip) return UserLevel.VIP;
            if (twitchUser.IsSubscriber) return UserLevel.Subscriber;
            return UserLevel.User;
        }
    }
}
