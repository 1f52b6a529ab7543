// Stand-in for the BS_Utils mod: the menu and game events the host raises, the level data of the
// level being played, and its reflection helper.
using System;
using System.Reflection;

namespace BS_Utils
{
    public class Plugin
    {
        public static Gameplay.LevelData LevelData { get; } = new Gameplay.LevelData();
    }
}

namespace BS_Utils.Gameplay
{
    public class LevelData
    {
        public bool IsSet { get; set; }
        public GameplayCoreSceneSetupData GameplayCoreSceneSetupData { get; set; }
    }
}

/// <summary>What the game hands the game scene: the level and its practice settings.</summary>
public class GameplayCoreSceneSetupData
{
    public IDifficultyBeatmap difficultyBeatmap { get; set; }
    public PracticeSettings practiceSettings { get; set; }
}

namespace BS_Utils.Utilities
{
    public class BSEvents
    {
        public static event Action<ScenesTransitionSetupDataSO> lateMenuSceneLoadedFresh;
        public static event Action gameSceneLoaded;
        public static event Action<LevelCollectionViewController, IPreviewBeatmapLevel> levelSelected;
        /// <summary>
        /// Empty body: these events fire only through the Raise methods below, whereas BS_Utils
        /// hooks the game's scene changes when it loads.
        /// </summary>
        public static void OnLoad() { }

        public static void RaiseLateMenuSceneLoadedFresh() => lateMenuSceneLoadedFresh?.Invoke(new ScenesTransitionSetupDataSO());
        public static void RaiseGameSceneLoaded() => gameSceneLoaded?.Invoke();
        public static void RaiseLevelSelected(LevelCollectionViewController vc, IPreviewBeatmapLevel level) => levelSelected?.Invoke(vc, level);
        public static void ClearAll() { lateMenuSceneLoadedFresh = null; gameSceneLoaded = null; levelSelected = null; }
    }

    public static class ReflectionUtil
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        public static object InvokeMethod(this object obj, string methodName, params object[] methodParams) =>
            obj.GetType().GetMethod(methodName, Any).Invoke(obj, methodParams);
        public static object InvokeMethod(HMUI.FlowCoordinator obj, string methodName, params object[] methodParams) =>
            obj.GetType().GetMethod(methodName, Any).Invoke(obj, methodParams);
    }
}
