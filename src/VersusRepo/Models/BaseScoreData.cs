/*
 * Defines the data shapes for requests to and replies from the Versus web API, which VersusApi
 * parses through ContentToJson. Most replies are wrapped in ApiResult<T> or ApiResultNoData, and
 * callers check the Success flag before they use Data.
 */
using System;
using System.Collections.Generic;
using Versus.Enums;
using Versus.Models;

using J = Newtonsoft.Json.JsonPropertyAttribute;

namespace Versus.VersusRepo.Models
{
  internal class ApiResult<T>
  {
    public bool Success { get; set; }
    public T Data { get; set; }
  }

  public class ApiResultNoData
  {
    public bool Success { get; set; }
  }


  /// <summary>
  /// Holds the song lists from a comparison, split into New and Existing. Count is their combined
  /// size and is recomputed on each read, so it follows later changes to either list.
  /// </summary>
  public class ComparesHashes
  {
    public int Count { get { return New.Count + Existing.Count; } }
    public List<BeatSaberPlaylistSongItem> New { get; set; } = new List<BeatSaberPlaylistSongItem>();
    public List<BeatSaberPlaylistSongItem> Existing { get; set; } = new List<BeatSaberPlaylistSongItem>();
  }


  public class ComparisonData
  {
    /// <summary>
    /// Nested first by game mode and then by difficulty, in the shape the compare endpoint returns.
    /// </summary>
    public Dictionary<GameMode, Dictionary<BeatmapDifficulty, ComparesHashes>> Comparison { get; set; }
  }

  public class FriendCheck
  {
    public ulong SteamId { get; set; }
    public List<ulong> FriendSteamIds { get; set; }
  }

  public class PlayedData
  {
    public PlayedEntry Me { get; set; }
    public List<PlayedEntry> Beaten { get; set; }
    public List<PlayedEntry> ToBeat { get; set; }

  }

  public class ApiToken
  {
    public ulong SteamId { get; set; }
    public string Token { get; set; }
    public string CurrentVersion { get; set; }
    public string ApiVersion { get; set; }
  }


  public class ApiScoreEntry : ScoreEntry
  {
    public GameMode GameMode { get; set; }
    public int MaxScore { get; set; }
    public int RawScore { get; set; }
    public int MaxRawScore { get; set; }
    public Modifiers Modifiers { get; set; }
    /// <summary>
    /// Holds 1 or 0, because UploadScore maps its bool flag onto this int.
    /// </summary>
    public int FullCombo { get; set; }
    public int CutCount { get; set; }
    public int NoteCount { get; set; }
  }

  public class SteamFriendData 
  {
    public ulong SteamId { get; set; }
    public string Username { get; set; }
    public string Avatar { get; set; }
  }

  public class SteamFriendsData
  {
    public int Count { get; set; }

    public List<SteamFriendData> Friends { get; set; }
  }
}
