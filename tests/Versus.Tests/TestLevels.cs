/*
 * Builds minimal custom levels as info.dat and Expert.dat bytes and places them in a test game
 * folder, either unpacked under CustomLevels or as a zip. The tuple from Level carries the hash
 * that scores, playlists and ignore files use. The same bytes must reach Install or Zip for that
 * hash to match the level on disk.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Versus.Tests
{
    /// <summary>Custom levels for a test game folder: installed, or zipped as BeatSaver serves them.</summary>
    public static class TestLevels
    {
        public static (string hash, byte[] info, byte[] map) Level(string name, int notes = 0)
        {
            var info = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
            {
                _songName = name, _songSubName = "", _songAuthorName = "Artist", _levelAuthorName = "Mapper",
                _difficultyBeatmapSets = new[] { new { _beatmapCharacteristicName = "Standard", _difficultyBeatmaps = new[] { new { _difficulty = "Expert", _beatmapFilename = "Expert.dat" } } } }
            }));
            // notes adds that many notes at times 0, 1, 2 and so on, with types alternating 0 and
            // 1.
            var map = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { _name = name, _notes = Enumerable.Range(0, notes).Select(i => new { _time = i, _type = i % 2 }) }));
            // The hash is SHA-1 over info.dat followed by Expert.dat, as upper-case hex, so any
            // change to either file gives a new hash.
            return (System.Convert.ToHexString(SHA1.HashData(info.Concat(map).ToArray())), info, map);
        }

        public static string Install(TestGame game, string folder, (string hash, byte[] info, byte[] map) level)
        {
            // The folder name is passed in whole, so each test chooses the key and title it
            // expects to see.
            var dir = Path.Combine(game.Folder, "Beat Saber_Data", "CustomLevels", folder);
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "info.dat"), level.info);
            File.WriteAllBytes(Path.Combine(dir, "Expert.dat"), level.map);
            return dir;
        }

        public static void Zip(string path, (string hash, byte[] info, byte[] map) level)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            // Entries sit at the zip root under the same names Install writes.
            using (var s = zip.CreateEntry("info.dat").Open()) s.Write(level.info);
            using (var s = zip.CreateEntry("Expert.dat").Open()) s.Write(level.map);
        }

    }
}
