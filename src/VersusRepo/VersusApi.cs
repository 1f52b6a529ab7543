/*
 * Client for the Versus web API. It first obtains a bearer token, then sends scores, friend lists,
 * Twitch links and challenge results, and fetches comparisons, played status, friends, favourites
 * and cover images. InitSteam or InitOculus must succeed first, because every authenticated call
 * reads AuthHeader, which throws while the static Token is empty. Requests go through the injected
 * VersusWebClient, and ContentToJson parses replies into the models, most of them wrapped in
 * ApiResult with a Success flag. HTTP failures end quietly, with at most a log line and a null or
 * default return, so callers must check for null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

using System.Threading;
using System.Threading.Tasks;
using Versus.Misc;
using Versus.VersusRepo.Models;
using Versus.Twitch.Models;
using Versus.Enums;
using Zenject;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Text.RegularExpressions;
using BeatSaberMarkupLanguage;

namespace Versus.VersusRepo
{
  public class VersusApi : IInitializable
  {
    public readonly Regex Sha1Regex = new Regex(@"[0-9a-f]{40}");
    public Action ApiInitialized;
    [Inject] private VersusWebClient _versusWebClient;
    [Inject] private VersionCheck _versionCheck;
    [Inject] private PlayerInformation _playerInformation;

    /// <summary>
    /// Static, so every VersusApi instance shares the token for the life of the process. IsInit
    /// reads it, and the Init methods skip the request once it is set.
    /// </summary>
    private static string Token;

    private AuthenticationHeaderValue _authHeader;
    /// <summary>
    /// Throws ArgumentNullException while no token is held, so an authenticated call made before
    /// login fails before anything is sent. After the first successful read, the header is built
    /// once and then reused.
    /// </summary>
    private AuthenticationHeaderValue AuthHeader
    {
      get
      {
        if (string.IsNullOrEmpty(Token))
        {
          throw new ArgumentNullException("Token");
        }
        if (_authHeader == null)
        {
          _authHeader = new AuthenticationHeaderValue("Bearer", Token);
        }
        return _authHeader;
      }
    }

    /// <summary>
    /// Only reports that a token is held; it does not check whether the server still accepts it.
    /// </summary>
    public bool IsInit { get { return !string.IsNullOrEmpty(Token); } }


    public void Initialize()
    {

    }

    private const string VERSUS_API = "https://scores.example/api";

    public async Task InitSteam(string username, ulong steamId)
    {
      // Skips the request when a token is already held, so a repeated call sends nothing.
      if (!IsInit)
      {
        var data = new
        {
          SteamId = steamId,
          Username = username,
          Version = Plugin.Version.ToString()
        };

        Plugin.Log.Info("Getting token from Versus API");


        const string TOKEN = VERSUS_API + "/authorize/steam";
        var resp = await _versusWebClient.PostAsync(TOKEN, data).ConfigureAwait(false);

        // Any non-success status goes to HandleTokenError. Token stays empty in that case, so a
        // later call tries again.
        if (resp.IsSuccessStatusCode)
        {
          var tokenObject = resp.ContentToJson<ApiToken>();
          Plugin.Log.Info("Received token from VersusAPI");
          Token = tokenObject.Token;
          // Passes the server-reported current version and API version to VersionCheck.
          _versionCheck.SetVersion(tokenObject.CurrentVersion, tokenObject.ApiVersion);
        }
        else
        {
          HandleTokenError(resp);
        }
      }
    }

    internal class TokenError
    {
      public int Error { get; set; }
      public string Message { get; set; }
      public string CurrentVersion { get; set; }
      public string MinimumVersion { get; set; }
    }

    /// <summary>
    /// Same flow as InitSteam, but returns the Steam id that the server sends with the token. It
    /// returns 0 both when a token was already held and when the request fails, so a 0 result
    /// cannot tell those cases apart.
    /// </summary>
    public async Task<ulong> InitOculus(string username, ulong oculusId)
    {
      if (!IsInit)
      {
        var data = new
        {
          OculusId = oculusId,
          Username = username,
          Version = Plugin.Version.ToString()
        };

        Plugin.Log.Info("Getting token from Versus API");

        const string TOKEN = VERSUS_API + "/authorize/oculus";
        var resp = await _versusWebClient.PostAsync(TOKEN, data).ConfigureAwait(false);

        if (resp.IsSuccessStatusCode)
        {
          var tokenObject = resp.ContentToJson<ApiToken>();
          Plugin.Log.Info("Received token from VersusAPI");
          Token = tokenObject.Token;
          _versionCheck.SetVersion(tokenObject.CurrentVersion, tokenObject.ApiVersion);
          return tokenObject.SteamId;
        }
        else
        {
          HandleTokenError(resp);
        }
      }
      return 0;
    }

    /// <summary>
    /// Only 400 replies are parsed as a TokenError body, and its Error code selects the log
    /// message. Code 300 also records the server's current version, and unknown codes produce no
    /// log. Every other status is logged as an error with its code and reason phrase.
    /// </summary>
    private void HandleTokenError(Versus.Misc.WebResponse resp)
    {
      if (resp.StatusCode == HttpStatusCode.BadRequest)
      {
        var error = resp.ContentToJson<TokenError>();

        switch (error.Error)
        {
          case 300: // Current version installed does not meet the minimum
            _versionCheck.SetVersion(error.CurrentVersion);
            Plugin.Log.Info($"Versus does not meet minimum version {error.MinimumVersion}, installed {Plugin.Version}");
            break;
          case 403: // Crypto key didn't match
            Plugin.Log.Info($"Unable to authenticate user.");
            break;
          case 500: // Server error - Probably database problem
            Plugin.Log.Info($"Versus API Error: {error.Message}");
            break;
          default:
            // No error information
            break;
        }
      }
      else
      {
        Plugin.Log.Error($"VersusAPI: {resp.StatusCode}, {resp.ReasonPhrase}");
      }
    }

    /// <summary>
    /// Gets the status of twitch link and applies it to local playerinformation.TwitchIsLinked
    /// </summary>
    /// <returns></returns>
    public async Task GetTwitchLinkStatus()
    {
      const string LINK = VERSUS_API + "/user/twitch";

      // Unlike most calls in this class, this await keeps the captured context, so TwitchIsLinked
      // is set back on the context that made the call.
      var resp = await _versusWebClient.GetAsync(LINK, CancellationToken.None, AuthHeader);

      if (resp.IsSuccessStatusCode)
      {
        var result = resp.ContentToJson<ApiResultNoData>();
        // Here the reply's Success flag is itself the link state, not a report on whether the
        // request worked.
        _playerInformation.TwitchIsLinked = result.Success;
        Plugin.Log.Info("User's twitch is" + (result.Success ? "" : " not") + " linked");
      }
      else
      {
        Plugin.Log.Info($"Error getting twitch link state for user ({(int)resp.StatusCode})");
      }
    }

    /// <summary>
    /// Autolink twitch
    /// </summary>
    /// <param name="myTwitchId">My twitch id (Not streamer twich id)</param>
    /// <param name="myTwitchUsername">My twitch username</param>
    /// <returns></returns>
    public async Task AutoLinkTwitch(int myTwitchId, string myTwitchUsername)
    {
      const string LINK = VERSUS_API + "/user/twitch";

      var data = new
      {
        SteamId = _playerInformation.SteamId,
        TwitchUsername = myTwitchUsername,
        TwitchId = myTwitchId
      };


      // A non-success HTTP status is not logged; only a parsed reply reports the outcome.
      var resp = await _versusWebClient.PostAsync(LINK, data, CancellationToken.None, AuthHeader);

      if (resp.IsSuccessStatusCode)
      {
        var result = resp.ContentToJson<ApiResultNoData>();

        if (result.Success)
        {
          Plugin.Log.Debug($"Twitch {myTwitchUsername} has been linked to {_playerInformation.SteamId}");
        }
        else
        {
          Plugin.Log.Debug($"There was a problem linking twitch with this user");
        }
      }
    }
    /// <summary>
    /// Sends your steam friends steamids to versusapi and makes a note of which friends have versus installed
    /// </summary>
    /// <param name="steamId"></param>
    /// <param name="friendSteamIds"></param>
    /// <returns></returns>
    public async Task<FriendCheck> CheckFriends(ulong steamId, List<ulong> friendSteamIds)
    {
      const string FRIENDS = VERSUS_API + "/user/friends";

      var data = new
      {
        SteamId = steamId,
        FriendSteamIds = friendSteamIds
      };

      // Posts to the same endpoint as UpdateFriends. The two methods differ in the name of the
      // list field they send and in their log text.
      var resp = await _versusWebClient.PostAsync(FRIENDS, data, CancellationToken.None, AuthHeader).ConfigureAwait(false);

      if (resp.IsSuccessStatusCode)
      {
        var returnVal = resp.ContentToJson<ApiResult<FriendCheck>>();

        if (returnVal.Success)
        {
          // The logged count is the number of ids sent, not the number of friends found.
          Plugin.Log.Debug($"Retrieved status of {friendSteamIds.Count} friend(s).");
          return returnVal.Data;
        }
      }
      // Null covers both a failed request and a reply whose Success is false.
      return null;
    }
    /// <summary>
    /// Updates the users internal friend association. Should be called the first time a user installs the mod so they can have scores to work with
    /// </summary>
    /// <param name="steamId"></param>
    /// <param name="friendIds"></param>
    /// <returns></returns>
    public async Task<FriendCheck> UpdateFriends(ulong steamId, List<ulong> friendIds)
    {
      const string FRIENDS = VERSUS_API + "/user/friends";

      var data = new
      {
        SteamId = steamId,
        friendIds = friendIds
      };

      var resp = await _versusWebClient.PostAsync(FRIENDS, data, CancellationToken.None, AuthHeader).ConfigureAwait(false);

      if (resp.IsSuccessStatusCode)
      {
        var returnVal = resp.ContentToJson<ApiResult<FriendCheck>>();

        if (returnVal.Success)
        {
          Plugin.Log.Debug("Friend associations updated.");
          return returnVal.Data;
        }

        Plugin.Log.Debug("An error occurred updating friend associations.");
      }
      return null;
    }

    /// <summary>
    /// Gets steam friends from api that have versus installed
    /// </summary>
    /// <returns></returns>
    public async Task<SteamFriendsData> GetFriends()
    {
      const string FRIENDS = VERSUS_API + "/user/friends";

      var resp = await _versusWebClient.GetAsync(FRIENDS, CancellationToken.None, AuthHeader);

      if (resp.IsSuccessStatusCode)
      {
        var returnVal = resp.ContentToJson<ApiResult<SteamFriendsData>>();

        if (returnVal.Success)
        {
          Plugin.Log.Debug($"Friends retrieved from api.");
          return returnVal.Data;
        }
        Plugin.Log.Debug("An error occurred while getting friends from api.");
      }
      return null;

    }

    /// <summary>
    /// Upload score to api
    /// </summary>
    /// <param name="hash"></param>
    /// <param name="difficulty"></param>
    /// <param name="characteristic"></param>
    /// <param name="gameMode"></param>
    /// <param name="score"></param>
    /// <param name="rawScore"></param>
    /// <param name="maxScore"></param>
    /// <param name="maxRawScore"></param>
    /// <param name="modifiers"></param>
    /// <param name="fullCombo"></param>
    /// <param name="cutCount"></param>
    /// <param name="noteCount"></param>
    /// <returns></returns>
    public async Task UploadScore(string hash, BeatmapDifficulty difficulty, Characteristic characteristic, GameMode gameMode,
      int score, int rawScore, int maxScore, int maxRawScore, Modifiers modifiers, bool fullCombo, int cutCount, int noteCount)
    {
      // Only the length is checked. Forty characters is the length of a SHA-1 hex digest, so
      // shorter ids are never sent.
      if(hash.Length != 40)
      {
        Plugin.Log.Debug("An OST song was passed, not sending to VersusAPI");
        return;
      }
      // Wraps the score in a UserScore with the player's Steam id and the plugin version.
      // fullCombo is sent as 1 or 0.
      var scoreData = new UserScore
      {
        SteamId = _playerInformation.SteamId,
        Version = Plugin.Version.ToString(),
        Score = new ApiScoreEntry
        {
          SongHash = hash,
          Difficulty = difficulty,
          Characteristic = characteristic,
          Score = score,
          MaxScore = maxScore,
          RawScore = rawScore,
          MaxRawScore = maxRawScore,
          Modifiers = modifiers,
          GameMode = gameMode,
          FullCombo = fullCombo ? 1 : 0,
          CutCount = cutCount,
          NoteCount = noteCount
        }
      };

      const string SCORE = VERSUS_API + "/user/score";

      Plugin.Log.Debug("Sending data to VersusAPI");

      var resp = await _versusWebClient.PostAsync(SCORE, scoreData, CancellationToken.None, AuthHeader).ConfigureAwait(false);

      // A non-success status is dropped without a log entry.
      if (resp.IsSuccessStatusCode)
      {
        var data = resp.ContentToJson<ApiResultNoData>();

        if (data.Success)
        {
          Plugin.Log.Debug("Score sent to VersusAPI successfully.");
        }
        else
        {
          Plugin.Log.Debug("An error occurred sending score to VersusAPI.");
        }
      }
    }

    /// <summary>
    /// Compares a steam user id to all installed friends
    /// </summary>
    /// <param name="steamId"></param>
    /// <param name="threshold"></param>
    /// <returns></returns>
    public async Task<Dictionary<GameMode, Dictionary<BeatmapDifficulty, ComparesHashes>>> 
      CompareToAllFriends(ulong steamId, List<string> globalIgnored, int threshold)
    {
      Plugin.Log.Info($"Getting scores for {steamId} from VersusAPI");

      const string USER = VERSUS_API + "/user/compare";


      // Sends friendSteamId 0 and no friendIgnored, which is how this request differs from
      // CompareFriends on the same endpoint. The steamId parameter appears only in log text and is
      // not sent.
      var data = new
      {
        friendSteamId = 0,
        threshold = threshold,
        globalIgnored = globalIgnored
      };

      var resp = await _versusWebClient.PostAsync(USER, data, CancellationToken.None, AuthHeader).ConfigureAwait(false);

      if (resp.IsSuccessStatusCode)
      {
        var returnVal = resp.ContentToJson<ApiResult<ComparisonData>>();

        if (returnVal.Success)
        {
          Plugin.Log.Debug($"Retrieved comparison results for {steamId} across all friends");

          return returnVal.Data.Comparison;
        }
      }
      return null;
    }

    /// <summary>
    /// Gets comparison info between steamId and friendSteamId
    /// </summary>
    /// <param name="steamId"></param>
    /// <param name="friendSteamId"></param>
    /// <param name="globalIgnored"></param>
    /// <param name="friendIgnored"></param>
    /// <param name="threshold"></param>
    /// <returns></returns>
    public async Task<Dictionary<GameMode, Dictionary<BeatmapDifficulty, ComparesHashes>>> 
      CompareFriends(ulong steamId, ulong friendSteamId, List<string> globalIgnored, Dictionary<BeatmapDifficulty, List<string>> friendIgnored, int threshold)
    {
      Plugin.Log.Info($"Getting scores for {steamId} from VersusAPI");

      const string USER = VERSUS_API + "/user/compare";


      // Passes both ignore lists and the threshold through unchanged, so the server decides how
      // they are applied.
      var data = new
      {
        friendSteamId = friendSteamId,
        threshold = threshold,
        globalIgnored = globalIgnored,
        friendIgnored = friendIgnored
      };


      var resp = await _versusWebClient.PostAsync(USER, data, CancellationToken.None, AuthHeader).ConfigureAwait(false);

      if (resp.IsSuccessStatusCode)
      {
        var returnVal = resp.ContentToJson<ApiResult<ComparisonData>>();

        if (returnVal.Success)
        {
          Plugin.Log.Debug($"Retrieved comparison results between {steamId} and {friendSteamId}");

          return returnVal.Data.Comparison;
        }
      }
      return null;
    }

    public async Task<PlayedData> GetPlayedStatus(ulong steamId, string hash, BeatmapDifficulty difficulty, Characteristic characteristic, GameMode gameMode,
      List<ulong> friendSteamIds, ulong twitchFavouriteSteamId = 0)
    {
      // A twitchFavouriteSteamId of 0 means no favourite. Any positive value is sent and is also
      // named in this log line.
      Plugin.Log.Debug($"Getting played status for {hash} on {difficulty}, {characteristic.GetDescription()}{(twitchFavouriteSteamId > 0 ? $", including twitch favourite {twitchFavouriteSteamId}" : "")} for {gameMode.ToString()} game mode.");

      const string USER = VERSUS_API + "/played";

      var data = new
      {
        hash = hash,
        difficulty = difficulty,
        characteristic = characteristic,
        gameMode = gameMode,
        twitchFavouriteSteamId = twitchFavouriteSteamId
      };

      var resp = await _versusWebClient.PostAsync(USER, data, CancellationToken.None, AuthHeader).ConfigureAwait(false);

      if (resp.IsSuccessStatusCode)
      {
        var returnVal = resp.ContentToJson<ApiResult<PlayedData>>();

        if (returnVal.Success)
        {
          Plugin.Log.Debug($"Retrieved played data for {hash}, {difficulty} for {gameMode.ToString()} game mode.");
          return returnVal.Data;
        }
      }
      return null;
    }

    public async Task<VersionInfo> GetVersion()
    {
      Plugin.Log.Debug("Getting latest version information from VersusAPI");

      const string VERSIONINFO = VERSUS_API + "/version";

      // Sends no auth header, so this call works before a token exists.
      var resp = await _versusWebClient.GetAsync(VERSIONINFO);

      if (resp.IsSuccessStatusCode)
      {
        return resp.ContentToJson<VersionInfo>();
      }
      return null;
    }

    public async Task<byte[]> GetSongCover(int songKey)
    {
      // The key is written as lowercase hex: for example, song key 255 becomes "ff" and 4096
      // becomes "1000".
      var coverUrl = "https://scores.example/cover/" + songKey.ToString("X").ToLowerInvariant();

      return await GetSongCover(coverUrl);
    }

    public async Task<byte[]> GetSongCover(string coverUrl)
    {
      Plugin.Log.Debug("Getting " + coverUrl);

      // Authenticated, so it throws before login even when given a full URL.
      return await _versusWebClient.DownloadImage(coverUrl, CancellationToken.None, AuthHeader);
    }

    public async Task<TwitchResponse> CompareTwitch(int twitchId, string twitchName, int songKey, BeatmapDifficulty? difficulty, GameMode gameMode)
    {
      Plugin.Log.Debug($"Getting comparison for {twitchName} on song {songKey}, difficulty {difficulty}");

      const string USER = VERSUS_API + "/twitch";

      var data = new
      {
        twitchId = twitchId,
        songKey = songKey,
        difficulty = difficulty,
        gameMode = gameMode,
      };

      var resp = await _versusWebClient.PostAsync(USER, data, CancellationToken.None, AuthHeader).ConfigureAwait(false);

      if (resp.IsSuccessStatusCode)
      {
        var returnVal = resp.ContentToJson<ApiResult<TwitchResponse>>();
        if (!returnVal.Success)
          return null;

        // Check availability on beatsaver
        if (returnVal.Data.SongInfo != null)
        {
          // The hash is upper-cased for SongCore's lookup. IsAvailable is set true when the song
          // is installed, or when it is not installed but the reply has a download URL. With
          // neither, IsAvailable keeps its deserialized value and the case is only logged.
          if (SongCore.Loader.GetLevelByHash(returnVal.Data.SongInfo.Hash.ToUpper()) == null)
          {
            if (string.IsNullOrEmpty(returnVal.Data.SongInfo.DownloadUrl))
            {
              Plugin.Log.Info($"{returnVal.Data.SongInfo.SongKey} is no longer available to download on beatsaver.com");
            }
            else
            {
              returnVal.Data.SongInfo.IsAvailable = true;
            }
          }
          else
          {
            returnVal.Data.SongInfo.IsAvailable = true;
          }
        }

        // Returned even when SongInfo is null, so callers must check that field.
        return returnVal.Data;
      }

      return null;
    }

    /// <summary>
    /// Takes the score fields unpacked rather than as a model. modifiers is cast to int, and
    /// fullCombo arrives already as an int, so the caller chooses its encoding.
    /// </summary>
    public async Task SubmitTwitchChallenge(string songHash, BeatmapDifficulty difficulty, Characteristic characteristic, GameMode gameMode, int score, int rawScore, int maxScore, int maxRawScore, Modifiers modifiers, int fullCombo, int cutCount, int noteCount, List<ChallengeItem> challenges)
    {
      Plugin.Log.Debug($"Submitting {challenges.Count} challenge results for {songHash}, difficulty {difficulty}");

      const string USER = VERSUS_API + "/twitch/challenges";

      var data = new
      {
        songHash = songHash,
        version = Plugin.Version.ToString(),
        difficulty = difficulty,
        characteristic = characteristic,
        gameMode = gameMode,
        score = score,
        maxScore = maxScore,
        rawScore = rawScore,
        maxRawScore = maxRawScore,
        modifiers = (int)modifiers,
        fullCombo = fullCombo,
        cutCount = cutCount,
        noteCount = noteCount,
        challenges = challenges
      };

      var resp = await _versusWebClient.PostAsync(USER, data, CancellationToken.None, AuthHeader);

      if (resp.IsSuccessStatusCode)
      {
        var returnVal = resp.ContentToJson<ApiResultNoData>();

        if (returnVal.Success)
        {
          Plugin.Log.Debug("Challenge and score sent to VersusAPI successfully.");
        }
        else
        {
          Plugin.Log.Debug("An error occured sending challenge result to VersusAPI.");
        }
      }
    }


    /// <summary>
    /// Returns the same SteamFriendsData shape as GetFriends, but from the Twitch favourites
    /// endpoint, with null on any failure.
    /// </summary>
    public async Task<SteamFriendsData> GetTwitchFavourites()
    {
      const string FRIENDS = VERSUS_API + "/twitch/favourites";

      var resp = await _versusWebClient.GetAsync(FRIENDS, CancellationToken.None, AuthHeader);

      if (resp.IsSuccessStatusCode)
      {
        var returnVal = resp.ContentToJson<ApiResult<SteamFriendsData>>();

        if (returnVal.Success)
        {
          Plugin.Log.Debug($"Twitch favourites retrieved from api.");
          return returnVal.Data;
        }
        Plugin.Log.Debug("An error occured while getting twitch favourites from api.");
        return null;
      }
      return null;
    }
  }
}
