/*
 * Describes one song entry for a playlist: hash, numeric key and names, plus a derived hex Key
 * that Json.NET skips when serializing.
 */
using Newtonsoft.Json;
using UnityEngine;
using Versus.DataAccess;

namespace Versus.Models
{
  public class BeatSaberPlaylistSongItem
  {
    [JsonIgnore]
    public string Key
    {
      // Hex form of SongKey, e.g. 255 gives "ff".
      get => SongKey.ToString("x").ToLowerInvariant();
    }

    public string Hash
    {
      get;
      set;
    }

    public int SongKey
    {
      get;
      set;
    }

    public string SongName
    {
      get;
      set;
    }

    public string SongSubName
    {
      get;
      set;
    }

    public string SongAuthorName
    {
      get;
      set;
    }

    public string LevelAuthorName
    {
      get;
      set;
    }
  }
}
