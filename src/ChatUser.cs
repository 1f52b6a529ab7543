/*
 * Holds a chat sender's id, names and role flags, built from a ChatCore TwitchUser. The role
 * properties read single flags from the combined UserLevel value, and ToTwitchUser goes the other
 * way by serializing the fields to a JSON string and handing it to the TwitchUser constructor.
 */
using System;
using ChatCore.Models.Twitch;
using Newtonsoft.Json;
using Versus.Extensions;
using Versus.Misc;
using Versus.Twitch.Enums;

namespace Versus
{
    public class ChatUser
    {
        public int Id { get; internal set; }
        public string UserName { get; internal set; }
        [DynamicText(Name = "user")]
        [DynamicText(Name = "displayname")]
        public string DisplayName { get; internal set; }

        public UserLevel UserLevel { get; internal set; }

        public ChatUser(TwitchUser user)
        {
            // Convert.ToInt32 throws when the id text is not a decimal number within int range.
            Id = Convert.ToInt32(user.Id);
            UserName = user.UserName;
            DisplayName = user.DisplayName;
            UserLevel = user.GetUserLevel();
        }

        /// <summary>
        /// UserLevel is tested flag by flag, so one user can be broadcaster, moderator and
        /// subscriber at once.
        /// </summary>
        public bool IsBroadcaster => UserLevel.HasFlag(UserLevel.Broadcaster);
        public bool IsModerator => UserLevel.HasFlag(UserLevel.Moderator);
        public bool IsSubscriber => UserLevel.HasFlag(UserLevel.Subscriber);
        public bool IsVip => UserLevel.HasFlag(UserLevel.VIP);

        public TwitchUser ToTwitchUser()
        {
            // The anonymous object's property names become the JSON keys, and Id goes back to
            // text.
            var tagsString = JsonConvert.SerializeObject(
                new
                {
                    Id = Id.ToString(),
                    UserName,
                    DisplayName,
                    IsBroadcaster,
                    IsModerator,
                    IsSubscriber,
                    IsVip
                }
            );
            return new TwitchUser(tagsString);
        }
    }
}
