/*
 * Adds Versus controls to the game's solo level-selection screen. These are two icon buttons, one
 * to ignore the selected custom song globally and one to ignore it for the current playlist's
 * friend, plus a golf-mode toggle that relabels the play button and registers a SongCore
 * capability. SetupUI, reached through OnLoad unless the config only submits scores, places the
 * view, builds the controls and subscribes to game events. Selecting a Versus level pack stores a
 * PlaylistDetails in the static _currentPlaylist and announces it through OnPlaylistChanged, while
 * picking another category or leaving solo free play clears it. Golf mode and the listed negative
 * modifiers exclude each other: turning one on switches the other off.
 */
using HMUI;
using IPA.Utilities;
using Polyglot;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Versus.DataAccess;
using Versus.Extensions;
using Versus.PlaylistHandling.Models;
using Versus.UI.ViewControllers;
using Zenject;
using static LevelSelectionFlowCoordinator;
using static SelectLevelCategoryViewController;

namespace Versus.UI
{
    /// <summary>
    /// View added into the level collection screen; it holds no content of its own beyond the
    /// controls SetupUI creates on it.
    /// </summary>
    public class MainUIAdditions : ViewController
    {
        /// <summary>
        /// Category value cast from a plain integer and compared with the category the player
        /// picks; picking it keeps the current playlist instead of clearing it.
        /// </summary>
        private const LevelCategory VERSUS_PACK = (LevelCategory)42;

        [Inject]
        Settings _config;
        [Inject]
        DataAccess.FriendsData _friendsData;
        [Inject]
        Versus.UI.ViewControllers.VersusListButtonsController _versusPlaylistButtonsController;
        [Inject]
        SoloFreePlayFlowCoordinator _soloFreePlayFlowCoordinator;
        [Inject]
        LevelCollectionViewController _levelCollectionViewController;
        [Inject]
        GameplaySetupViewController _gameplaySetupViewController;
        [Inject]
        ResultsViewController _resultsViewController;
        [Inject]
        LevelSelectionNavigationController _levelSelectionNavigationController;
        [Inject]
        LevelFilteringNavigationController _levelFilteringNavigationController;
        [Inject]
        SelectLevelCategoryViewController _selectLevelCategoryViewController;
        [Inject]
        LevelCollectionNavigationController _levelCollectionNavigationController;

        private Button _ignoreSongGlobally;
        private HoverHint _ignoreSongButtonHint;
        private Button _ignoreSongFriend;
        /// <summary>
        /// Decides whether the global ignore button adds or removes the selected song;
        /// RefreshButtons sets it together with the icon and hint text, so the three stay in step.
        /// </summary>
        private IgnoreButtonMode _mainIgnoreSongButtonMode;
        private Toggle _golf;
        /// <summary>
        /// The game's play button, found by name in SetupUI; golf mode changes its label.
        /// </summary>
        private Button _playButton;

        /// <summary>
        /// Set at the end of SetupUI, so a second call returns early instead of creating the
        /// controls and subscribing the handlers twice.
        /// </summary>
        public bool initialized = false;

        /// <summary>
        /// Song chosen in the list, built in BSEvents_levelSelected; while null, RefreshButtons and
        /// both ignore handlers return at once.
        /// </summary>
        private Models.SongInfo _selectedSong;
        /// <summary>
        /// Static, so other classes can read the selected Versus playlist through CurrentPlaylist
        /// and IsPlaylistSelected; null means no Versus pack is selected.
        /// </summary>
        private static Models.PlaylistDetails _currentPlaylist;
        public static Models.PlaylistDetails CurrentPlaylist => _currentPlaylist;
        public static bool IsPlaylistSelected => _currentPlaylist != null;

        /// <summary>
        /// Raised by SetPlaylist after every change, with null when the playlist is cleared.
        /// </summary>
        public static Action<Models.PlaylistDetails> OnPlaylistChanged;

        private int _selectedCategory;

        public void OnLoad()
        {
            // With only score submission configured, no controls are built and no events are
            // subscribed.
            if (_config.OnlySubmitScores)
            {
                Plugin.Log.Info("Disabled, not setting up main ui elements.");
                return;
            }
            this.SetupUI();
        }

        public void SetupUI()
        {
            if (initialized) return;

            // Parents this view under the level collection navigation without keeping world
            // position, and anchors it from 0,0 to 1,1 so it stretches over that parent.
            rectTransform.SetParent(_levelCollectionNavigationController.rectTransform, false);
            rectTransform.anchorMin = new Vector2(0f, 0f);
            rectTransform.anchorMax = new Vector2(1f, 1f);
            rectTransform.anchoredPosition = new Vector2(0f, 0f);
            rectTransform.sizeDelta = new Vector2(125, 45);
            gameObject.SetActive(true);            

            // Setup events
            _soloFreePlayFlowCoordinator.didFinishEvent += this.soloFreePlayFlowCoordinatorDidFinish;
            _levelCollectionViewController.didSelectHeaderEvent += this.LevelCollectionViewControllerDidSelectHeaderEvent;
            _levelSelectionNavigationController.didActivateEvent += this.LevelSelectionNavigationController_didActivateEvent;
            _selectLevelCategoryViewController.didSelectLevelCategoryEvent += this.SelectLevelCategoryViewControllerDidSelectLevelCategoryEvent;
            _resultsViewController.didDeactivateEvent += this.ResultsViewControllerDidDeactivateEvent;
            // Shared x position for the controls: the global button sits at 59, the friend button
            // 11 to its left at 48, and the golf toggle 18 to its right at 77.
            float ignoreXOffset = 59f;
            _ignoreSongGlobally = this.CreateIconButton("VersusMainIgnoreGlobally", "PracticeButton", new Vector2(ignoreXOffset, -31f), new Vector2(10f, 8f), MainIgnoreGlobally, Base64Sprites.GlobalAddIcon);
            _ignoreSongButtonHint = _ignoreSongGlobally.AddHintText("Add selected song to Versus global ignore");
            _ignoreSongGlobally.Enable();
            _ignoreSongFriend = this.CreateIconButton("VersusMainIgnoreForFriend", "PracticeButton", new Vector2(ignoreXOffset - 11f, -31f), new Vector2(10f, 8f), MainIgnoreForFriend, Base64Sprites.FriendIgnoreSongIcon);
            _ignoreSongFriend.AddHintText("Add selected song to Friend's ignore list");
            _ignoreSongFriend.Enable();

            // Reads the private modifiers panel by reflection and collects every modifier toggle
            // under it.
            var toggles = _gameplaySetupViewController.GetField<GameplayModifiersPanelController, GameplaySetupViewController>("_gameplayModifiersPanelController").GetComponentsInChildren<GameplayModifierToggle>();
            // First loaded button named ActionButton, compared ignoring case; First throws if
            // there is none.
            _playButton = Resources.FindObjectsOfTypeAll<Button>().First(x => string.Equals(x.name, "ActionButton", StringComparison.OrdinalIgnoreCase));


            var golfIgnoreSet = false;
            // Emptied before refilling so the list holds only the toggles found in this pass.
            negativeModifiers.Clear();
            foreach (var toggle in toggles)
            {
                // Only modifiers whose names appear in negativeModifierNames are tracked; these
                // are the ones golf mode switches off.
                if (negativeModifierNames.Contains(toggle.gameplayModifier.name))
                {
                    negativeModifiers.Add(toggle);
                    // Removing before adding means each toggle has at most one
                    // NegativeModifierToggle listener.
                    toggle.toggle.onValueChanged.RemoveListener(NegativeModifierToggle);
                    toggle.toggle.onValueChanged.AddListener(NegativeModifierToggle);

                    if (toggle.toggle.isOn)
                    {
                        golfIgnoreSet = true;
                    }

                }
            }

            // If any tracked modifier is already on, golf mode is saved as off before the toggle
            // reads the config, so the two never start on together.
            if (golfIgnoreSet)
            {
                _config.Set("GolfModeEnabled", false);
            }

            _golf = this.CreateToggle("VersusGolfToggle", new Vector2(ignoreXOffset + 18, -24f), new Vector2(10f, 14f), GolfModeToggle_OnToggle, Base64Sprites.GolfIcon, Base64Sprites.GolfIcon, Color.red);
            (_golf.gameObject.transform as RectTransform).AddHintText("Toggle golf mode!");
            _golf.isOn = _config.GolfModeEnabled;
            // Calling the handler directly applies the play-button label, the modifier reset and
            // the capability for the saved state.
            GolfModeToggle_OnToggle(_config.GolfModeEnabled);

            this.UpdateCapability();

            // Keeps the object across scene loads; OnDestroy removes the handlers when it is
            // finally destroyed.
            DontDestroyOnLoad(gameObject);

            // Controls stay disabled until a custom song is selected.
            this.DisableAllButtons();
            BS_Utils.Utilities.BSEvents.levelSelected += this.BSEvents_levelSelected;            
            _levelFilteringNavigationController.didSelectAnnotatedBeatmapLevelCollectionEvent += LevelFilteringNavigationControllerDidSelectAnnotatedBeatmapLevelCollectionEvent;
            initialized = true;

        }

        /// <summary>
        /// Unsubscribes every handler added in SetupUI, so neither the game's controllers nor the
        /// static BSEvents keep calling into a destroyed view.
        /// </summary>
        protected override void OnDestroy()
        {
            _levelSelectionNavigationController.didActivateEvent -= this.LevelSelectionNavigationController_didActivateEvent;
            _soloFreePlayFlowCoordinator.didFinishEvent -= this.soloFreePlayFlowCoordinatorDidFinish;
            _levelCollectionViewController.didSelectHeaderEvent -= this.LevelCollectionViewControllerDidSelectHeaderEvent;
            _selectLevelCategoryViewController.didSelectLevelCategoryEvent -= this.SelectLevelCategoryViewControllerDidSelectLevelCategoryEvent;
            _resultsViewController.didDeactivateEvent -= this.ResultsViewControllerDidDeactivateEvent;
            _levelFilteringNavigationController.didSelectAnnotatedBeatmapLevelCollectionEvent -= LevelFilteringNavigationControllerDidSelectAnnotatedBeatmapLevelCollectionEvent;
            BS_Utils.Utilities.BSEvents.levelSelected -= this.BSEvents_levelSelected;            
        }

        /// <summary>
        /// Internal names of the modifiers treated as incompatible with golf mode.
        /// </summary>
        private readonly List<String> negativeModifierNames = new List<String>() { "NoFailOn0EnergyModifierParams", "NoObstaclesGameplayModifierParams", "NoBombsGameplayModifierParams", "SlowerSongGameplayModifierParams", "NoArrowsGameplayModifierParams" };
        private readonly List<GameplayModifierToggle> negativeModifiers = new List<GameplayModifierToggle>();

        private void LevelSelectionNavigationController_didActivateEvent(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
        {
            // Disables the controls only when only scores are submitted and the player is not in
            // solo free play.
            if (_config.OnlySubmitScores && !Plugin.InSoloFreeplay)
            {
                this.DisableAllButtons();
            }
        }

        private void SelectLevelCategoryViewControllerDidSelectLevelCategoryEvent(SelectLevelCategoryViewController selectLevelCategoryViewController, LevelCategory levelCategory)
        {
            // The Versus area keeps the playlist; any other area clears it and hides the playlist
            // buttons.
            if (levelCategory == VERSUS_PACK)
            {
                Plugin.Log.Info("Selected Versus pack area!");
            }
            else
            {
                Plugin.Log.Info($"Selected {levelCategory} pack area!");
                this.ClearPlaylist();
                _versusPlaylistButtonsController.Hide();
            }
            _selectedCategory = (int)levelCategory;
        }

        /// <summary>
        /// SetPlaylist also calls this after every change, so the playlist buttons follow
        /// _currentPlaylist: hidden when it is null, filled with its data otherwise. The selection
        /// is reset, which keeps the ignore buttons disabled until the next level pick.
        /// </summary>
        internal void LevelCollectionViewControllerDidSelectHeaderEvent(LevelCollectionViewController obj)
        {
            this.DisableAllButtons();
            if (_currentPlaylist == null)
            {
                Plugin.Log.Info("No current playlist, hiding VersusListButtons");
                _versusPlaylistButtonsController.Hide();
            }
            else
            {
                Plugin.Log.Info("Showing VersusListButtons");
                _versusPlaylistButtonsController.SetData(_currentPlaylist);
            }
            _selectedSong = null;
        }

        private void soloFreePlayFlowCoordinatorDidFinish(LevelSelectionFlowCoordinator obj)
        {
            // Leaving solo free play drops the playlist, so the next visit starts without one.
            this.ClearPlaylist();
            _versusPlaylistButtonsController.Hide();
            this.DisableAllButtons();
        }

        private void ResultsViewControllerDidDeactivateEvent(bool removedFromHierarchy, bool screenSystemDisabling)
        {
            // Redraws the buttons for the song still selected when the results screen closes.
            this.RefreshButtons();
        }
        private void BSEvents_levelSelected(LevelCollectionViewController view, IPreviewBeatmapLevel beatmapLevel)
        {
            // A null level leaves everything unchanged, while a non-custom level clears the
            // selection and disables the buttons.
            if (beatmapLevel == null) return;
            if (!(beatmapLevel is CustomPreviewBeatmapLevel))
            {
                _selectedSong = null;
                this.DisableAllButtons();
                return;
            }
            // The level's hash becomes the song key; an empty hash keeps the old selection but
            // disables the buttons.
            var hash = SongCore.Collections.hashForLevelID(beatmapLevel.levelID);
            if (String.IsNullOrEmpty(hash))
            {
                Plugin.Log.Error("Unable to find hash for level: " + beatmapLevel.levelID);
                this.DisableAllButtons();
                return;
            }
            var newSelectedSong = new Models.SongInfo
            {
                Hash = hash,
                SongName = beatmapLevel.songName,
                SongAuthor = beatmapLevel.songAuthorName
            };
            // Skips the refresh when the new info compares equal to the current selection.
            if (_selectedSong == newSelectedSong) return;
            _selectedSong = newSelectedSong;
            this.RefreshButtons();
        }

        private void LevelFilteringNavigationControllerDidSelectAnnotatedBeatmapLevelCollectionEvent(LevelFilteringNavigationController levelFilteringNavigationController, IAnnotatedBeatmapLevelCollection annotatedBeatmapLevelCollection, GameObject gameObject, BeatmapCharacteristicSO beatmapCharacteristicSO)
        {
            // For a Versus pack, its id is written by reflection into the filtering controller's
            // private _levelPackIdToBeSelectedAfterPresent field before the pack is selected; any
            // other collection goes down the clearing path.
            VersusLevelPack versusLevelPack = annotatedBeatmapLevelCollection as VersusLevelPack;
            if (versusLevelPack != null)
            {
                _levelFilteringNavigationController.SetField("_levelPackIdToBeSelectedAfterPresent", versusLevelPack.packID);
                VersusPackSelect(versusLevelPack);
            }
            else
            {
                VersusPackSelect(null);
            }
        }

        internal void VersusPackSelect(VersusLevelPack versusLevelPack)
        {
            // A null pack clears only when a playlist was set, so ordinary collection picks do not
            // raise OnPlaylistChanged each time.
            if (versusLevelPack == null)
            {
                if (_currentPlaylist != null)
                {
                    Plugin.Log.Info("Clearing selected versus list");
                    ClearPlaylist();
                    _versusPlaylistButtonsController.Hide();
                }
            }
            else
            {
                Models.PlaylistDetails playlist = null;
                // Defaults to the first entry in Friends; a pack whose SteamId is not 42 is
                // matched to the friend with that id instead.
                DataAccess.FriendDetails friend = _friendsData.Friends[0];
                if (versusLevelPack.SteamId != 42)
                {
                    friend = _friendsData.GetFriendBySteamId(versusLevelPack.SteamId);
                }
                playlist = new Models.PlaylistDetails
                {
                    Friend = friend,
                    Mode = versusLevelPack.GameMode,
                    Difficulty = versusLevelPack.Difficulty,
                    LevelPack = versusLevelPack
                };
                Plugin.Log.Info($"Found VersusPlaylist! {playlist.Friend.Name}, {playlist.Mode}, {playlist.Difficulty}, {versusLevelPack.beatmapLevelCollection.beatmapLevels.Length} songs{(playlist.Friend.Twitch ? ", twitch favourite" : "")}");
                SetPlaylist(playlist);
            }
        }

        /// <summary>
        /// Hides the golf toggle and disables both ignore buttons; RefreshButtons calls it first
        /// and then turns back on only what applies.
        /// </summary>
        private void DisableAllButtons()
        {
            _ignoreSongGlobally.Disable();
            _ignoreSongFriend.Disable();
            _golf.gameObject.SetActive(false);
        }

        /// <summary>
        /// Example: for a song that is not globally ignored, with a playlist whose friend already
        /// ignores it on that difficulty, the global button ends in Add mode and enabled, and the
        /// friend button is set inactive. For a globally ignored song the button shows the remove
        /// icon and the friend button is left as DisableAllButtons set it.
        /// </summary>
        private void RefreshButtons()
        {
            if (_selectedSong == null) return;
            this.DisableAllButtons();
            if (IgnoredSongs.IsIgnored(_selectedSong))
            {
                _ignoreSongGlobally.SetButtonIcon(Base64Sprites.GlobalRemoveIcon);
                _mainIgnoreSongButtonMode = IgnoreButtonMode.Remove;
                _ignoreSongButtonHint.UpdateHintText("Remove selected song from Versus global ignore");
            }
            else
            {
                _ignoreSongGlobally.SetButtonIcon(Base64Sprites.GlobalAddIcon);
                _mainIgnoreSongButtonMode = IgnoreButtonMode.Add;
                _ignoreSongButtonHint.UpdateHintText("Add selected song to Versus global ignore");
                if (IsPlaylistSelected)
                {
                    _ignoreSongFriend.SetActive(!_currentPlaylist.Friend.IsSongIgnored(_selectedSong, _currentPlaylist.Difficulty));
                }
            }
            _ignoreSongGlobally.Enable();
            _golf.gameObject.SetActive(true);
        }

        private void SetPlaylist(Models.PlaylistDetails playlist)
        {
            // Stored first, so the header handler and OnPlaylistChanged listeners see the new
            // value.
            _currentPlaylist = playlist;
            if (playlist != null)
            {
                // Sets the player's last chosen difficulty, on the first loaded PlayerDataModel,
                // to the playlist's difficulty, and makes the golf toggle follow the playlist's
                // mode.
                Resources.FindObjectsOfTypeAll<PlayerDataModel>().First().playerData.SetLastSelectedBeatmapDifficulty(playlist.Difficulty);
                _golf.isOn = playlist.Mode == Enums.GameMode.Golf;
            }
            this.LevelCollectionViewControllerDidSelectHeaderEvent(_levelCollectionViewController);
            OnPlaylistChanged?.Invoke(_currentPlaylist);
        }

        private void ClearPlaylist()
        {
            this.SetPlaylist(null);
        }

        /// <summary>
        /// Needs both a song and a playlist. It adds the song to the friend's ignore list for the
        /// playlist difficulty, saves the friends data, then redraws so the friend button reflects
        /// the change.
        /// </summary>
        private void MainIgnoreForFriend()
        {
            if (_selectedSong == null) return;
            if (_currentPlaylist == null) return;
            Plugin.Log.Debug($"{_currentPlaylist.Friend.Name}, ignoring {_selectedSong} on {_currentPlaylist.Difficulty}");
            _currentPlaylist.Friend.IgnoreSong(_selectedSong, _currentPlaylist.Difficulty);
            _friendsData.SaveFriends();
            this.RefreshButtons();
        }

        /// <summary>
        /// Adds or removes according to the mode RefreshButtons last set, then redraws, which flips
        /// the icon, hint and mode for the next press.
        /// </summary>
        private void MainIgnoreGlobally()
        {
            if (_selectedSong == null) return;
            if (_mainIgnoreSongButtonMode == IgnoreButtonMode.Add)
            {
                Plugin.Log.Debug($"Ignoring {_selectedSong} globally");
                IgnoredSongs.IgnoreSong(_selectedSong);
            }
            else
            {
                Plugin.Log.Debug($"Unignoring {_selectedSong} globally");
                IgnoredSongs.UnignoreSong(_selectedSong);
            }

            this.RefreshButtons();
        }

        /// <summary>
        /// Listener on each tracked modifier toggle. Switching one on while golf is enabled turns
        /// the golf toggle and setting off and restores the localized play label; switching one off
        /// does nothing.
        /// </summary>
        void NegativeModifierToggle(bool val)
        {
            if (val)
            {
                if (_config.GolfModeEnabled)
                {
                    _golf.isOn = false;
                    this.GolfModeToggle(false);
                    _playButton.SetButtonText(Localization.Get("BUTTON_PLAY"));
                }
            }
        }
        /// <summary>
        /// Public entry that runs the same handler as the toggle.
        /// </summary>
        public void GolfModeToggle(bool state)
        {
            this.GolfModeToggle_OnToggle(state);
        }
        /// <summary>
        /// Saves the state first so UpdateCapability reads the new value. Turning golf on switches
        /// every tracked modifier off, which calls their listener with false and does nothing more,
        /// and labels the play button FORE!
        /// </summary>
        private void GolfModeToggle_OnToggle(bool val)
        {
            _config.Set("GolfModeEnabled", val);

            if (val)
            {
                this.negativeModifiers.ForEach(t => t.toggle.isOn = false);
                _playButton.SetButtonText("FORE!");
            }
            else
            {
                _playButton.SetButtonText(Localization.Get("BUTTON_PLAY"));
            }
            this.UpdateCapability();
        }

        /// <summary>
        /// Registers the VersusGolf capability with SongCore while golf is enabled in the config
        /// and deregisters it otherwise.
        /// </summary>
        private void UpdateCapability()
        {
            if (_config.GolfModeEnabled)
            {
                SongCore.Collections.RegisterCapability("VersusGolf");
            }
            else
            {
                SongCore.Collections.DeregisterizeCapability("VersusGolf");
            }
        }

        /// <summary>
        /// Action the global ignore button performs on its next press.
        /// </summary>
        private enum IgnoreButtonMode
        {
            Add,
            Remove
        }
    }
}
