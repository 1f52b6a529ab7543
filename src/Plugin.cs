/*
 * Entry point that BSIPA loads. Init sets the logger, moves the old data folder to its new name,
 * creates the data and playlist folders, then loads settings and strings and passes them to
 * Zenject installers for the app and menu contexts. OnStart sets up embedded sprites, reloads
 * strings, loads ignored songs, records which optional plugins are installed and applies Harmony
 * patches to game UI methods. The static fields hold state shared across the mod, and
 * OnApplicationQuit removes the patches under the same Harmony id.
 */
using HMUI;
using IPA;
using IPA.Config.Stores;
using IPA.Loader;
using IPA.Logging;
using SiraUtil.Zenject;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Versus.HarmonyPatches;
using Versus.Misc;
using Versus.UI.ViewControllers;

namespace Versus
{
    [Plugin(RuntimeOptions.SingleStartInit)]
    public class Plugin
    {
        /// <summary>
        /// Each flag stays false until OnStart sets it from the plugin manager.
        /// </summary>
        public static bool SongBrowserPluginPresent = false;
        public static bool SongRequestManagerPresent = false;
        public static bool ChatCorePresent = false;
        public static bool PlaylistManagerPresent = false;
        public static bool ClawsPresent = false;
        public static bool AlternativePlayPresent = false;
        /// <summary>
        /// Assigned in Init; OnStart loads strings again and replaces this field, while
        /// VersusAppInstaller keeps the object passed to it in Init.
        /// </summary>
        public static Settings cfg;
        public static CustomStrings strings;
        public Plugin() { }
        internal static HarmonyLib.Harmony harmony;

        /// <summary>
        /// Built from the game's user data and install folders when the class is first used;
        /// FriendDetails also looks for avatar files in DataPath.
        /// </summary>
        public static string OldDataPath = Path.Combine(IPA.Utilities.UnityGame.UserDataPath, "VersusPlaylist");
        public static string DataPath = Path.Combine(IPA.Utilities.UnityGame.UserDataPath, "Versus");
        public static string PlaylistPath = Path.Combine(IPA.Utilities.UnityGame.InstallPath, "Playlists");

        internal static bool InSoloFreeplay = false;

        /// <summary>
        /// Looks the plugin up by name on every read.
        /// </summary>
        public static SemVer.Version Version { get => PluginManager.GetPlugin("Versus").Version; }
        /// <summary>
        /// These read state owned by the Claws and AlternativePlay plugins directly, so they rely
        /// on those assemblies being loaded; ClawsPresent and AlternativePlayPresent record whether
        /// they were found.
        /// </summary>
        public static bool IsClawsMode
        {
            get
            {
                return Claws.Plugin.IsEnabled;
            }
        }
        public static bool IsMaulMode
        {
            get
            {
                return PersistentSingleton<AlternativePlay.ConfigOptions>.instance.PlayMode == AlternativePlay.PlayMode.Maul;
            }
        }
        public static bool IsSpearMode
        {
            get
            {
                return PersistentSingleton<AlternativePlay.ConfigOptions>.instance.PlayMode == AlternativePlay.PlayMode.Spear;
            }
        }
        public static IPA.Logging.Logger Log { get; internal set; }

        [Init]
        /// <summary>
        /// Called when the plugin is first loaded by IPA (either when the game starts or when the plugin is enabled if it starts disabled).
        /// </summary>
        public void Init(IPA.Logging.Logger log, Zenjector zenjector)
        {
            // Set before the other steps so that everything after it can log.
            Log = log;

            // Moves the folder only when DataPath does not exist yet, so existing data in DataPath
            // is never replaced by the old folder.
            if (Directory.Exists(OldDataPath) && !Directory.Exists(DataPath))
            {
                Directory.Move(OldDataPath, DataPath);
            }

            if (!Directory.Exists(DataPath)) Directory.CreateDirectory(DataPath);
            if (!Directory.Exists(PlaylistPath)) Directory.CreateDirectory(PlaylistPath);

            // Loaded before the installers are registered because both values are passed to
            // VersusAppInstaller as parameters.
            cfg = Settings.Load();
            strings = CustomStrings.Load();

            zenjector.OnApp<VersusAppInstaller>().WithParameters(cfg, strings);
            zenjector.OnMenu<VersusMenuInstaller>();
        }

        [OnStart]
        public void OnStart()
        {
            UI.Base64Sprites.Init();

            strings = CustomStrings.Load();
            DataAccess.IgnoredSongs.Load();

            // Song Request Manager is found by its id and the rest by name; Claws counts as
            // present under either of two names.
            SongBrowserPluginPresent = IPA.Loader.PluginManager.GetPlugin("Song Browser") != null;
            SongRequestManagerPresent = IPA.Loader.PluginManager.GetPluginFromId("SongRequestManager") != null;
            ChatCorePresent = IPA.Loader.PluginManager.GetPlugin("ChatCore") != null;
            PlaylistManagerPresent = IPA.Loader.PluginManager.GetPlugin("PlaylistManager") != null;
            ClawsPresent = IPA.Loader.PluginManager.GetPlugin("Claws") != null || IPA.Loader.PluginManager.GetPlugin("Claws Mod") != null;
            AlternativePlayPresent = IPA.Loader.PluginManager.GetPlugin("AlternativePlay") != null;

            Log.Debug("SongBrowserPlugin " + (SongBrowserPluginPresent ? "" : "not ") + "present");
            Log.Debug("SongRequestManager " + (SongRequestManagerPresent ? "" : "not ") + "present");
            Log.Debug("ChatCore " + (ChatCorePresent ? "" : "not ") + "present");
            Log.Debug("PlaylistManager " + (PlaylistManagerPresent ? "" : "not ") + "present");
            Log.Debug("Claws " + (ClawsPresent ? "" : "not ") + "present");
            Log.Debug("AlternativePlay " + (AlternativePlayPresent ? "" : "not ") + "present");
            Log.Debug("Applying Harmony Patches");

            // OnApplicationQuit gives this same id to UnpatchAll, which removes only the patches
            // registered under it.
            harmony = new HarmonyLib.Harmony("com.brilaren.BeatSaber.Versus");

            // Each patch finds both the game method and the patch method by reflection, and
            // Harmony runs a Prefix before the game method and a Postfix after it; looking up by
            // name and binding flags alone throws if more than one overload matches.
            harmony.Patch(
                typeof(SelectLevelCategoryViewController)
                .GetMethod(
                name: "Setup",
                bindingAttr: BindingFlags.Instance | BindingFlags.Public
            ),
                prefix: new HarmonyLib.HarmonyMethod(
                    typeof(SelectLevelCategoryViewController_Setup)
                    .GetMethod(
                        "Prefix",
                        BindingFlags.Static | BindingFlags.Public
                    ))
            );

            harmony.Patch(
                typeof(LevelFilteringNavigationController)
                .GetMethod(
                name: "UpdateSecondChildControllerContent",
                bindingAttr: BindingFlags.Instance | BindingFlags.Public
            ),
                prefix: new HarmonyLib.HarmonyMethod(
                    typeof(LevelFilteringNavigationControllerPatches_UpdateSecondChildControllerContent)
                    .GetMethod(
                        "Prefix",
                        BindingFlags.Static | BindingFlags.Public
                    ))
            );

            // This lookup lists exact parameter types to pick one SetData overload, and with no
            // binding flags it searches public instance and static methods.
            harmony.Patch(
                typeof(StandardLevelDetailViewController)
                .GetMethod(
                    name: "SetData",
                    types: new System.Type[]
                    {
                        typeof(IBeatmapLevelPack), typeof(IPreviewBeatmapLevel),
                        typeof(bool),typeof(bool),typeof(bool),typeof(bool),
                        typeof(string),typeof(BeatmapDifficultyMask),typeof(BeatmapCharacteristicSO[])
                    }
                ),
                prefix: new HarmonyLib.HarmonyMethod(
                    typeof(StandardLevelDetailViewControllerPatches_SetData)
                    .GetMethod(
                        "Prefix",
                        BindingFlags.Static | BindingFlags.Public
                    ))
            );

            // A postfix, so it runs after the game's own SetData has filled the cell.
            harmony.Patch(
                typeof(AnnotatedBeatmapLevelCollectionTableCell)
                .GetMethod(
                name: "SetData",
                bindingAttr: BindingFlags.Instance | BindingFlags.Public
            ),
                postfix: new HarmonyLib.HarmonyMethod(
                    typeof(PlaylistTableCell_SetDataFromPack)
                    .GetMethod(
                        "Postfix",
                        BindingFlags.Static | BindingFlags.Public
                    ))
            );

            harmony.Patch(
                typeof(AnnotatedBeatmapLevelCollectionTableCell)
                .GetMethod(
                name: "RefreshAvailabilityAsync",
                bindingAttr: BindingFlags.Instance | BindingFlags.Public
            ),
                prefix: new HarmonyLib.HarmonyMethod(
                    typeof(PlaylistTableCell_RefreshAvailabilityAsync)
                    .GetMethod(
                        "Prefix",
                        BindingFlags.Static | BindingFlags.Public
                    ))
            );

            // Song Browser patches go on only when that plugin was found above, and only after the
            // core patches.
            if (SongBrowserPluginPresent) Versus.Misc.SongBrowserStuff.ApplyPatch(harmony);
        }

        [OnExit]
        public void OnApplicationQuit()
        {
            // Removes every patch registered under this id when the game exits.
            harmony.UnpatchAll("com.brilaren.BeatSaber.Versus");
        }
    }
}
