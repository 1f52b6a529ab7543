/*
 * Keeps a list of challenges for one mode, Current or History, and mirrors each change to two
 * files under Plugin.DataPath. One is a camel-case JSON file named after the mode, and the other
 * is challengelist.txt, with one formatted line per challenge. Mutating methods take _lock, change
 * the list and call Save while still holding the lock, so each change is written at once. Usable
 * instances come from the static Load or the ListMode constructor. The parameterless constructor
 * is the one Json.NET uses when reading, and it leaves both file names null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Versus.Enums;
using Versus.Misc;
using Versus.Models;
using Versus.Twitch.Models;
using static Newtonsoft.Json.NullValueHandling;

namespace Versus.Twitch
{
    public class ChallengeList
    {
        public enum ListMode { Current, History }

        /// <summary>
        /// JsonIgnore keeps the mode, file names, count and lock out of the JSON, so Challenges is
        /// the only member written.
        /// </summary>
        [JsonIgnore]
        public ListMode Mode { get; private set; }

        [JsonIgnore]
        private string Filename { get; set; }
        [JsonIgnore]
        private string ChallengeListFilename { get; set; }

        [JsonIgnore]
        public int Count => Challenges.Count;

        public List<ChallengeModel> Challenges { get; set; } = new List<ChallengeModel>();

        [JsonIgnore]
        object _lock = new object();

        public ChallengeList() { }
        public ChallengeList(ListMode listMode)
        {
            this.Mode = listMode;
            // For example, History gives challenges.history.json. Both modes share the same
            // challengelist.txt path, so the list saved last overwrites it.
            this.Filename = Path.Combine(Plugin.DataPath, $"challenges.{listMode.ToString().ToLower()}.json");
            this.ChallengeListFilename = Path.Combine(Plugin.DataPath, "challengelist.txt");
        }

        public void Add(ChallengeModel challenge)
        {
            lock (_lock)
            {
                Challenges.Add(challenge);
                Save();
            }
        }

        public void Remove(ChallengeModel challenge)
        {
            lock(_lock)
            {
                // List.Remove drops only the first equal item and does nothing when no item
                // matches; the files are saved either way.
                Challenges.Remove(challenge);
                Save();
            }
        }

        public void Remove(List<ChallengeModel> challenges)
        {
            lock (_lock)
            {
                foreach (var c in challenges)
                    Challenges.Remove(c);
                Save();
            }
        }

        public void Clear()
        {
            lock(_lock)
            {
                Challenges.Clear();
                Save();
            }
        }

        public bool Contains(ChallengeModel challenge)
        {
            lock(_lock)
            {
                return Challenges.Contains(challenge);
            }
        }

        public ChallengeModel ElementAt(int idx)
        {
            lock (_lock)
            {
                // Throws ArgumentOutOfRangeException for any index outside 0 to Count-1.
                return Challenges.ElementAt(idx);
            }
        }

        public int GetChallengeCountFor(int twitchId)
        {
            lock (_lock)
            {
                // Counts the challenges whose Id equals the given Twitch id, and gives 0 when none
                // match.
                return Challenges.Count(c => c.Id == twitchId);
            }
        }

        public List<ChallengeModel> GetMatchingChallenges(string songHash, BeatmapDifficulty difficulty, Characteristic characteristic, GameMode gameMode)
        {
            lock (_lock)
            {
                // The hash is compared without regard to case, so "ABC" matches "abc", while
                // difficulty, characteristic and mode must be equal. The result is a new list
                // built under the lock.
                return Challenges.Where(c => string.Equals(c.Hash, songHash, System.StringComparison.OrdinalIgnoreCase) &&
                    c.Difficulty == difficulty &&
                    c.Characteristic == characteristic &&
                    c.GameMode == gameMode)
                    .ToList();
            }
        }

        /// <summary>
        /// Builds a list with its file names set, then fills it from disk; if the file is missing,
        /// the list stays empty.
        /// </summary>
        public static ChallengeList Load(ListMode listMode)
        {
            var list = new ChallengeList(listMode);
            list.Load();
            return list;
        }

        public void Save()
        {
            lock (_lock)
            {
                Plugin.Log.Info("Saving challenges songs");
                var listString = JsonConvert.SerializeObject(this, new JsonSerializerSettings()
                {
                    ContractResolver = new CamelCasePropertyNamesContractResolver(),
                });

                // Overwrites the whole JSON file on each call. Each challenge is then turned into
                // a text line using the "queueline" template from Plugin.strings.
                File.WriteAllText(Filename, listString);

                Plugin.Log.Info("Writing challenge list file");
                var queueLines = Challenges.Select(c => DynamicText.Parse(Plugin.strings["queueline"], c));
                File.WriteAllLines(ChallengeListFilename, queueLines);
            }
        }

        /// <summary>
        /// Writes only the text file, in the same way Save does, and leaves the JSON file
        /// untouched.
        /// </summary>
        public void WriteChallengeListFile()
        {
            lock (_lock)
            {
                Plugin.Log.Info("Writing challenge list file");
                var queueLines = Challenges.Select(c => DynamicText.Parse(Plugin.strings["queueline"], c));
                File.WriteAllLines(ChallengeListFilename, queueLines);
            }
        }

        public void Load()
        {
            if (File.Exists(Filename))
            {
                Plugin.Log.Info($"Loading challenges for {Mode.ToString()}.");
                var listString = File.ReadAllText(Filename);

                var jsonSettings = new JsonSerializerSettings();
                // Marking every error as handled makes Json.NET skip bad entries instead of
                // throwing.
                jsonSettings.Error = delegate (object sender, Newtonsoft.Json.Serialization.ErrorEventArgs args)
                {
                    args.ErrorContext.Handled = true;
                };

                // An empty or unreadable file gives no list, and the empty one is kept.
                var list = JsonConvert.DeserializeObject<ChallengeList>(listString, jsonSettings);
                Challenges = list?.Challenges ?? Challenges;

                //Remove null hash entries - probably from the old format, this is just a double check that we don't have some weird things hanging around.
                var toRemove = Challenges.Where(c => string.IsNullOrEmpty(c.Hash)).ToList();
                foreach (var c in toRemove)
                    Challenges.Remove(c);
                if (toRemove.Count > 0)
                {
                    Plugin.Log.Info($"Removed {toRemove.Count} challenges in old format.");
                    // Saving rewrites both files without the removed entries, so they are not
                    // loaded again.
                    Save();
                }

                Plugin.Log.Info($"Found {Count} challenges for {Mode.ToString()}.");
            }
            else
                Plugin.Log.Info($"No challenges found for {Mode.ToString()}.");
        }

        /// <summary>
        /// Returns a copy, so callers can change it without changing the stored list.
        /// </summary>
        internal List<ChallengeModel> All()
        {
            return Challenges.ToList();
        }
    }
}
