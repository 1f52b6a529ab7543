// Stand-in for the game's own types (global namespace): levels, packs, menus, results and the
// controllers the plugin injects, patches or reads by name. The patched methods have plain bodies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using HMUI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Mimics the game's level, pack, menu and result types with small in-memory bodies that the tests
/// drive by hand. Menus are driven by methods such as __Press, __Continue, __Restart and
/// __SelectCollection, which raise the matching events. The solo flow lists its categories through
/// packsForCategory, builds pack cells under packList, and fills the level table when a pack is
/// selected.
/// </summary>
public enum BeatmapDifficulty { Easy, Normal, Hard, Expert, ExpertPlus }
[Flags] public enum BeatmapDifficultyMask { Easy = 1, Normal = 2, Hard = 4, Expert = 8, ExpertPlus = 16, All = 31 }
public enum VRPlatformSDK { Unknown, OpenVR, Oculus }

public class BeatmapCharacteristicSO : ScriptableObject
{
    public string serializedName { get; set; }
}
public class BeatmapCharacteristicCollectionSO : ScriptableObject
{
    public readonly List<BeatmapCharacteristicSO> beatmapCharacteristics = new List<BeatmapCharacteristicSO>();
    public BeatmapCharacteristicSO GetBeatmapCharacteristicBySerializedName(string serializedName)
    {
        // In this stub an unknown name creates a new characteristic, adds it and returns it; the
        // game's lookup returns null for a name it does not hold.
        var c = beatmapCharacteristics.FirstOrDefault(x => x.serializedName == serializedName);
        if (c == null) { c = new BeatmapCharacteristicSO { serializedName = serializedName, name = serializedName }; beatmapCharacteristics.Add(c); }
        return c;
    }
}

public class BeatmapData
{
    public int cuttableNotesType { get; set; }
    public int numberOfLines { get; set; } = 4;
}

public interface IPreviewBeatmapLevel
{
    string levelID { get; }
    string songName { get; }
    string songSubName { get; }
    string songAuthorName { get; }
    string levelAuthorName { get; }
}
public interface IBeatmapLevel : IPreviewBeatmapLevel { }
public interface IBeatmapLevelCollection { IPreviewBeatmapLevel[] beatmapLevels { get; } }
public interface IAnnotatedBeatmapLevelCollection
{
    string collectionName { get; }
    IBeatmapLevelCollection beatmapLevelCollection { get; }
}
public interface IBeatmapLevelPack : IAnnotatedBeatmapLevelCollection { string packID { get; } string packName { get; } }
public interface IPlaylist : IAnnotatedBeatmapLevelCollection { }
public interface IDifficultyBeatmapSet { BeatmapCharacteristicSO beatmapCharacteristic { get; } }
public interface IDifficultyBeatmap
{
    IBeatmapLevel level { get; }
    BeatmapDifficulty difficulty { get; }
    BeatmapData beatmapData { get; }
    IDifficultyBeatmapSet parentDifficultyBeatmapSet { get; }
}

public class DifficultyBeatmapSet : IDifficultyBeatmapSet { public BeatmapCharacteristicSO beatmapCharacteristic { get; set; } }

public class DifficultyBeatmap : IDifficultyBeatmap
{
    public IBeatmapLevel level { get; set; }
    public BeatmapDifficulty difficulty { get; set; }
    public BeatmapData beatmapData { get; set; }
    public IDifficultyBeatmapSet parentDifficultyBeatmapSet { get; set; }
}

public class CustomPreviewBeatmapLevel : PreviewBeatmapLevel
{
    public string customLevelPath { get; set; }
    public float previewStartTime { get; set; }
    public float previewDuration { get; set; } = 10;
    public float songDuration { get; set; }
    public Sprite cover;
    /// <summary>
    /// Returns the stored cover sprite; it never reads an image from customLevelPath as the game
    /// does.
    /// </summary>
    public Task<Sprite> GetCoverImageAsync(CancellationToken cancellationToken) => Task.FromResult(cover);
    /// <summary>
    /// Gives a fresh empty clip named after the song; no audio is loaded from the level folder,
    /// unlike the game.
    /// </summary>
    public Task<AudioClip> GetPreviewAudioClipAsync(CancellationToken cancellationToken) => Task.FromResult(new AudioClip { name = songName });
}

/// <summary>A level; one that ships with the game is no CustomPreviewBeatmapLevel.</summary>
public class PreviewBeatmapLevel : IBeatmapLevel
{
    public string levelID { get; set; }
    public string songName { get; set; }
    public string songSubName { get; set; } = "";
    public string songAuthorName { get; set; }
    public string levelAuthorName { get; set; } = "";
}

public class BeatmapLevelCollection : IBeatmapLevelCollection
{
    public IPreviewBeatmapLevel[] beatmapLevels { get; }
    public BeatmapLevelCollection(IPreviewBeatmapLevel[] levels) { beatmapLevels = levels; }
}

public class BeatmapLevelPack : IBeatmapLevelPack
{
    public string packID { get; set; }
    public string packName { get; set; }
    public string collectionName => packName;
    public IBeatmapLevelCollection beatmapLevelCollection { get; set; }
}

public class CustomBeatmapLevelCollection : BeatmapLevelCollection
{
    public CustomBeatmapLevelCollection(CustomPreviewBeatmapLevel[] customPreviewBeatmapLevels) : base(customPreviewBeatmapLevels) { }
}

public class CustomBeatmapLevelPack : BeatmapLevelPack
{
    public string shortPackName { get; }
    public Sprite coverImage { get; }
    public CustomBeatmapLevelPack(string packID, string packName, string shortPackName, Sprite coverImage, CustomBeatmapLevelCollection customBeatmapLevelCollection)
    {
        this.packID = packID; this.packName = packName; this.shortPackName = shortPackName; this.coverImage = coverImage;
        beatmapLevelCollection = customBeatmapLevelCollection;
    }
}

public class PracticeSettings { }

public class GameplayModifiers
{
    public bool noFailOn0Energy, instaFail, failOnSaberClash, fastNotes, strictAngles, disappearingArrows, ghostNotes,
        noBombs, noObstacles, noArrows, slowerSong, fasterSong, superFastSong, batteryEnergy, smallCubes, proMode, zenMode;
}

public class GameplayModifierParamsSO : ScriptableObject
{
    public string modifierNameLocalizationKey { get; set; }
    public float multiplier { get; set; }
}

public class GameplayModifierToggle : MonoBehaviour
{
    public GameplayModifierParamsSO gameplayModifier { get; set; }
    public Toggle toggle { get; set; }
}

public class GameplayModifiersModelSO : ScriptableObject
{
    /// <summary>The modifier params of a set of modifiers, by the game's field per modifier.</summary>
    public readonly Dictionary<string, GameplayModifierParamsSO> Params = new Dictionary<string, GameplayModifierParamsSO>();
    public List<GameplayModifierParamsSO> CreateModifierParamsList(GameplayModifiers gameplayModifiers)
    {
        var list = new List<GameplayModifierParamsSO>();
        foreach (var f in typeof(GameplayModifiers).GetFields())
            if ((bool)f.GetValue(gameplayModifiers) && Params.TryGetValue(f.Name, out var p)) list.Add(p);
        return list;
    }
    public int MaxModifiedScoreForMaxRawScore(int maxRawScore, List<GameplayModifierParamsSO> modifierParams, float energy)
    {
        float m = 1 + modifierParams.Sum(p => p.multiplier);
        if (energy <= 0 && modifierParams.Any(p => p.modifierNameLocalizationKey == "MODIFIER_NO_FAIL_ON_0_ENERGY")) m -= 0.5f;
        return (int)(maxRawScore * Math.Max(0, m));
    }
}

public class GameplayModifiersPanelController : MonoBehaviour
{
    private GameplayModifierToggle[] _gameplayModifierToggles;
    private GameplayModifiersModelSO _gameplayModifiersModel;
    public void SetToggleValueWithGameplayModifierParams(GameplayModifierParamsSO gameplayModifierParams, bool value)
    {
        foreach (var t in _gameplayModifierToggles.Where(t => t.gameplayModifier == gameplayModifierParams)) t.toggle.isOn = value;
    }
    /// <summary>
    /// The body is empty in this stub, so the total multiplier and rank display never change; the
    /// game's method updates them.
    /// </summary>
    public void RefreshTotalMultiplierAndRankUI() { }
}

public class GameplaySetupViewController : ViewController
{
    private GameplayModifiersPanelController _gameplayModifiersPanelController;
}

/// <summary>The game's background job: runs on a worker thread, then its finish callback there too.</summary>
public class HMTask
{
    private readonly Action _job, _finish;
    public HMTask(Action job, Action finishCallback = null) { _job = job; _finish = finishCallback; }
    public void Run() => Task.Run(() => { try { _job(); } finally { _finish?.Invoke(); } });
}

public interface IVRPlatformHelper
{
    VRPlatformSDK vrPlatformSDK { get; }
    string currentXRDeviceModel { get; }
}

public class LevelCollectionTableView : MonoBehaviour
{
    private IPreviewBeatmapLevel[] _previewBeatmapLevels = new IPreviewBeatmapLevel[0];
    private bool _showLevelPackHeader;
    private TableView _tableView;
    public IReadOnlyList<IPreviewBeatmapLevel> levels => _previewBeatmapLevels;
    /// <summary>What selecting a level of the list does: the level detail and the level-selected event.</summary>
    public Action<IPreviewBeatmapLevel> levelSelected;

    public void SetLevels(IPreviewBeatmapLevel[] levels) => _previewBeatmapLevels = levels;

    public void Awake()
    {
        if (_tableView != null) _tableView.didSelectCellWithIdxEvent += (t, idx) => levelSelected?.Invoke(_previewBeatmapLevels[idx - (_showLevelPackHeader ? 1 : 0)]);
    }
}

public class LevelCollectionViewController : ViewController
{
    private LevelCollectionTableView _levelCollectionTableView;
    public event Action<LevelCollectionViewController> didSelectHeaderEvent;
    public event Action<LevelCollectionViewController, IPreviewBeatmapLevel> didSelectLevelEvent;
}

public class LevelCollectionNavigationController : NavigationController { }
public class LevelSelectionNavigationController : NavigationController { }
public class LevelPackDetailViewController : ViewController { }
public class AdditionalContentModel { }
public class PhysicsRaycasterWithCache { }

public class LevelCompletionResults
{
    public enum LevelEndStateType { Incomplete, Cleared, Failed }
    public LevelEndStateType levelEndStateType { get; set; }
    public int rawScore { get; set; }
    public int modifiedScore { get; set; }
    public bool fullCombo { get; set; }
    public int goodCutsCount { get; set; }
    public GameplayModifiers gameplayModifiers { get; set; } = new GameplayModifiers();
    public float energy { get; set; } = 1;
}

public class LevelFilteringNavigationController : NavigationController
{
    private GameObject _currentNoDataInfoPrefab;
    private GameObject _emptyCustomSongListInfoPrefab;
    private string _levelPackIdToBeSelectedAfterPresent;
    public event Action<LevelFilteringNavigationController, IAnnotatedBeatmapLevelCollection, GameObject, BeatmapCharacteristicSO> didSelectAnnotatedBeatmapLevelCollectionEvent;
    public IReadOnlyList<IBeatmapLevelPack> shownPacks { get; private set; } = new IBeatmapLevelPack[0];
    public GameObject noDataInfo => _currentNoDataInfoPrefab;
    public Func<SelectLevelCategoryViewController.LevelCategory, IReadOnlyList<IBeatmapLevelPack>> packsForCategory = c => new IBeatmapLevelPack[0];

    /// <summary>Where the pack cells go: the pack list of level selection.</summary>
    public Transform packList;

    /// <summary>Builds a cell per pack, as the pack list does; with no packs it shows the no-data view.</summary>
    public void ShowPacksInSecondChildController(IReadOnlyList<IBeatmapLevelPack> beatmapLevelPacks)
    {
        shownPacks = beatmapLevelPacks.ToList();
        if (packsView != null) packsView.selectedAnnotatedBeatmapLevelCollection = null;
        levelTable?.SetLevels(new IPreviewBeatmapLevel[0]);
        if (packList == null) return;
        foreach (Transform child in packList) Destroy(child.gameObject);
        if (shownPacks.Count == 0 && _currentNoDataInfoPrefab != null)
        {
            var info = Instantiate(_currentNoDataInfoPrefab, packList, false);
            info.SetActive(true);
        }
        foreach (var pack in shownPacks)
        {
            var go = new GameObject("PackCell");
            go.transform.SetParent(packList, false);
            var cell = go.AddComponent<AnnotatedBeatmapLevelCollectionTableCell>();
            cell.SetData(pack);
            cell.RefreshAvailabilityAsync(new AdditionalContentModel());
        }
    }
    /// <summary>Shows the custom songs and selects their pack.</summary>
    public void UpdateCustomSongs()
    {
        UpdateSecondChildControllerContent(SelectLevelCategoryViewController.LevelCategory.CustomSongs);
        __SelectCollection(shownPacks.FirstOrDefault());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSecondChildControllerContent(SelectLevelCategoryViewController.LevelCategory levelCategory)
    {
        _currentNoDataInfoPrefab = levelCategory == SelectLevelCategoryViewController.LevelCategory.CustomSongs ? _emptyCustomSongListInfoPrefab : null;
        ShowPacksInSecondChildController(packsForCategory(levelCategory));
    }

    public AnnotatedBeatmapLevelCollectionsViewController packsView;
    public LevelCollectionTableView levelTable;

    /// <summary>A pack picked in the pack list: its levels fill the level list.</summary>
    public void __SelectCollection(IAnnotatedBeatmapLevelCollection collection)
    {
        if (packsView != null) packsView.selectedAnnotatedBeatmapLevelCollection = collection;
        levelTable?.SetLevels(collection?.beatmapLevelCollection.beatmapLevels ?? new IPreviewBeatmapLevel[0]);
        didSelectAnnotatedBeatmapLevelCollectionEvent?.Invoke(this, collection, _currentNoDataInfoPrefab, null);
    }
}

public class AnnotatedBeatmapLevelCollectionsViewController : ViewController
{
    public IAnnotatedBeatmapLevelCollection selectedAnnotatedBeatmapLevelCollection { get; set; }
}

public class AnnotatedBeatmapLevelCollectionTableCell : TableCell
{
    private TextMeshProUGUI _infoText;
    private IAnnotatedBeatmapLevelCollection _annotatedBeatmapLevelCollection;
    public string infoText => _infoText?.text;
    public bool availabilityChecked { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetData(IAnnotatedBeatmapLevelCollection annotatedBeatmapLevelCollection)
    {
        _annotatedBeatmapLevelCollection = annotatedBeatmapLevelCollection;
        if (_infoText == null)
        {
            var name = new GameObject("PackName").AddComponent<TextMeshProUGUI>();
            name.transform.SetParent(transform, false);
            name.text = annotatedBeatmapLevelCollection.collectionName;
            _infoText = new GameObject("InfoText").AddComponent<TextMeshProUGUI>();
            _infoText.transform.SetParent(transform, false);
        }
        _infoText.text = $"Songs {annotatedBeatmapLevelCollection.beatmapLevelCollection.beatmapLevels.Length}";
        availabilityChecked = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshAvailabilityAsync(AdditionalContentModel contentModel) { availabilityChecked = true; }
}

public class LevelListTableCell : TableCell
{
    private bool _notOwned;
    private TextMeshProUGUI _songNameText;
    private TextMeshProUGUI _songAuthorText;
    private TextMeshProUGUI _songBpmText;
    private TextMeshProUGUI _songDurationText;
    private Image _coverImage;
    private Image _favoritesBadgeImage;
}

public class LevelSelectionFlowCoordinator : FlowCoordinator
{
    public event Action<LevelSelectionFlowCoordinator> didFinishEvent;
    protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling) { }
    protected void Finish() => didFinishEvent?.Invoke(this);
}

public class SoloFreePlayFlowCoordinator : LevelSelectionFlowCoordinator
{
    public LevelSelectionNavigationController levelSelection;
    public GameplaySetupViewController gameplaySetup;
    public ResultsViewController results;

    public SelectLevelCategoryViewController categories;
    public LevelFilteringNavigationController filtering;

    protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
    {
        if (firstActivation) { SetTitle("Solo", ViewController.AnimationType.In); showBackButton = true; }
        if (!addedToHierarchy) return;
        ProvideInitialViewControllers(levelSelection, gameplaySetup);
        var all = new[] { SelectLevelCategoryViewController.LevelCategory.OstAndExtras, SelectLevelCategoryViewController.LevelCategory.MusicPacks,
            SelectLevelCategoryViewController.LevelCategory.CustomSongs, SelectLevelCategoryViewController.LevelCategory.Favorites, SelectLevelCategoryViewController.LevelCategory.All };
        categories.Setup(SelectLevelCategoryViewController.LevelCategory.All, all);
        filtering.UpdateSecondChildControllerContent(SelectLevelCategoryViewController.LevelCategory.All);
    }

    protected override void BackButtonWasPressed(ViewController topViewController) => Finish();

    public void __ShowResults(bool show)
    {
        if (show) { PushFromSolo(results); } else { PopFromSolo(); }
    }
    private void PushFromSolo(ViewController vc) { ProvideInitialViewControllers(vc); vc.__Activate(true); }
    private void PopFromSolo() { results.__Deactivate(true); ProvideInitialViewControllers(levelSelection, gameplaySetup); levelSelection.__Activate(false); gameplaySetup.__Activate(false); }
}

public class MainFlowCoordinator : FlowCoordinator
{
    public MainMenuViewController mainMenu;
    public SoloFreePlayFlowCoordinator solo;
    protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
    {
        if (firstActivation)
        {
            mainMenu.didFinishEvent += (vc, button) => { if (button == MainMenuViewController.MenuButton.SoloFreePlay) PresentFlowCoordinator(solo); };
            solo.didFinishEvent += fc => DismissFlowCoordinator(solo);
        }
        if (addedToHierarchy) ProvideInitialViewControllers(mainMenu);
    }
}

public class MainMenuViewController : ViewController
{
    public enum MenuButton { SoloFreePlay, Party, BeatmapEditor, SoloCampaign, Quit, Multiplayer, Options, HowToPlay }
    public event Action<MainMenuViewController, MenuButton> didFinishEvent;
    public void __Press(MenuButton b) => didFinishEvent?.Invoke(this, b);
}

public class PromoViewController : ViewController
{
    public event Action<PromoViewController, IAnnotatedBeatmapLevelCollection, IPreviewBeatmapLevel> promoButtonWasPressedEvent;
}

public class PersistentSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T _instance;
    public static T instance
    {
        get
        {
            if (!_instance) _instance = Resources.FindObjectsOfTypeAll<T>().FirstOrDefault() ?? new GameObject(typeof(T).Name).AddComponent<T>();
            return _instance;
        }
    }
}

public class PlayerData
{
    public BeatmapDifficulty lastSelectedBeatmapDifficulty { get; private set; } = BeatmapDifficulty.Expert;
    public BeatmapCharacteristicSO lastSelectedBeatmapCharacteristic { get; private set; }
    public void SetLastSelectedBeatmapDifficulty(BeatmapDifficulty d) => lastSelectedBeatmapDifficulty = d;
    public void SetLastSelectedBeatmapCharacteristic(BeatmapCharacteristicSO c) => lastSelectedBeatmapCharacteristic = c;
}

public class PlayerDataFileManagerSO : ScriptableObject
{
    private BeatmapCharacteristicCollectionSO _beatmapCharacteristicCollection = new BeatmapCharacteristicCollectionSO();
}

public class PlayerDataModel : MonoBehaviour
{
    private PlayerDataFileManagerSO _playerDataFileManager = new PlayerDataFileManagerSO();
    public PlayerData playerData { get; } = new PlayerData();
}

public class ResultsViewController : ViewController
{
    private LevelCompletionResults _levelCompletionResults;
    public event Action<ResultsViewController> continueButtonPressedEvent;
    public event Action<ResultsViewController> restartButtonPressedEvent;
    public void Init(LevelCompletionResults results) => _levelCompletionResults = results;
    public void __Continue() => continueButtonPressedEvent?.Invoke(this);
    public void __Restart() => restartButtonPressedEvent?.Invoke(this);
}

public class ScenesTransitionSetupDataSO : ScriptableObject { }

public static class ScoreFormatter
{
    public static string Format(int score) => score.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture).Replace(',', ' ');
}

public static class ScoreModel
{
    /// <summary>115 points a note, with the combo multiplier going 1, 2, 4, 8 after 1, 4 and 8 more notes.</summary>
    public static int MaxRawScoreForNumberOfNotes(int noteCount)
    {
        int score = 0, mult = 1, progress = 0;
        for (int i = 0; i < noteCount; i++)
        {
            if (mult < 8 && progress == mult * 2) { mult *= 2; progress = 0; }
            score += 115 * mult;
            progress++;
        }
        return score;
    }
}

public class SelectLevelCategoryViewController : ViewController
{
    public enum LevelCategory { None, OstAndExtras, MusicPacks, CustomSongs, Favorites, All }
    public class LevelCategoryInfo
    {
        public LevelCategory levelCategory;
        public Sprite categoryIcon;
        public string localizedKey;
    }

    private LevelCategoryInfo[] _allLevelCategoryInfos = Enum.GetValues(typeof(LevelCategory)).Cast<LevelCategory>()
        .Where(c => c != LevelCategory.None).Select(c => new LevelCategoryInfo { levelCategory = c, localizedKey = c.ToString() }).ToArray();
    private LevelCategoryInfo[] _levelCategoryInfos = new LevelCategoryInfo[0];
    private IconSegmentedControl _levelFilterCategoryIconSegmentedControl;

    public event Action<SelectLevelCategoryViewController, LevelCategory> didSelectLevelCategoryEvent;
    public LevelCategory selectedLevelCategory { get; private set; }
    public IReadOnlyList<LevelCategoryInfo> shownCategories => _levelCategoryInfos;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(LevelCategory selectedCategory, LevelCategory[] enabledLevelCategories)
    {
        _levelCategoryInfos = _allLevelCategoryInfos.Where(i => enabledLevelCategories.Contains(i.levelCategory)).ToArray();
        selectedLevelCategory = selectedCategory;
        _levelFilterCategoryIconSegmentedControl?.SelectCellWithNumber(Array.FindIndex(_levelCategoryInfos, i => i.levelCategory == selectedCategory));
    }

    public void LevelFilterCategoryIconSegmentedControlDidSelectCell(IconSegmentedControl segmentedControl, int cellNumber)
    {
        selectedLevelCategory = _levelCategoryInfos[cellNumber].levelCategory;
        didSelectLevelCategoryEvent?.Invoke(this, selectedLevelCategory);
    }
}

public class SongPreviewPlayer : MonoBehaviour
{
    public AudioClip playing { get; private set; }
    /// <summary>
    /// Only records the clip in this stub: nothing plays, and startTime and duration are ignored,
    /// whereas the game crossfades the preview audio.
    /// </summary>
    public void CrossfadeTo(AudioClip audioClip, float startTime, float duration) => playing = audioClip;
    public void CrossfadeToDefault() => playing = null;
}

public class StandardLevelDetailViewController : ViewController
{
    public IPreviewBeatmapLevel level { get; private set; }
    public string playButtonText { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetData(IBeatmapLevelPack pack, IPreviewBeatmapLevel previewBeatmapLevel, bool showPlayerStats, bool hidePracticeButton, bool hide360DegreeBeatmapCharacteristic, bool canBuyPack, string playButtonText, BeatmapDifficultyMask allowedBeatmapDifficultyMask, BeatmapCharacteristicSO[] notAllowedCharacteristics)
    {
        level = previewBeatmapLevel;
        this.playButtonText = playButtonText;
        var title = transform.Find("LevelName")?.GetComponent<TextMeshProUGUI>();
        if (title != null) title.text = previewBeatmapLevel == null ? "" : $"{previewBeatmapLevel.songName} - {previewBeatmapLevel.songAuthorName}";
        var play = GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.name == "ActionButton");
        var text = play?.GetComponentInChildren<TextMeshProUGUI>(true);
        if (text != null) text.text = playButtonText;
    }
}

public static class CustomLevelPathHelper
{
    public static string customLevelsDirectoryPath => System.IO.Path.Combine(IPA.Utilities.UnityGame.InstallPath, "Beat Saber_Data", "CustomLevels");
}

public abstract class IncDecSettingsController : MonoBehaviour
{
    protected abstract void IncButtonPressed();
    protected abstract void DecButtonPressed();
}
public class BoolSettingsController : MonoBehaviour { }
public class SwitchSettingsController : MonoBehaviour { }
