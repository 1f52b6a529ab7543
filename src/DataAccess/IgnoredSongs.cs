/*
 * Keeps a list of ignored songs in a JSON file in the plugin data folder, held in static state
 * shared by all callers. Load must run before Songs, IsIgnored, IgnoreSong or UnignoreSong are
 * used, because they all read the list that Load creates. IgnoreSong and UnignoreSong change the
 * in-memory list and then call Save, which rewrites the whole file. The MonoBehaviour instance
 * only gives the class a persistent game object, while the data itself lives in static members.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using J = Newtonsoft.Json.JsonPropertyAttribute;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;
using Newtonsoft.Json;
using Versus.Models;
using Newtonsoft.Json.Serialization;

namespace Versus.DataAccess
{
  /// <summary>
  /// Class that does IO to/from the ignored songs file
  /// </summary>
  public class IgnoredSongs : UnityEngine.MonoBehaviour
  {
    private static IgnoredSongs _instance = null;

    public static IgnoredSongs Instance
    {
      get
      {
        if (_instance == null)
        {
            // Created lazily on first access. DontDestroyOnLoad keeps the object alive across
            // scene loads, so later calls reuse the same instance.
            _instance = new UnityEngine.GameObject("VPIgnoredSongs").AddComponent<IgnoredSongs>();
            UnityEngine.Object.DontDestroyOnLoad(_instance.gameObject);

        }
        return _instance;
      }
      private set
      {
        _instance = value;
      }
    }

    private static readonly string Filename = Path.Combine(Plugin.DataPath, "ignored.json");

    private static JsonData _ignoredSongs;

    public static List<SongInfo> Songs { get { return _ignoredSongs.Songs; } }

    public static void Load()
    {
      // Reset first, so a missing, empty or unreadable file leaves an empty list and no earlier
      // contents survive.
      _ignoredSongs = new JsonData();

      if (File.Exists(Filename))
      {
        Plugin.Log.Info("Loading ignored songs.");

        var json = File.ReadAllText(Filename);

        // Marking each error handled makes Json.NET skip the bad part instead of throwing, so one
        // malformed entry does not discard the whole file. Entries that end up null are dropped
        // below.
        JsonSerializerSettings serializerSettings = new JsonSerializerSettings()
        {
          Error = (sender, args) => { args.ErrorContext.Handled = true; }
        };

        var ignored = JsonConvert.DeserializeObject<JsonData>(json, serializerSettings);

        if (ignored?.Songs == null)
        {
          return;
        }

        ignored.Songs = ignored.Songs.Where(s => s != null).ToList();

        _ignoredSongs = ignored;
        return;
      }
      Plugin.Log.Info("No ignored songs.");
    }

    /// <summary>
    /// Checks if a song is ignored
    /// </summary>
    /// <param name="song"></param>
    /// <returns>true if song exists in ignored songs. False otherwise.</returns>
    public static bool IsIgnored(SongInfo song)
    {
      // Matching depends on how SongInfo defines equality, because List.Contains uses Equals.
      return Songs.Contains(song);
    }
    /// <summary>
    /// Ignores a specific song
    /// </summary>
    /// <param name="song"></param>
    public static void IgnoreSong(SongInfo song)
    {
      if (song == null)
      {
        return;
      }

      // The Contains check keeps the list free of duplicates and avoids a file write when nothing
      // changes.
      if (!Songs.Contains(song))
      {
        Songs.Add(song);
        Save();
      }
    }
    /// <summary>
    /// Removes a songs from the ignored list.
    /// </summary>
    /// <param name="song"></param>
    public static void UnignoreSong(SongInfo song)
    {
      if (song == null)
      {
        return;
      }

      if (Songs.Contains(song))
      {
        Songs.Remove(song);
        Save();
      }
    }
    /// <summary>
    /// Writes ignored songs database to file.
    /// </summary>
    public static void Save()
    {
      Plugin.Log.Info("Saving ignored songs");
      // Property names are written in camelCase. Json.NET matches names case-insensitively on
      // load, so Load still reads them back.
      var json = JsonConvert.SerializeObject(_ignoredSongs, new JsonSerializerSettings() { ContractResolver = new CamelCasePropertyNamesContractResolver() });
      File.WriteAllText(Filename, json);
    }

    internal class JsonData
    {
      public List<SongInfo> Songs { get; set; } = new List<SongInfo>();
    }
  }
}
