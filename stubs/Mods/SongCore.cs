// Stand-in for the SongCore mod: loads the custom levels under <game>/Beat Saber_Data/CustomLevels,
// hashes them as the mod does, and keeps the capabilities other mods register.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace SongCore
{
    public class Loader
    {
        public static Loader Instance { get; } = new Loader();
        public static event Action<Loader, ConcurrentDictionary<string, CustomPreviewBeatmapLevel>> SongsLoadedEvent;
        public static ConcurrentDictionary<string, CustomPreviewBeatmapLevel> CustomLevels { get; } = new ConcurrentDictionary<string, CustomPreviewBeatmapLevel>();
        public static bool AreSongsLoaded { get; private set; }
        public static bool AreSongsLoading { get; private set; }

        public static CustomPreviewBeatmapLevel GetLevelByHash(string hash) =>
            CustomLevels.Values.FirstOrDefault(l => string.Equals(Collections.hashForLevelID(l.levelID), hash, StringComparison.OrdinalIgnoreCase));

        public void RefreshSongs(bool fullRefresh = true)
        {
            AreSongsLoading = true;
            AreSongsLoaded = false;
            CustomLevels.Clear();
            var dir = CustomLevelPathHelper.customLevelsDirectoryPath;
            if (Directory.Exists(dir))
                foreach (var folder in Directory.GetDirectories(dir))
                {
                    var level = Load(folder);
                    if (level != null) CustomLevels[folder] = level;
                }
            AreSongsLoading = false;
            AreSongsLoaded = true;
            SongsLoadedEvent?.Invoke(this, CustomLevels);
        }

        /// <summary>A level's hash: upper-case hex SHA-1 of its info.dat followed by its difficulty files.</summary>
        private static CustomPreviewBeatmapLevel Load(string folder)
        {
            var infoPath = Path.Combine(folder, "info.dat");
            if (!File.Exists(infoPath)) infoPath = Path.Combine(folder, "Info.dat");
            if (!File.Exists(infoPath)) return null;
            try
            {
                var bytes = File.ReadAllBytes(infoPath);
                var info = JObject.Parse(File.ReadAllText(infoPath));
                var all = new List<byte>(bytes);
                foreach (var set in info["_difficultyBeatmapSets"] ?? new JArray())
                    foreach (var d in set["_difficultyBeatmaps"] ?? new JArray())
                    {
                        var f = Path.Combine(folder, (string)d["_beatmapFilename"]);
                        if (File.Exists(f)) all.AddRange(File.ReadAllBytes(f));
                    }
                var hash = Convert.ToHexString(SHA1.HashData(all.ToArray()));
                return new CustomPreviewBeatmapLevel
                {
                    levelID = "custom_level_" + hash,
                    songName = (string)info["_songName"] ?? "",
                    songSubName = (string)info["_songSubName"] ?? "",
                    songAuthorName = (string)info["_songAuthorName"] ?? "",
                    levelAuthorName = (string)info["_levelAuthorName"] ?? "",
                    previewStartTime = (float?)info["_previewStartTime"] ?? 0,
                    previewDuration = (float?)info["_previewDuration"] ?? 10,
                    songDuration = (float?)info["_songDuration"] ?? 0,
                    customLevelPath = folder,
                };
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"[SongCore] unable to load {folder}: {e.Message}");
                return null;
            }
        }
    }

    public static class Collections
    {
        public static readonly List<string> Capabilities = new List<string>();
        public static string hashForLevelID(string levelId) =>
            levelId != null && levelId.StartsWith("custom_level_") ? levelId.Substring(13).Split('_')[0] : null;
        public static void RegisterCapability(string c) { if (!Capabilities.Contains(c)) Capabilities.Add(c); }
        public static void DeregisterizeCapability(string c) => Capabilities.Remove(c);
    }
}
