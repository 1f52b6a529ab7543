/*
 * Keeps the player's friend list, Twitch favourites included, in memory and as a JSON cache on
 * disk, with one avatar JPEG per friend in the plugin data folder. A load first reads the cache,
 * makes sure the "All" entry with id 42 exists, deletes old PNG files and drops ignored songs
 * whose hash is not 40 characters long. It then merges in favourites from the API. After that, the
 * Steam path hands the list to a helper, while the Oculus path merges the server's friend list
 * itself. Entries missing from the API are removed along with their avatar, matching entries get
 * their name refreshed and avatar rewritten, and unknown ids are appended. Both load paths finish
 * by writing the list back and setting FriendsLoaded.
 */
using IPA.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Versus.Misc;
using Versus.Models;
using Versus.VersusRepo;
using Versus.VersusRepo.Models;
using Zenject;

namespace Versus.DataAccess
{
    /// <summary>
    /// Zenject fills the two injected fields. Initialize does nothing, so Friends stays empty until
    /// LoadLocalCache or one of the load methods runs.
    /// </summary>
    public class FriendsData : IInitializable
    {
        [Inject]
        private VersusApi _versusApi;
        [Inject]
        private VersusWebClient _versusWebClient;

        /// <summary>
        /// SaveFriends uses these settings: property names are written in camelCase and null
        /// members are left out of the JSON.
        /// </summary>
        public static JsonSerializerSettings serializerSettings = new JsonSerializerSettings()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// LoadLocalCache replaces this list outright, so a caller holding an earlier reference
        /// keeps the old list.
        /// </summary>
        public List<FriendDetails> Friends = new List<FriendDetails>();

        public void Initialize()
        {
        }

        public bool FriendsLoaded { get; private set; } = false;
        /// <summary>
        /// SaveFriends clears this flag; nothing in this class sets it to true.
        /// </summary>
        public bool Dirty = false;

        public FriendDetails GetFriendBySteamId(ulong steamId)
        {
            // First throws InvalidOperationException when no entry has this id; use IsFriend to
            // check beforehand.
            return Friends.First(f => f.SteamId == steamId);
        }

        public FriendDetails GetFriendByName(string name)
        {
            return Friends.First(f => f.Name == name);
        }

        /// <summary>
        /// The dictionary is rebuilt from the list on every access, so each lookup below is a full
        /// pass. ToDictionary throws ArgumentException if two entries share a SteamId, which is why
        /// the merge code avoids creating a second entry for an id.
        /// </summary>
        private Dictionary<ulong, FriendDetails> _friendDictionary => Friends.ToDictionary(f => f.SteamId, f => f);

        public FriendDetails GetFriend(ulong steamId)
        {
            // Throws KeyNotFoundException for an id that is not in the list.
            return _friendDictionary[steamId];
        }

        public bool IsFriend(ulong steamId)
        {
            return _friendDictionary.ContainsKey(steamId);
        }

        /// <summary>
        /// After LoadLocalCache has run, the result includes 42, the id of the "All" entry.
        /// </summary>
        public List<ulong> SteamIds => _friendDictionary.Keys.ToList();

        public void LoadLocalCache()
        {
            string friendsPath = Path.Combine(Plugin.DataPath, "friends.json");
            // When there is no cache file, Friends keeps whatever it already held; the "All" entry
            // and the cleanup below still run.
            if (File.Exists(friendsPath))
            {
                Plugin.Log.Info($"Loading existing friends data.");
                string json = File.ReadAllText(friendsPath);

                // Marks every deserialization error as handled, so one malformed member does not
                // abort loading the whole cache. An empty or unreadable file gives an empty list.
                var settings = new JsonSerializerSettings()
                {
                    Error = (sender, args) => { args.ErrorContext.Handled = true; }
                };

                Friends = JsonConvert.DeserializeObject<List<FriendDetails>>(json, settings) ?? new List<FriendDetails>();

                // Entries saved without an Ignored map get an empty one, so the cleanup loop below
                // can enumerate it.
                foreach (FriendDetails friend in Friends.Where(f => f.Ignored == null))
                {
                    friend.Ignored = new Dictionary<BeatmapDifficulty, List<SongInfo>>();
                }
            }
            #region Ensure ALL friend exists.

            // The code names the entry with id 42 "All". Inserting it at index 0 puts it first in
            // the list, and the Oculus merge excludes it by this id.
            if (!Friends.Any(f => f.SteamId == 42))
            {
                Friends.Insert(0, new FriendDetails { Name = "All", SteamId = 42, Exists = true });
            }

            #endregion

            // Avatars are written as .jpg files, so every .png in the data folder is deleted on
            // each load.
            string[] images = Directory.GetFiles(Plugin.DataPath, "*.png");
            if (images.Length > 0)
            {
                Plugin.Log.Debug($"Cleaning up {images.Length} old images.");
                foreach (string image in images)
                {
                    File.Delete(image);
                }
            }


            int count = 0;
            foreach (var friend in Friends)
            {
                foreach (var kv in friend.Ignored)
                {
                    // ToList takes a snapshot of the matches so that removing from the same list
                    // inside the loop does not break enumeration. A 32-character hash is removed;
                    // a 40-character one stays.
                    foreach (var song in friend.Ignored[kv.Key].Where(i => i.Hash.Length != 40).ToList())
                    {
                        friend.Ignored[kv.Key].Remove(song);
                       count++;
                    }
                }
            }

            // friends.json is rewritten only when at least one song was dropped.
            if (count > 0)
            {
                Plugin.Log.Debug($"Removed {count} ignored songs in old format from friend list");
                SaveFriends();
            }
        }

        /// <summary>
        /// Syncs the entries flagged Twitch with the API favourites in three timed passes: remove,
        /// update and add. Each pass adds its stopwatch time to totalMs for the final debug line.
        /// </summary>
        public async Task FetchTwitchFavourites()
        {
            Stopwatch sw;
            SteamFriendsData favouritesList = await _versusApi.GetTwitchFavourites();
            List<FriendDetails> currentTwitch = Friends.Where(f => f.Twitch).ToList();
            List<ulong> currentFavourites = currentTwitch.Select(f => f.SteamId).ToList();
            List<SteamFriendData> fetchedFavourites = favouritesList.Friends;
            List<ulong> fetchedFavouritesIds = fetchedFavourites.Select(f => f.SteamId).ToList();
            var favouritesFromApi = favouritesList.Friends.ToDictionary(f => f.SteamId, f => f);
            double totalMs = 0;
            sw = Stopwatch.StartNew();
            var removedFavourites = currentFavourites.Except(fetchedFavouritesIds).ToList();
            if (removedFavourites.Count > 0)
            {
                // ToList copies the matching entries so that Friends can be changed inside the
                // loop.
                foreach (var f in Friends.Where(f => removedFavourites.Contains(f.SteamId)).ToList())
                {
                    File.Delete(f.AvatarImg);
                    Friends.Remove(f);
                }
            }
            totalMs += sw.Elapsed.TotalMilliseconds;
            Plugin.Log.Info($"Removed {removedFavourites.Count()} twitch favourites. ({sw.Elapsed.TotalMilliseconds}ms)");
            sw.Restart();

            foreach (var f in Friends.Where(f => f.Twitch))
            {
                if (favouritesFromApi.ContainsKey(f.SteamId))
                {
                    var favourite = favouritesFromApi[f.SteamId];
                    f.Exists = true;
                    if (!string.Equals(f.Name, favourite.Username))
                    {
                        f.Name = favourite.Username;
                    }

                    // ConfigureAwait(false) lets the code continue off Unity's main thread. That
                    // is why the texture work is posted through Dispatcher.RunOnMainThread, since
                    // Texture2D has to be used on the main thread.
                    byte[] imageData = await _versusWebClient.DownloadImage(favourite.Avatar, CancellationToken.None).ConfigureAwait(false);
                    if (imageData != null)
                    {
                        Dispatcher.RunOnMainThread(() =>
                        {
                            // Convert to JPEG
                            if (string.Equals(Path.GetExtension(favourite.Avatar).Trim('.'), "png", StringComparison.OrdinalIgnoreCase))
                            {
                                // LoadImage replaces the initial 2x2 size with the size of the
                                // decoded image. EncodeToJPG then re-encodes it at quality 60.
                                Texture2D tex = new Texture2D(2, 2);
                                tex.LoadImage(imageData);
                                imageData = tex.EncodeToJPG(60);
                            }
                            SaveAvatarJpg(f.SteamId, imageData);
                        });
                    }
                }
            }
            totalMs += sw.Elapsed.TotalMilliseconds;
            Plugin.Log.Info($"Updated names, and wrote avatars ({sw.Elapsed.TotalMilliseconds}ms)");
            sw.Restart();

            // These are API ids that are not flagged Twitch locally. An id already present as a
            // plain friend is only flagged, so Friends keeps one entry per id.
            var newFavourites = fetchedFavouritesIds.Except(currentFavourites).ToList();
            foreach (var steamId in newFavourites)
            {
                // A friend who becomes a favourite keeps their one entry.
                var friendEntry = Friends.FirstOrDefault(x => x.SteamId == steamId);
                if (friendEntry != null)
                {
                    friendEntry.Twitch = true;
                    continue;
                }
                var favourite = favouritesFromApi[steamId];
                var f = new FriendDetails
                {
                    Name = favourite.Username,
                    SteamId = steamId,
                    Exists = true,
                    Twitch = true,
                };
                // Here the downloaded bytes are written as they are, with no PNG-to-JPEG step.
                byte[] imageData = await _versusWebClient.DownloadImage(favourite.Avatar, CancellationToken.None).ConfigureAwait(false);
                if (imageData != null)
                {
                    SaveAvatarJpg(favourite.SteamId, imageData);
                }

                Friends.Add(f);
            }
            totalMs += sw.Elapsed.TotalMilliseconds;
            Plugin.Log.Info($"Added {newFavourites.Count} new twitch favourites. ({sw.Elapsed.TotalMilliseconds}ms)");
            sw.Stop();
            Plugin.Log.Debug($"Time to fetch, and parse twitch favourites: {totalMs}ms");
        }

        /// <summary>
        /// Order matters: LoadLocalCache replaces Friends, so it must run before the favourites
        /// merge. SteamHelper then receives this instance to merge the Steam friends before the
        /// list is saved and FriendsLoaded is set.
        /// </summary>
        public async Task SteamLoadFriends(ulong steamId)
        {
            Plugin.Log.Info("Loading friends data for steam.");

            LoadLocalCache();
            await FetchTwitchFavourites().ConfigureAwait(false);
            await Versus.Misc.SteamHelper.SteamGetFriendsData(steamId, _versusApi, this);


            SaveFriends();

            FriendsLoaded = true;
            Plugin.Log.Debug($"Done loading friends data. {FriendsLoaded}");
        }

        /// <summary>
        /// Same sequence as the Steam path, except that the server's friend list is merged here
        /// directly rather than through a helper.
        /// </summary>
        public async Task OculusLoadFriends()
        {
            // Fetch from our server
            Plugin.Log.Info("Loading friends data for oculus.");

            LoadLocalCache();
            await FetchTwitchFavourites().ConfigureAwait(false);
            SteamFriendsData data = await _versusApi.GetFriends().ConfigureAwait(false);

            // These are local plain friends only. Excluding id 42 and Twitch entries means this
            // merge never removes or renames them.
            List<ulong> currentFriends = Friends.Where(f => f.SteamId != 42 && !f.Twitch).Select(f => f.SteamId).ToList();
            List<ulong> friendsFromApiIds = data.Friends.Select(f => f.SteamId).ToList();
            var friendsFromApi = data.Friends.ToDictionary(f => f.SteamId, f => f);
            double totalMs = 0;
            Stopwatch sw = Stopwatch.StartNew();
            // For example, with local ids {1,2} and API ids {2,3}, id 1 is removed, id 2 gets its
            // name and avatar updated, and id 3 is added.
            var removedFriends = currentFriends.Except(friendsFromApiIds).ToList();
            if (removedFriends.Count > 0)
            {
                foreach (var f in Friends.Where(f => removedFriends.Contains(f.SteamId)).ToList())
                {
                    File.Delete(f.AvatarImg);
                    Friends.Remove(f);
                }
            }
            totalMs += sw.Elapsed.TotalMilliseconds;
            Plugin.Log.Info($"Removed {removedFriends.Count()} friends. ({sw.Elapsed.TotalMilliseconds}ms)");
            sw.Restart();

            // Only entries that are still in the API list are updated. Any other entry in this set
            // was already removed above.
            foreach (var f in Friends.Where(f => f.SteamId != 42 && !f.Twitch))
            {
                if (friendsFromApi.ContainsKey(f.SteamId))
                {
                    var friend = friendsFromApi[f.SteamId];
                    f.Exists = true;
                    if (!string.Equals(f.Name, friend.Username))
                    {
                        f.Name = friend.Username;
                    }

                    byte[] imageData = await _versusWebClient.DownloadImage(friend.Avatar, CancellationToken.None);
                    if (imageData != null)
                    {
                        SaveAvatarJpg(f.SteamId, imageData);
                    }
                }
            }
            totalMs += sw.Elapsed.TotalMilliseconds;
            Plugin.Log.Info($"Updated names, and wrote avatars ({sw.Elapsed.TotalMilliseconds}ms)");
            sw.Restart();

            // A friend who is also a Twitch favourite already has an entry.
            var newFriends = friendsFromApiIds.Except(currentFriends).Except(Friends.Select(f => f.SteamId)).ToList();
            foreach (var steamId in newFriends)
            {
                var friend = friendsFromApi[steamId];
                var f = new FriendDetails
                {
                    Name = friend.Username,
                    SteamId = steamId,
                    Exists = true
                };
                byte[] imageData = await _versusWebClient.DownloadImage(friend.Avatar, CancellationToken.None);
                if (imageData != null)
                {
                    SaveAvatarJpg(friend.SteamId, imageData);
                }

                Friends.Add(f);
            }
            totalMs += sw.Elapsed.TotalMilliseconds;
            Plugin.Log.Info($"Added {newFriends.Count} new friends. ({sw.Elapsed.TotalMilliseconds}ms)");
            sw.Stop();
            Plugin.Log.Info($"Time to parse and load friends: {totalMs}ms");

            SaveFriends();

            FriendsLoaded = true;
            Plugin.Log.Debug($"Done loading friends data. {FriendsLoaded}");
        }

        /// <summary>
        /// Writes {steamId}.jpg in the data folder, overwriting any earlier file. Empty data is
        /// skipped. Write errors are logged at debug level and swallowed, so one failed avatar does
        /// not stop a load.
        /// </summary>
        private void SaveAvatarJpg(ulong steamId, byte[] data)
        {
            if (data.Length == 0)
            {
                return;
            }

            if (steamId < 0)
            {
                return;
            }

            // Write jpg to disk ourselves for better compatibility with BeatSaberMarkupLanguage
            string imagePath = Path.Combine(Plugin.DataPath, $"{steamId}.jpg");
            try
            {
                File.WriteAllBytes(imagePath, data);
            }
            catch (Exception ex)
            {
                Plugin.Log.Debug($"Unable to write avatar jpg for {steamId})");
                Plugin.Log.Debug(ex);
            }

        }

        /// <summary>
        /// Replaces friends.json with the whole list, then clears Dirty. Errors from serializing or
        /// writing are not caught and reach the caller.
        /// </summary>
        public void SaveFriends()
        {
            string friendsPath = Path.Combine(Plugin.DataPath, "friends.json");
            string json = JsonConvert.SerializeObject(Friends, serializerSettings);
            File.WriteAllText(friendsPath, json);
            Dirty = false;
        }

        /// <summary>
        /// When started as a Unity coroutine, the first yield defers the save by a frame, and the
        /// second yield ends it on the frame after that.
        /// </summary>
        public IEnumerator SaveFriendsCoroutine()
        {
            yield return null;
            SaveFriends();
            yield return null;
        }
    }
}
