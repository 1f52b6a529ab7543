// Stand-ins for the BeatSaverSharp library (maps read as <key>.zip from a local folder named in the
// host's settings), and for the Song Browser, Song Request Manager, Claws and AlternativePlay mods.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace BeatSaverSharp
{
    public class HttpOptions { public HttpOptions(string applicationName, System.Version version) { } }

    public class StandardRequestOptions
    {
        public CancellationToken Token { get; set; }
        public IProgress<double> Progress { get; set; }
    }

    public class Beatmap
    {
        private readonly string _path;
        public string Key { get; }
        internal Beatmap(string key, string path) { Key = key; _path = path; }
        public async Task<byte[]> ZipBytes(bool direct = false, StandardRequestOptions options = null)
        {
            var bytes = await File.ReadAllBytesAsync(_path, options?.Token ?? default);
            options?.Progress?.Report(1);
            return bytes;
        }
    }

    public class BeatSaver
    {
        /// <summary>The folder whose <key>.zip files stand for the maps BeatSaver serves.</summary>
        public static string ZipFolder;
        public BeatSaver(HttpOptions options) { }
        public Task<Beatmap> Key(string key, StandardRequestOptions options)
        {
            options?.Token.ThrowIfCancellationRequested();
            var path = ZipFolder == null ? null : Path.Combine(ZipFolder, key + ".zip");
            return Task.FromResult(path != null && File.Exists(path) ? new Beatmap(key, path) : null);
        }
    }
}

namespace BeatSaverSharp.Exceptions
{
    public class RateLimitInfo { public DateTime Reset { get; set; } }
    public class RateLimitExceededException : Exception
    {
        public RateLimitInfo RateLimit { get; }
        public RateLimitExceededException(RateLimitInfo info) { RateLimit = info; }
    }
}

namespace SongBrowser.DataAccess
{
    public enum SongFilterMode { None, Favorites, Search }
    public enum SongSortMode { Original, Default, Newest }

    public class SongBrowserSettings
    {
        public SongFilterMode filterMode { get; set; }
        public SongSortMode sortMode { get; set; }
        public string currentLevelCategoryName { get; set; }
        public string currentLevelCollectionName { get; set; }
        public string currentLevelId { get; set; }
    }

    public class BeatSaberUIController
    {
        public string selectedCategory;
        public void SelectLevelCategory(string levelCategoryName) => selectedCategory = levelCategoryName;
    }
}

namespace SongBrowser
{
    public class SongBrowserModel { public DataAccess.SongBrowserSettings Settings { get; } = new DataAccess.SongBrowserSettings(); }

    public class SongBrowserApplication : MonoBehaviour
    {
        public static SongBrowserApplication Instance { get; set; }
        private UI.SongBrowserUI _songBrowserUI;
    }
}

namespace SongBrowser.UI
{
    using System.Runtime.CompilerServices;

    public class SongBrowserUI : MonoBehaviour
    {
        private SongBrowserModel _model = new SongBrowserModel();
        private DataAccess.BeatSaberUIController _beatUi = new DataAccess.BeatSaberUIController();
        private IAnnotatedBeatmapLevelCollection _lastLevelCollection;
        private bool _uiCreated = true;
        public IAnnotatedBeatmapLevelCollection selectedCollection { get; private set; }
        public SongBrowserModel Model => _model;

        public void CancelFilter() { _model.Settings.filterMode = DataAccess.SongFilterMode.None; }

        /// <summary>Song Browser follows the game's level selection: a new category re-applies its collection, a picked pack becomes it.</summary>
        public void Follow(SelectLevelCategoryViewController categories, LevelFilteringNavigationController filtering)
        {
            categories.didSelectLevelCategoryEvent += (vc, category) => { _model.Settings.currentLevelCategoryName = category.ToString(); UpdateLevelCollectionSelection(); };
            filtering.didSelectAnnotatedBeatmapLevelCollectionEvent += (f, collection, info, characteristic) => SelectLevelCollection(collection);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectLevelCollection(IAnnotatedBeatmapLevelCollection levelCollection) { selectedCollection = levelCollection; _lastLevelCollection = levelCollection; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateLevelCollectionSelection() { if (_uiCreated) SelectLevelCollection(_lastLevelCollection); }
    }
}

namespace SongRequestManager
{
    using ChatCore.Models.Twitch;

    public class JSONNodeLike
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        public string this[string key] { get => _values.TryGetValue(key, out var v) ? v : null; set => _values[key] = value; }
    }

    public class SongRequest
    {
        public JSONNodeLike song = new JSONNodeLike();
        public RequestBot.RequestStatus status;
        public string requestInfo;
        public TwitchUser requestor;
    }

    public class RequestUserTracker { public int numRequests; }

    public class ListCollectionManager
    {
        public readonly Dictionary<string, HashSet<string>> lists = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        public bool contains(ref string listname, string key, RequestBot.ListFlags flags = RequestBot.ListFlags.None) =>
            lists.TryGetValue(listname, out var l) && l.Contains(key.ToLowerInvariant());
    }

    public class RequestInfo
    {
        public TwitchUser requestor; public string request, requestInfo; public DateTime requestTime; public bool isBeatSaverId;
        public RequestInfo(TwitchUser requestor, string request, DateTime requestTime, bool isBeatSaverId, RequestBot.ParseState state, RequestBot.CmdFlags flags = RequestBot.CmdFlags.None, string userstring = "")
        { this.requestor = requestor; this.request = request; this.requestTime = requestTime; this.isBeatSaverId = isBeatSaverId; requestInfo = userstring; }
    }

    public class RequestBot
    {
        [Flags] public enum CmdFlags { None = 0 }
        [Flags] public enum ListFlags { None = 0 }
        public enum RequestStatus { Invalid, Queued, Blacklisted, Skipped, Played }

        public class ParseState
        {
            public CmdFlags flags;
            public ParseState(ref TwitchUser user, ref string request, CmdFlags flags, ref string info) { this.flags = flags; }
        }

        public static ListCollectionManager listcollection = new ListCollectionManager();
        public static Dictionary<string, RequestUserTracker> RequestTracker = new Dictionary<string, RequestUserTracker>();
        public static ConcurrentQueue<RequestInfo> UnverifiedRequestQueue = new ConcurrentQueue<RequestInfo>();

        /// <summary>Moves verified requests into the queue, as the bot's worker does.</summary>
        public static void ProcessRequests()
        {
            while (UnverifiedRequestQueue.TryDequeue(out var info))
            {
                var r = new SongRequest { requestInfo = info.requestInfo, requestor = info.requestor, status = RequestStatus.Queued };
                r.song["id"] = info.request;
                RequestQueue.Songs.Add(r);
                if (RequestTracker.TryGetValue(info.requestor.Id, out var t)) t.numRequests++;
            }
        }

        public static void DequeueRequest(SongRequest request, bool updateUI = true) => RequestQueue.Songs.Remove(request);
    }

    public class RequestQueue { public static List<SongRequest> Songs { get; } = new List<SongRequest>(); }

    public class RequestBotConfig
    {
        public static RequestBotConfig Instance { get; } = new RequestBotConfig();
        public int UserRequestLimit = 2, SubRequestLimit = 5, ModRequestLimit = 10, VipBonusRequests = 1;
        public bool LimitUserRequestsToSession;
    }
}

namespace Claws
{
    public class Plugin { public static bool IsEnabled { get; set; } }
}

namespace AlternativePlay
{
    public enum PlayMode { Normal, Maul, Spear }
    public class ConfigOptions : MonoBehaviour { public PlayMode PlayMode { get; set; } }
}
