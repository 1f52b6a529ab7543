// Stand-in for the game's menu scene: the flow coordinators, view controllers and UI templates the
// plugin injects or finds by name, each with the children it looks up.
using System;
using System.Collections.Generic;
using System.Linq;
using HMUI;
using IPA.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VRUIControls;
using Zenject;

namespace Stubs
{
    public class MenuScene
    {
        public GameObject Root;
        public MainFlowCoordinator MainFlow;
        public MainMenuViewController MainMenu;
        public PromoViewController Promo;
        public SoloFreePlayFlowCoordinator Solo;
        public LevelSelectionNavigationController LevelSelection;
        public LevelFilteringNavigationController LevelFiltering;
        public SelectLevelCategoryViewController Categories;
        public AnnotatedBeatmapLevelCollectionsViewController Packs;
        public LevelCollectionNavigationController LevelCollectionNavigation;
        public LevelCollectionViewController LevelCollection;
        public LevelPackDetailViewController PackDetail;
        public StandardLevelDetailViewController LevelDetail;
        public GameplaySetupViewController GameplaySetup;
        public GameplayModifiersPanelController Modifiers;
        public ResultsViewController Results;
        public SongPreviewPlayer Preview;
        public PlayerDataModel PlayerData;
        public HoverHintController HoverHints;
        public IconSegmentedControl CategoryControl;

        /// <summary>The modifiers of gameplay setup: the game's field name, params name, localization key and multiplier.</summary>
        public static readonly (string field, string name, string key, float mult)[] ModifierTable =
        {
            ("noFailOn0Energy", "NoFailOn0EnergyModifierParams", "MODIFIER_NO_FAIL_ON_0_ENERGY", 0f),
            ("instaFail", "InstaFailModifierParams", "MODIFIER_ONE_LIFE", 0f),
            ("batteryEnergy", "BatteryEnergyModifierParams", "MODIFIER_FOUR_LIVES", 0f),
            ("disappearingArrows", "DisappearingArrowsModifierParams", "MODIFIER_DISAPPEARING_ARROWS", 0.07f),
            ("ghostNotes", "GhostNotesModifierParams", "MODIFIER_GHOST_NOTES", 0.11f),
            ("fasterSong", "FasterSongModifierParams", "MODIFIER_FASTER_SONG", 0.08f),
            ("noObstacles", "NoObstaclesGameplayModifierParams", "MODIFIER_NO_OBSTACLES", -0.05f),
            ("noBombs", "NoBombsGameplayModifierParams", "MODIFIER_NO_BOMBS", -0.1f),
            ("slowerSong", "SlowerSongGameplayModifierParams", "MODIFIER_SLOWER_SONG", -0.3f),
            ("noArrows", "NoArrowsGameplayModifierParams", "MODIFIER_NO_ARROWS", -0.3f),
            ("smallCubes", "SmallCubesModifierParams", "MODIFIER_SMALL_CUBES", 0f),
            ("proMode", "ProModeModifierParams", "MODIFIER_PRO_MODE", 0f),
            ("strictAngles", "StrictAnglesModifierParams", "MODIFIER_STRICT_ANGLES", 0f),
            ("zenMode", "ZenModeModifierParams", "MODIFIER_ZEN_MODE", -1f),
            ("superFastSong", "SuperFastSongModifierParams", "MODIFIER_SUPER_FAST_SONG", 0.1f),
        };

        private static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        private static T View<T>(Transform parent, string name) where T : Component
        {
            var go = Child(parent, name);
            go.SetActive(false);
            var c = go.AddComponent<T>();
            return c;
        }

        private static TextMeshProUGUI Text(Transform parent, string name, string text = "")
        {
            var t = Child(parent, name).AddComponent<TextMeshProUGUI>();
            t.text = text;
            return t;
        }

        /// <summary>The game's buttons: Content (a layout group) with Text, an Underline, a hover hint.</summary>
        private static Button ButtonTemplate(Transform parent, string name, string text)
        {
            var go = Child(parent, name);
            var b = go.AddComponent<Button>();
            go.AddComponent<HoverHint>();
            go.AddComponent<Polyglot.LocalizedHoverHint>();
            var content = Child(go.transform, "Content");
            content.AddComponent<HorizontalLayoutGroup>();
            content.AddComponent<LayoutElement>();
            Text(content.transform, "Text", text);
            Child(go.transform, "Underline").AddComponent<ImageView>();
            Child(go.transform, "BG").AddComponent<ImageView>();
            return b;
        }

        public static MenuScene Build(DiContainer container)
        {
            var s = new MenuScene();
            s.Root = new GameObject("MenuCore");
            var t = s.Root.transform;

            new Material { name = "UINoGlow" };
            s.HoverHints = Child(t, "HoverHintController").AddComponent<HoverHintController>();
            s.HoverHints.SetField("_hoverHintPanel", Child(s.HoverHints.transform, "HoverHintPanel").AddComponent<HoverHintPanel>());
            s.Preview = Child(t, "SongPreviewPlayer").AddComponent<SongPreviewPlayer>();
            s.PlayerData = Child(t, "PlayerDataModel").AddComponent<PlayerDataModel>();

            s.MainFlow = View<MainFlowCoordinator>(t, "MainFlowCoordinator");
            s.MainMenu = View<MainMenuViewController>(t, "MainMenuViewController");
            s.MainFlow.mainMenu = s.MainMenu;
            s.Promo = View<PromoViewController>(t, "PromoViewController");

            s.Solo = View<SoloFreePlayFlowCoordinator>(t, "SoloFreePlayFlowCoordinator");
            s.LevelSelection = View<LevelSelectionNavigationController>(t, "LevelSelectionNavigationController");
            s.LevelFiltering = View<LevelFilteringNavigationController>(s.LevelSelection.transform, "LevelFilteringNavigationController");
            s.LevelFiltering.SetField("_emptyCustomSongListInfoPrefab", Child(s.LevelFiltering.transform, "EmptyCustomSongListInfo"));
            s.Categories = View<SelectLevelCategoryViewController>(s.LevelFiltering.transform, "SelectLevelCategoryViewController");
            s.CategoryControl = Child(s.Categories.transform, "LevelFilterCategoryIconSegmentedControl").AddComponent<IconSegmentedControl>();
            s.Categories.SetField("_levelFilterCategoryIconSegmentedControl", s.CategoryControl);
            s.CategoryControl.didSelectCellEvent += s.Categories.LevelFilterCategoryIconSegmentedControlDidSelectCell;
            s.Packs = View<AnnotatedBeatmapLevelCollectionsViewController>(s.LevelFiltering.transform, "AnnotatedBeatmapLevelCollectionsViewController");
            s.LevelCollectionNavigation = View<LevelCollectionNavigationController>(s.LevelSelection.transform, "LevelCollectionNavigationController");
            s.LevelCollection = View<LevelCollectionViewController>(s.LevelCollectionNavigation.transform, "LevelCollectionViewController");
            var tableView = View<LevelCollectionTableView>(s.LevelCollection.transform, "LevelCollectionTableView");
            tableView.SetField("_tableView", Child(tableView.transform, "TableView").AddComponent<TableView>());
            tableView.gameObject.SetActive(true);
            s.LevelFiltering.levelTable = tableView;
            s.LevelCollection.SetField("_levelCollectionTableView", tableView);
            s.PackDetail = View<LevelPackDetailViewController>(s.LevelCollectionNavigation.transform, "LevelPackDetailViewController");
            Child(s.PackDetail.transform, "Detail");
            s.LevelDetail = View<StandardLevelDetailViewController>(s.LevelCollectionNavigation.transform, "StandardLevelDetailViewController");
            ButtonTemplate(s.LevelDetail.transform, "ActionButton", "PLAY");
            ButtonTemplate(s.LevelDetail.transform, "PracticeButton", "PRACTICE");
            var fav = Child(s.LevelDetail.transform, "FavoriteToggle").AddComponent<Toggle>();
            Child(fav.transform, "Placeholder").AddComponent<ImageView>();
            Child(fav.transform, "Checkmark").AddComponent<ImageView>();

            s.GameplaySetup = View<GameplaySetupViewController>(t, "GameplaySetupViewController");
            s.Modifiers = Child(s.GameplaySetup.transform, "GameplayModifiersPanelController").AddComponent<GameplayModifiersPanelController>();
            var model = new GameplayModifiersModelSO();
            var toggles = new List<GameplayModifierToggle>();
            foreach (var (field, name, key, mult) in ModifierTable)
            {
                var p = new GameplayModifierParamsSO { name = name, modifierNameLocalizationKey = key, multiplier = mult };
                model.Params[field] = p;
                var go = Child(s.Modifiers.transform, name.Replace("Params", "Toggle"));
                var mt = go.AddComponent<GameplayModifierToggle>();
                mt.gameplayModifier = p;
                mt.toggle = go.AddComponent<Toggle>();
                toggles.Add(mt);
            }
            s.Modifiers.SetField("_gameplayModifierToggles", toggles.ToArray());
            s.Modifiers.SetField("_gameplayModifiersModel", model);
            s.GameplaySetup.SetField("_gameplayModifiersPanelController", s.Modifiers);
            s.Results = View<ResultsViewController>(t, "ResultsViewController");

            s.LevelFiltering.packList = s.Packs.transform;
            s.LevelFiltering.packsView = s.Packs;
            s.Categories.didSelectLevelCategoryEvent += (vc, category) => s.LevelFiltering.UpdateSecondChildControllerContent(category);
            s.LevelFiltering.packsForCategory = PacksOf;
            Text(s.LevelDetail.transform, "LevelName");
            s.Solo.categories = s.Categories;
            s.Solo.filtering = s.LevelFiltering;
            s.MainFlow.solo = s.Solo;
            s.Solo.levelSelection = s.LevelSelection;
            s.Solo.gameplaySetup = s.GameplaySetup;
            s.Solo.results = s.Results;
            s.LevelSelection.ViewControllersForScene(s.LevelFiltering, s.Categories, s.Packs, s.LevelCollectionNavigation);
            s.LevelCollectionNavigation.ViewControllersForScene(s.LevelCollection, s.PackDetail, s.LevelDetail);

            // Templates the plugin clones by name.
            var templates = Child(t, "Templates");
            templates.SetActive(false);
            var ok = ButtonTemplate(templates.transform, "Ok", "OK");
            Child(ok.transform, "BGHighlight").AddComponent<ImageView>();
            ButtonTemplate(templates.transform, "Q", "Q");
            var cell = Child(templates.transform, "LevelListTableCell").AddComponent<LevelListTableCell>();
            cell.SetField("_songNameText", Text(cell.transform, "SongName"));
            cell.SetField("_songAuthorText", Text(cell.transform, "SongAuthor"));
            cell.SetField("_songBpmText", Text(cell.transform, "SongBpm"));
            cell.SetField("_songDurationText", Text(cell.transform, "SongTime"));
            cell.SetField("_coverImage", (Image)Child(cell.transform, "CoverImage").AddComponent<ImageView>());
            cell.SetField("_favoritesBadgeImage", (Image)Child(cell.transform, "FavoritesIcon").AddComponent<ImageView>());
            Child(cell.transform, "BpmIcon").AddComponent<ImageView>();
            var normalLevels = Child(templates.transform, "NormalLevels");
            var dropdown = Child(normalLevels.transform, "Dropdown").AddComponent<SimpleTextDropdown>();
            Child(dropdown.transform, "Raycaster").AddComponent<VRGraphicRaycaster>();
            var modal = Child(dropdown.transform, "DropdownTableView");
            modal.SetActive(false);
            modal.AddComponent<ModalView>();
            ((DropdownWithTableView)dropdown).SetField("_tableView", modal.AddComponent<TableView>());
            Child(normalLevels.transform, "Label").AddComponent<CurvedTextMeshPro>();

            foreach (var c in new Component[] { s.MainFlow, s.MainMenu, s.Promo, s.Solo, s.LevelSelection, s.LevelFiltering, s.Categories, s.Packs,
                s.LevelCollectionNavigation, s.LevelCollection, s.PackDetail, s.LevelDetail, s.GameplaySetup, s.Results, s.Preview, s.PlayerData })
                Bind(container, c);
            return s;
        }

        /// <summary>The game's packs of a category: its soundtrack, and the custom levels SongCore loaded.</summary>
        private static IReadOnlyList<IBeatmapLevelPack> PacksOf(SelectLevelCategoryViewController.LevelCategory category)
        {
            var packs = new List<IBeatmapLevelPack>();
            var C = SelectLevelCategoryViewController.LevelCategory.CustomSongs;
            // The soundtrack category holds just these two placeholder levels, not the game's own
            // soundtrack packs.
            if (category == SelectLevelCategoryViewController.LevelCategory.OstAndExtras || category == SelectLevelCategoryViewController.LevelCategory.All)
                packs.Add(new BeatmapLevelPack { packID = "OstVol1", packName = "Original Soundtrack Vol. 1", beatmapLevelCollection = new BeatmapLevelCollection(new IPreviewBeatmapLevel[]
                {
                    new PreviewBeatmapLevel { levelID = "BuiltInSongOne", songName = "Built-in Song One", songAuthorName = "Studio Artist" },
                    new PreviewBeatmapLevel { levelID = "BuiltInSongTwo", songName = "Built-in Song Two", songAuthorName = "Studio Artist" },
                }) });
            if (category == C || category == SelectLevelCategoryViewController.LevelCategory.All)
            {
                var levels = SongCore.Loader.CustomLevels.Values.OrderBy(l => l.songName).ToArray();
                if (levels.Length > 0 || category == C)
                    packs.Add(new CustomBeatmapLevelPack("custom_levelpack_CustomLevels", "Custom Levels", "Custom Levels", null, new CustomBeatmapLevelCollection(levels)));
            }
            return packs;
        }

        private static void Bind(DiContainer container, Component c) =>
            typeof(DiContainer).GetMethod(nameof(DiContainer.BindInstance)).MakeGenericMethod(c.GetType()).Invoke(container, new object[] { c });
    }
}
