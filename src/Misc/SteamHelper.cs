using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Steamworks;
using UnityEngine;
using Versus.DataAccess;
using Versus.VersusRepo;
using static Versus.Plugin;

namespace Versus.Misc
{
    /// <summary>
    /// The Steam side of sign-in: the Steam user, and the Steam friends kept in step with the
    /// friends list the way OculusHelper and FriendsData.OculusLoadFriends do it for Oculus.
    /// </summary>
    internal static class SteamHelper
    {
        /// <summary>
        /// Returns null when the service gives no token; the player then never becomes ready.
        /// </summary>
        internal static async Task<SteamOculusResult> GetSteamUser(VersusApi versusApi, FriendsData friendsData)
        {
            ulong steamId = SteamUser.GetSteamID().m_SteamID;
            string username = SteamFriends.GetPersonaName();
            Log.Info($"Steam user: {username} ({steamId})");

            await versusApi.InitSteam(username, steamId);
            if (!versusApi.IsInit)
            {
                Log.Info("Unable to initialize VersusApi for steam user.");
                return null;
            }
            Log.Info("VersusApi initialized for steam user.");

            await versusApi.GetTwitchLinkStatus();
            await friendsData.SteamLoadFriends(steamId);

            return new SteamOculusResult { SteamId = steamId, Username = username, OculusId = 0 };
        }

        /// <summary>
        /// Adds, renames and removes Steam friends in friendsData.Friends, marking those who use
        /// the service. The "All" entry (42) and Twitch favourites are never touched.
        /// </summary>
        internal static async Task SteamGetFriendsData(ulong steamId, VersusApi versusApi, FriendsData friendsData)
        {
            var steamFriends = new Dictionary<ulong, string>();
            int count = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);
            for (int i = 0; i < count; i++)
            {
                var id = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate);
                steamFriends[id.m_SteamID] = SteamFriends.GetFriendPersonaName(id);
            }

            var check = await versusApi.CheckFriends(steamId, steamFriends.Keys.ToList()).ConfigureAwait(false);
            var usingVersus = new HashSet<ulong>(check?.FriendSteamIds ?? new List<ulong>());

            var removed = friendsData.Friends.Where(f => f.SteamId != 42 && !f.Twitch && !steamFriends.ContainsKey(f.SteamId)).ToList();
            foreach (var f in removed)
            {
                File.Delete(f.AvatarImg);
                friendsData.Friends.Remove(f);
            }

            var known = friendsData.Friends.Where(f => f.SteamId != 42 && !f.Twitch).ToDictionary(f => f.SteamId);
            foreach (var friend in steamFriends)
            {
                // A friend who is also a Twitch favourite keeps the favourite's entry.
                if (friendsData.Friends.Any(x => x.SteamId == friend.Key && x.Twitch)) continue;
                if (!known.TryGetValue(friend.Key, out var f))
                {
                    f = new FriendDetails { SteamId = friend.Key };
                    friendsData.Friends.Add(f);
                }
                f.Name = friend.Value;
                f.Exists = usingVersus.Contains(friend.Key);
                SaveAvatar(friend.Key);
            }
            Log.Info($"Steam friends: {steamFriends.Count}, using Versus: {usingVersus.Count}, removed: {removed.Count}.");
        }

        /// <summary>
        /// Steam hands avatars over as raw RGBA; the texture is encoded on the main thread.
        /// </summary>
        private static void SaveAvatar(ulong steamId)
        {
            int image = SteamFriends.GetLargeFriendAvatar(new CSteamID(steamId));
            if (image <= 0 || !SteamUtils.GetImageSize(image, out uint width, out uint height)) return;
            var rgba = new byte[width * height * 4];
            if (!SteamUtils.GetImageRGBA(image, rgba, rgba.Length)) return;
            Dispatcher.RunOnMainThread(() =>
            {
                try
                {
                    var texture = new Texture2D((int)width, (int)height, TextureFormat.RGBA32, false, false);
                    texture.LoadRawTextureData(rgba);
                    File.WriteAllBytes(Path.Combine(DataPath, $"{steamId}.jpg"), texture.EncodeToJPG(60));
                }
                catch (Exception ex)
                {
                    Log.Debug($"Unable to write avatar jpg for {steamId}");
                    Log.Debug(ex);
                }
            });
        }
    }
}
