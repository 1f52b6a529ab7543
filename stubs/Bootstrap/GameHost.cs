// Stand-in for the game and its plugin loader: loads a plugin as BSIPA does (Init with a logger and
// the zenjector, OnStart), builds the app and menu scenes, runs the frames on a main thread with
// Unity's kind of synchronization context, and carries out the player's actions. The Host program
// and the tests join the plugin through this class.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BeatSaberMarkupLanguage.Components;
using BeatSaberMarkupLanguage.MenuButtons;
using HMUI;
using Newtonsoft.Json;
using SiraUtil.Zenject;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace Stubs
{
    /// <summary>Unity's main-thread context: posted continuations run in the next frame, on the main thread.</summary>
    public class MainThreadContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        public readonly int ThreadId = Thread.CurrentThread.ManagedThreadId;
        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread.ManagedThreadId == ThreadId) d(state);
            else { using var done = new ManualResetEventSlim(); Post(s => { try { d(s); } finally { done.Set(); } }, state); done.Wait(); }
        }
        public override SynchronizationContext CreateCopy() => this;
        public void Drain()
        {
            int n = _queue.Count;
            while (n-- > 0 && _queue.TryDequeue(out var item))
            {
                try { item.Item1(item.Item2); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
        }
    }

    /// <summary>host.json: every entry optional; the defaults make a Steam player with no friends.</summary>
    public class HostSettings
    {
        public class Account { public ulong Id; public string Name = ""; }
        public class SteamAccount : Account { public List<Account> Friends = new List<Account>(); }
        public class TwitchAccount { public string Id = "1000"; public string UserName = "streamer"; public string DisplayName = "Streamer"; }

        public string Platform = "steam";
        public SteamAccount Steam = new SteamAccount { Id = 76561198000000001, Name = "Player" };
        public Account Oculus = new Account { Id = 0, Name = "" };
        public TwitchAccount Twitch = new TwitchAccount();
        public List<string> Mods = new List<string>();
        public bool ClawsEnabled;
        public string AlternativePlayMode = "Normal";
        public string BeatSaverFolder;
        public string ScoreData = "scores.json";

        public static HostSettings Load(string gameFolder)
        {
            var path = Path.Combine(gameFolder, "host.json");
            return File.Exists(path) ? JsonConvert.DeserializeObject<HostSettings>(File.ReadAllText(path)) ?? new HostSettings() : new HostSettings();
        }
    }

    public class VRPlatformHelper : IVRPlatformHelper
    {
        public VRPlatformSDK vrPlatformSDK { get; set; }
        public string currentXRDeviceModel { get; set; } = "";
    }

    public partial class GameHost : IDisposable
    {
        public readonly string GameFolder;
        public readonly HostSettings Settings;
        public readonly MainThreadContext Context = new MainThreadContext();
        public ScoreServer Server { get; private set; }
        public object PluginInstance { get; private set; }
        public DiContainer App { get; private set; }
        public DiContainer Menu { get; private set; }
        public MenuScene Scene { get; private set; }
        public Action<string> Output = Console.WriteLine;
        private readonly SynchronizationContext _previousContext;
        private bool _exited;

        private GameHost(string gameFolder)
        {
            GameFolder = Path.GetFullPath(gameFolder);
            Settings = HostSettings.Load(GameFolder);
            _previousContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(Context);
            Lifecycle.MainThreadId = Context.ThreadId;
        }

        /// <summary>Loads the plugin in the given assembly into the game folder and runs the first frames.</summary>
        public static GameHost Start(string gameFolder, Assembly plugin, Action<string> output = null)
        {
            ResetStatics();
            var host = new GameHost(gameFolder);
            if (output != null) { host.Output = output; IPA.Logging.Logger.Sink = output; ChatCore.Services.Twitch.TwitchService.Output = output; }
            host.Boot(plugin);
            return host;
        }

        private void Boot(Assembly plugin)
        {
            Directory.CreateDirectory(GameFolder);
            IPA.Utilities.UnityGame.InstallPath = GameFolder;
            var dataFile = Path.Combine(GameFolder, Settings.ScoreData);
            Server = ScoreServer.Start(dataFile, GameFolder);
            Environment.SetEnvironmentVariable("VERSUS_API_URL", Server.Url);

            // The platform and the other mods, as the host's settings say.
            Steamworks.SteamAccount.Id = Settings.Steam.Id;
            Steamworks.SteamAccount.Name = Settings.Steam.Name;
            Steamworks.SteamAccount.Friends.Clear();
            Steamworks.SteamAccount.Friends.AddRange(Settings.Steam.Friends.Select(f => (f.Id, f.Name)));
            Oculus.Platform.OculusAccount.Id = Settings.Oculus.Id;
            Oculus.Platform.OculusAccount.Name = Settings.Oculus.Name;
            Oculus.Platform.Core.Initialized = true;
            var oculus = Settings.Platform.Equals("oculus", StringComparison.OrdinalIgnoreCase);
            UnityEngine.XR.InputDevices.Attached.Clear();
            // The headset is fixed by platform here, an Oculus Rift S for Oculus and a Valve Index
            // otherwise, whereas the game reports whatever device is actually attached.
            UnityEngine.XR.InputDevices.Attach(oculus ? "Oculus Rift S" : "Valve Index");
            UnityEngine.XR.XRSettings.loadedDeviceName = oculus ? "Oculus" : "OpenVR";
            IPA.Loader.PluginManager.Clear();
            IPA.Loader.PluginManager.Register(plugin);
            foreach (var mod in Settings.Mods) IPA.Loader.PluginManager.Register(mod);
            ChatCore.ChatCoreInstance.Streamer = new ChatCore.Models.Twitch.TwitchUser(JsonConvert.SerializeObject(new
            { Settings.Twitch.Id, Settings.Twitch.UserName, Settings.Twitch.DisplayName, IsBroadcaster = true }));
            Claws.Plugin.IsEnabled = Settings.ClawsEnabled;
            PersistentSingleton<AlternativePlay.ConfigOptions>.instance.PlayMode = Enum.Parse<AlternativePlay.PlayMode>(Settings.AlternativePlayMode, true);
            BeatSaverSharp.BeatSaver.ZipFolder = Settings.BeatSaverFolder == null ? null : Path.Combine(GameFolder, Settings.BeatSaverFolder);

            // The loader's part: Init, then OnStart.
            var type = plugin.GetTypes().First(t => t.GetCustomAttribute<IPA.PluginAttribute>() != null);
            // The plugin is built by its parameterless constructor, and Call then invokes only the
            // first public method carrying each attribute, passing the arguments in the order
            // given; BSIPA also accepts Init on a constructor and fills a method's parameters by
            // their type.
            PluginInstance = Activator.CreateInstance(type);
            var zenjector = new Zenjector();
            Call<IPA.InitAttribute>(new IPA.Logging.Logger(IPA.Loader.PluginManager.Register(plugin).Name), zenjector);
            Call<IPA.OnStartAttribute>();

            // The app scene.
            App = new DiContainer();
            App.BindInstance<IVRPlatformHelper>(new VRPlatformHelper { vrPlatformSDK = oculus ? VRPlatformSDK.Oculus : VRPlatformSDK.OpenVR, currentXRDeviceModel = oculus ? "Oculus Rift S" : "Valve Index" });
            Zenjector.Install(App, zenjector.App);

            // The menu scene.
            Menu = new DiContainer(App);
            BeatSaberMarkupLanguage.BeatSaberUI.DiContainer = Menu;
            Scene = MenuScene.Build(Menu);
            Scene.LevelFiltering.levelTable.levelSelected = SelectLevel;
            if (IPA.Loader.PluginManager.GetPlugin("Song Browser") != null)
            {
                var songBrowser = new GameObject("SongBrowserApplication").AddComponent<SongBrowser.SongBrowserApplication>();
                var ui = songBrowser.gameObject.AddComponent<SongBrowser.UI.SongBrowserUI>();
                IPA.Utilities.ReflectionUtil.SetField(songBrowser, "_songBrowserUI", ui);
                SongBrowser.SongBrowserApplication.Instance = songBrowser;
                ui.Follow(Scene.Categories, Scene.LevelFiltering);
            }
            SongCore.Loader.Instance.RefreshSongs();
            Zenjector.Install(Menu, zenjector.Menu);
            Scene.MainFlow.__PresentAsRoot();
            Frame();
            BS_Utils.Utilities.BSEvents.RaiseLateMenuSceneLoadedFresh();
            Frames(3);
        }

        private void Call<TAttr>(params object[] args) where TAttr : Attribute
        {
            var m = PluginInstance.GetType().GetMethods().FirstOrDefault(x => x.GetCustomAttribute<TAttr>() != null);
            m?.Invoke(PluginInstance, args);
        }

        /// <summary>Clears what a previous game left behind in static state.</summary>
        private static void ResetStatics()
        {
            foreach (var o in Resources.FindObjectsOfTypeAll<GameObject>()) UnityEngine.Object.Destroy(o);
            lock (UnityEngine.Object.Live) UnityEngine.Object.Live.Clear();
            Lifecycle.Reset();
            FlowCoordinator.Stack.Clear();
            BS_Utils.Utilities.BSEvents.ClearAll();
            ClearStaticEvent(typeof(SongCore.Loader), "SongsLoadedEvent");
            BS_Utils.Plugin.LevelData.IsSet = false;
            MenuButtons.instance.buttons.Clear();
            BeatSaberMarkupLanguage.Settings.BSMLSettings.instance.menus.Clear();
            SongCore.Collections.Capabilities.Clear();
            SongRequestManager.RequestQueue.Songs.Clear();
            SongRequestManager.RequestBot.RequestTracker.Clear();
            while (SongRequestManager.RequestBot.UnverifiedRequestQueue.TryDequeue(out _)) { }
            ChatCore.ChatCoreInstance.Create().StopTwitchServices();
        }

        private static void ClearStaticEvent(Type t, string name) =>
            t.GetField(name, BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, null);

        /// <summary>One frame: the posted continuations, then Start, Update and the coroutines.</summary>
        public void Frame()
        {
            Context.Drain();
            Lifecycle.Frame();
            Context.Drain();
            if (IPA.Loader.PluginManager.GetPluginFromId("SongRequestManager") != null) SongRequestManager.RequestBot.ProcessRequests();
        }

        public void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

        /// <summary>Runs frames for the given time, at about 100 frames a second.</summary>
        public void Wait(double seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            // Frames are paced by the wall clock with a 10 ms sleep, not by the headset's refresh
            // as in the game.
            do { Frame(); Thread.Sleep(10); } while (DateTime.UtcNow < end);
        }

        /// <summary>Runs frames until the condition holds; false when it did not within the time.</summary>
        public bool WaitUntil(Func<bool> condition, double seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Frame();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>The loader's exit: OnExit, then the scenes are torn down.</summary>
        public void Exit()
        {
            if (_exited) return;
            _exited = true;
            Call<IPA.OnExitAttribute>();
            Menu?.DisposeAll();
            App?.DisposeAll();
            Server?.Dispose();
            SynchronizationContext.SetSynchronizationContext(_previousContext);
        }

        public void Dispose() => Exit();
    }
}
