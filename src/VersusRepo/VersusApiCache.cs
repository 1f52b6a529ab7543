/*
 * Local cache of the user's best score per song and difficulty, plus a set of keys that are
 * excluded from tracking, stored as camelCase JSON in the plugin data folder. Load restores the
 * cache and prunes bad entries. CompareWithCachedScore decides whether a new score beats the
 * cached one, and AddOrUpdateScore records it. A key played in a non-standard game mode is added
 * to Ignored, and after that it is never compared as better or stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using J = Newtonsoft.Json.JsonPropertyAttribute;
using Newtonsoft.Json;
using Versus.Enums;
using Versus.VersusRepo.Models;
using Newtonsoft.Json.Serialization;

namespace Versus.VersusRepo
{
  public class VersusApiCache
  {
    public Dictionary<string, ScoreEntry> Scores { get; set; } = new Dictionary<string, ScoreEntry>();
    public HashSet<string> Ignored { get; set; } = new HashSet<string>();

    [JsonIgnore]
    private static readonly string Filename = Path.Combine(Plugin.DataPath, "versusscore.cache");

    private string GetKey(ScoreEntry scoreData)
    {
      // The key is the lowercased hash, a dash and the difficulty's numeric value. For example,
      // hash "ABC…" with difficulty value 3 gives "abc…-3", so hashes that differ only in case
      // share one entry.
      return $"{scoreData.SongHash.ToLower()}-{(int)scoreData.Difficulty}";
    }

    public static VersusApiCache Load()
    {
      if (File.Exists(Filename))
      {
        Plugin.Log.Info("Loading VersusAPI cache.");
        var json = File.ReadAllText(Filename);
        var cache = JsonConvert.DeserializeObject<VersusApiCache>(json);

        //Remove scores with invalid hashes
        var invalids = cache.Scores.Keys.Where(k => k.Split('-').First().Length != 40).ToList();

        // The keys are collected into a list first, because removing from a dictionary while
        // enumerating its keys throws. Any key whose part before the first dash is not 40
        // characters long is dropped.
        foreach (var invalid in invalids)
        {
          cache.Scores.Remove(invalid);
        }

        if (invalids.Count > 0)
        {
          Plugin.Log.Info($"Removed {invalids.Count} old scores from score cache.");
          // Saved only when something was removed, so a cache with no bad entries is not rewritten
          // on every start.
          cache.Save();
        }

        return cache;
      }
      Plugin.Log.Info("No VersusAPI cache found.");
      return new VersusApiCache();
    }

    public bool CompareWithCachedScore(ScoreEntry scoreData, GameMode gameMode = GameMode.Standard)
    {
      var key = GetKey(scoreData);

      // Ignored is checked before the game mode, so once a key is ignored this method returns
      // false without logging or saving again.
      if (Ignored.Contains(key))
      {
        return false;
      }

      if (gameMode != GameMode.Standard)
      {
        Plugin.Log.Debug($"Adding '{key}' to ignored in cache since it was played in a non-standard mode");
        Ignored.Add(key);
        Save();
        return false;
      }

      // True when no score is cached for the key or the new score is strictly higher. For example,
      // a cached 500000 against a new 500000 returns false.
      return !Scores.ContainsKey(key) || scoreData.Score > Scores[key].Score;
    }

    public bool CompareWithCachedScore(string songHash, BeatmapDifficulty difficulty, int score, GameMode gameMode = GameMode.Standard)
    {
      var scoreData = new ScoreEntry()
      {
        SongHash = songHash,
        Difficulty = difficulty,
        Score = score
      };

      return CompareWithCachedScore(scoreData, gameMode);
    }

    public void AddOrUpdateScores(List<ScoreEntry> userScores)
    {
      foreach (var userScore in userScores)
      {
        // Saving is deferred to a single write after the loop instead of one write per score.
        AddOrUpdateScore(userScore, GameMode.Standard, false);
      }
      Save();
    }

    public void AddOrUpdateScore(ScoreEntry userScore, GameMode gameMode = GameMode.Standard, bool shouldSave = true)
    {
      var key = GetKey(userScore);

      if (Ignored.Contains(key))
      {
        return;
      }

      if (gameMode != GameMode.Standard)
      {
        Plugin.Log.Debug($"Adding '{key}' to ignored in cache since it was played in a non-standard mode");
        Ignored.Add(key);
        if (shouldSave) Save();
        return;
      }

      if (Scores.ContainsKey(key))
      {
        // Replaces the cached entry whether or not the new score is higher; comparing is left to
        // CompareWithCachedScore.
        Scores[key] = userScore;
      }
      else
      {
        Scores.Add(key, userScore);
      }
      if (shouldSave) Save();
    }

    public void AddOrUpdateScore(string songHash, BeatmapDifficulty difficulty, int score, GameMode gameMode, bool shouldSave = true)
    {
      var scoreData = new ScoreEntry()
      {
        SongHash = songHash,
        Difficulty = difficulty,
        Score = score
      };

      AddOrUpdateScore(scoreData, gameMode, shouldSave);
    }

    public void Save()
    {
      Plugin.Log.Info("Saving VersusAPI cache.");
      var contractResolver = new CamelCasePropertyNamesContractResolver();
      // Serializes this instance's Scores and Ignored in camelCase, which Load reads back.
      var json = JsonConvert.SerializeObject(this, new JsonSerializerSettings { ContractResolver = contractResolver });
      File.WriteAllText(Filename, json);
    }

  }
}
