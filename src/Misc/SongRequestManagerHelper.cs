/*
 * Bridges Versus challenges into SongRequestManager's request system. Enqueue adds a challenge's
 * song as an unverified request with a comment starting "!challenge". Dequeue finds a queued entry
 * by song id plus that prefix and skips it. Blacklisted checks a song id against the list named by
 * _banlist, and CanRequest applies per-user request limits. All state lives in
 * SongRequestManager's static queue, tracker and config.
 */
using ChatCore;
using ChatCore.Models;
using ChatCore.Models.Twitch;
using System;
using System.Linq;
using Versus.Extensions;
using Versus.Twitch.Models;

namespace Versus.Misc
{
    public static class SongRequestManagerHelper
    {
        public static void Enqueue(ChatUser chatUser, string songKey, ChallengeModel challenge)
        {
            // A song already in the queue, matched by id ignoring case, is not requested twice.
            if (SongRequestManager.RequestQueue.Songs.Any(s => string.Equals(s.song["id"], songKey, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // Creates a tracker entry for a first-time user, keyed by the user id as a string;
            // CanRequest reads the same key.
            if (!SongRequestManager.RequestBot.RequestTracker.ContainsKey(chatUser.Id.ToString()))
            {
                SongRequestManager.RequestBot.RequestTracker.Add(chatUser.Id.ToString(), new SongRequestManager.RequestUserTracker());
            }

            // User Ann on a non-Standard mode M gives "!challenge from Ann, M, launch from
            // Versus"; Standard leaves out the mode part.
            string reqComment = $"!challenge from {chatUser.UserName}{(challenge.GameMode != Versus.Enums.GameMode.Standard ? ", " + challenge.GameMode.ToString() : "")}, launch from Versus";

            var twitchUser = chatUser.ToTwitchUser();
            var state = new SongRequestManager.RequestBot.ParseState(ref twitchUser, ref songKey, (SongRequestManager.RequestBot.CmdFlags)((1 << 28) + 512), ref reqComment);
            var info = new SongRequestManager.RequestInfo(twitchUser, songKey, challenge.RequestedAt, true, state, state.flags, reqComment);

            SongRequestManager.RequestBot.UnverifiedRequestQueue.Enqueue(info);
        }

        public static void Dequeue(ChallengeModel challenge)
        {
            // Only entries whose requestInfo starts with "!challenge" match, so a request without
            // that prefix stays queued even for the same song.
            var request = SongRequestManager.RequestQueue.Songs.FirstOrDefault(s => string.Equals(s.song["id"], challenge.SongKey, StringComparison.OrdinalIgnoreCase) && s.requestInfo.StartsWith("!challenge"));

            if (request is not null)
            {
                request.status = SongRequestManager.RequestBot.RequestStatus.Skipped;
                SongRequestManager.RequestBot.DequeueRequest(request, true);
            }
        }

        private static string _banlist = "banlist.unique";
        public static bool Blacklisted(string songId) => SongRequestManager.RequestBot.listcollection.contains(ref _banlist, songId, (SongRequestManager.RequestBot.ListFlags)256);

        /// <summary>
        /// Returns an empty string when the user may request, otherwise the formatted limit
        /// message. Sub and mod limits only raise the base, and the VIP bonus is added on top: base
        /// 2, sub 5 and bonus 1 give 6 for a subscribing VIP. Broadcasters, and users with no
        /// tracker entry, always get an empty string.
        /// </summary>
        public static string CanRequest(ChatUser user)
        {
            int limit = SongRequestManager.RequestBotConfig.Instance.UserRequestLimit;
            if (user.IsSubscriber)
            {
                limit = Math.Max(limit, SongRequestManager.RequestBotConfig.Instance.SubRequestLimit);
            }
            if (user.IsModerator)
            {
                limit = Math.Max(limit, SongRequestManager.RequestBotConfig.Instance.ModRequestLimit);
            }
            if (user.IsVip)
            {
                limit += SongRequestManager.RequestBotConfig.Instance.VipBonusRequests;
            }
            if (user.IsBroadcaster)
            {
                return "";
            }
            if (SongRequestManager.RequestBot.RequestTracker.TryGetValue(user.Id.ToString(), out var tracker))
            {
                if (tracker.numRequests < limit)
                {
                    return "";
                }
                var arg = new { requests = tracker.numRequests, requestLimit = limit };
                if (SongRequestManager.RequestBotConfig.Instance.LimitUserRequestsToSession)
                {
                    return DynamicText.Parse(Plugin.strings["srmlimituserrequeststosession"], user, arg);
                }
                return DynamicText.Parse(Plugin.strings["srmlimituserrequests"], user, arg);
            }
            return "";
        }
    }
}
