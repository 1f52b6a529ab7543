// Stand-in for Twitch chat: a line the player types as `chat <user>[/<badges>] <text>` arrives in the
// streamer's channel from that user.
using System;
using System.Linq;
using Newtonsoft.Json;

namespace Stubs
{
    public partial class GameHost
    {
        partial void ChatAction(string verb, string arg, ref bool handled)
        {
            if (verb != "chat") return;
            handled = true;
            var space = arg.IndexOf(' ');
            var who = arg.Substring(0, space).Split('/');
            Chat(who[0], who.Length > 1 ? who[1] : "", arg.Substring(space + 1));
        }

        /// <summary>A chat line from a user with the given badges (broadcaster, moderator, vip, subscriber; comma separated).</summary>
        public void Chat(string user, string badges, string text)
        {
            var twitch = ChatCore.ChatCoreInstance.Instance?.Twitch;
            if (twitch?.LoggedInUser == null) { Output("chat is not connected"); return; }
            var b = badges.ToLowerInvariant().Split(',', StringSplitOptions.RemoveEmptyEntries);
            bool Has(params string[] names) => b.Any(names.Contains);
            // A user linked in the score service keeps that Twitch id; others get one from their name.
            var id = Server.Data.Players.FirstOrDefault(p => p.Twitch != null && p.Twitch.UserName.Equals(user, StringComparison.OrdinalIgnoreCase))?.Twitch.Id
                ?? (user.Equals(Settings.Twitch.UserName, StringComparison.OrdinalIgnoreCase) ? int.Parse(Settings.Twitch.Id) : 100000 + Math.Abs(user.ToLowerInvariant().GetHashCode() % 100000));
            var sender = new ChatCore.Models.Twitch.TwitchUser(JsonConvert.SerializeObject(new
            {
                Id = id.ToString(), UserName = user.ToLowerInvariant(), DisplayName = user,
                IsBroadcaster = Has("broadcaster"), IsModerator = Has("moderator", "mod"), IsVip = Has("vip"), IsSubscriber = Has("subscriber", "sub")
            }));
            twitch.Receive(sender, text);
        }
    }
}
