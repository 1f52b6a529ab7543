/*
 * Runs the Twitch challenge screen opened from solo free play. It uses one navigation controller
 * with the challenge list at its root and pushes the detail view onto it when a row is picked.
 * Picking a row plays the song's preview if SongCore has the level and passes the challenge to the
 * detail view. Ignore and concede pop the detail view and refresh the list and challenge UI. Play
 * dismisses this screen, then a coroutine uses reflection on the free-play views to switch to
 * custom songs, set difficulty and characteristic, optionally turn off No Fail and scroll to the
 * song. Handlers are attached in Start and DidActivate and detached in OnDestroy.
 */
namespace Versus.Twitch.UI.FlowCoordinators
{
    using BeatSaberMarkupLanguage;

    using HMUI;

    using IPA.Utilities;

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using UnityEngine;

    using Versus.Enums;
    using Versus.Misc;
    using Versus.Twitch.Models;
    using Versus.Twitch.UI.ViewControllers;
    using Versus.UI;

    using Zenject;

    using Task = System.Threading.Tasks.Task;

    public class TwitchChallengeFlowCoordinator : FlowCoordinator
    {
        /// <summary>
        /// Created on the first DidActivate that finds it null, then reused for every later
        /// activation.
        /// </summary>
        private NavigationController _challengeNavigationController;

        [Inject] private SoloFreePlayFlowCoordinator _soloFreePlayFlowCoordinator;
        [Inject] private ChallengeListViewController _challengeListViewController;
        [Inject] private ChallangeDetailViewController _challengeDetailViewController;
        [Inject] private TwitchChallenge _twitchChallenge;
        [Inject] private MainUIAdditions _mainUiAdditions;
        [Inject] private LevelCollectionViewController _levelCollectionViewController;
        [Inject] private SongPreviewPlayer _songPreviewPlayer;
        [Inject] private SelectLevelCategoryViewController _selectLevelCategoryViewController;
        [Inject] private LevelFilteringNavigationController _levelFilteringNavigationController;
        [Inject] private PlayerDataModel _playerDataModel;

        /// <summary>
        /// Challenges that arrive while this screen is hidden still trigger a refresh. The list's
        /// Refresh returns early until its table has been built.
        /// </summary>
        protected void Start()
        {
            this._challengeDetailViewController.ChallengeIgnored += this._challengeDetailViewController_ChallengeIgnored;
            this._challengeDetailViewController.ChallengeConceded += this._challengeDetailViewController_ChallengeConceded;
            this._challengeDetailViewController.PlaySong += this._challengeDetailViewController_PlaySong;

            this._twitchChallenge.ChallengeAdded += this.RefreshChallengeList;
        }
        /// <summary>
        /// Detaches the handlers attached in Start and the row handler attached in DidActivate.
        /// </summary>
        public void OnDestroy()
        {
            this._challengeDetailViewController.ChallengeIgnored -= this._challengeDetailViewController_ChallengeIgnored;
            this._challengeDetailViewController.ChallengeConceded -= this._challengeDetailViewController_ChallengeConceded;
            this._challengeDetailViewController.PlaySong -= this._challengeDetailViewController_PlaySong;
            this._challengeListViewController.didSelectRow -= this._challengeListViewController_didSelectRow;

            this._twitchChallenge.ChallengeAdded -= this.RefreshChallengeList;
        }

        /// <summary>
        /// Passing null as the top view dismisses this screen without stopping the detail view's
        /// download. The coroutine then runs on the level collection view controller instead of
        /// this coordinator.
        /// </summary>
        private void _challengeDetailViewController_PlaySong(ChallengeModel challenge, CustomPreviewBeatmapLevel customLevel)
        {
            this.BackButtonWasPressed(null);
            this._twitchChallenge.UpdateChallengeUI();
            this._levelCollectionViewController.StartCoroutine(this.SelectSongCoroutine(challenge, customLevel));
        }

        /// <summary>
        /// Steps run in order: clear Song Browser filters, switch to the custom songs category,
        /// wait a frame, find the level, set difficulty and characteristic, optionally disable No
        /// Fail, enable golf mode, and scroll to and select the cell. If the level is not in the
        /// table's list, it logs a warning and stops before changing any player data.
        /// </summary>
        private IEnumerator SelectSongCoroutine(ChallengeModel challenge, CustomPreviewBeatmapLevel beatmapLevel)
        {
            // Song Browser Stuff
            if (Plugin.SongBrowserPluginPresent)
            {
                SongBrowserStuff.SongBrowserCancelFilter();
            }

            // Waits for the category switch, the custom song refresh and the 0.1 s delay inside
            // SelectCustomSongPack.
            yield return this.SelectCustomSongPack();

            // Wait for list to populate songs
            yield return null;

            var levelCollectionTableView = this._levelCollectionViewController
                .GetField<LevelCollectionTableView, LevelCollectionViewController>("_levelCollectionTableView");

            // Looks the level up in the table's private preview list, so the object passed in must
            // be the one the list holds.
            int indexOfSong = levelCollectionTableView
                .GetField<IPreviewBeatmapLevel[], LevelCollectionTableView>("_previewBeatmapLevels")
                .ToList().IndexOf(beatmapLevel);
            if (indexOfSong < 0)
            {
                Plugin.Log.Warn("Unable to find song with ID \"" + beatmapLevel.levelID + "\"");
                yield break;
            }

            // With a pack header, the header takes row 0, so a song at array position 3 sits in
            // cell 4.
            if (levelCollectionTableView.GetField<bool, LevelCollectionTableView>("_showLevelPackHeader"))
            {
                indexOfSong = indexOfSong + 1;
            }

            // Written to player data before the cell is selected further down.
            this._playerDataModel.playerData.SetLastSelectedBeatmapDifficulty(challenge.Difficulty);

            // The characteristic's description is used as its serialized name to look it up in the
            // game's characteristic collection.
            var beatmapCharacteristic = this._playerDataModel
                .GetField<PlayerDataFileManagerSO, PlayerDataModel>("_playerDataFileManager")
                .GetField<BeatmapCharacteristicCollectionSO, PlayerDataFileManagerSO>("_beatmapCharacteristicCollection")
                .GetBeatmapCharacteristicBySerializedName(challenge.Characteristic.GetDescription());

            this._playerDataModel.playerData.SetLastSelectedBeatmapCharacteristic(beatmapCharacteristic);

            // Check if we should disable NF
            if (Plugin.cfg.ChallengeDisableNoFail)
            {
                // Any exception here, such as First finding no modifiers panel, is swallowed, so
                // the song is still selected.
                try
                {
                    var gameplayModifiersModel = Resources.FindObjectsOfTypeAll<GameplayModifiersPanelController>().First();
                    var modifierToggles = gameplayModifiersModel.GetField<GameplayModifierToggle[], GameplayModifiersPanelController>("_gameplayModifierToggles");
                    foreach (var toggle in modifierToggles)
                    {
                        // Finds the No Fail toggle by its localization key and turns it off.
                        if (toggle.gameplayModifier.modifierNameLocalizationKey == "MODIFIER_NO_FAIL_ON_0_ENERGY")
                        {
                            gameplayModifiersModel.SetToggleValueWithGameplayModifierParams(toggle.gameplayModifier, false);
                        }
                    }

                    // Refreshes the multiplier and rank display after the toggle change.
                    gameplayModifiersModel.RefreshTotalMultiplierAndRankUI();
                }
                catch { }
            }

            // Golf mode is only switched on here. For other modes the toggle is left as it is.
            if (challenge.GameMode == GameMode.Golf)
            {
                this._mainUiAdditions.GolfModeToggle(true);
            }

            var tableView = levelCollectionTableView.GetField<TableView, LevelCollectionTableView>("_tableView");
            // Scrolls the target cell to the top of the view before selecting it.
            tableView.ScrollToCellWithIdx(indexOfSong, TableView.ScrollPositionType.Beginning, false);
            tableView.SelectCellWithIdx(indexOfSong, true);

            Plugin.Log.Info("Selected song with index " + indexOfSong);
        }

        /// <summary>
        /// Does nothing to the category when Custom Songs is already selected. Otherwise it finds
        /// the Custom Songs index in the private category list, selects that cell on the segmented
        /// control, and calls the controller's selection handler with the same index.
        /// </summary>
        private IEnumerator SelectCustomSongPack()
        {
            if (_selectLevelCategoryViewController.selectedLevelCategory != SelectLevelCategoryViewController.LevelCategory.CustomSongs)
            {
                IconSegmentedControl levelFilterCategoryIconSegmentedControl =
                    this._selectLevelCategoryViewController.GetField<IconSegmentedControl, SelectLevelCategoryViewController>("_levelFilterCategoryIconSegmentedControl");
                int idx = this._selectLevelCategoryViewController
                    .GetField<SelectLevelCategoryViewController.LevelCategoryInfo[], SelectLevelCategoryViewController>("_levelCategoryInfos")
                    .ToList()
                    .FindIndex(categoryInfo => categoryInfo.levelCategory == SelectLevelCategoryViewController.LevelCategory.CustomSongs);
                levelFilterCategoryIconSegmentedControl.SelectCellWithNumber(idx);
                this._selectLevelCategoryViewController.LevelFilterCategoryIconSegmentedControlDidSelectCell(
                    levelFilterCategoryIconSegmentedControl, idx);
            }

            // The custom song list is refreshed in every case, followed by a 0.1 s wait before the
            // caller continues.
            this._levelFilteringNavigationController.UpdateCustomSongs();
            yield return new WaitForSeconds(0.1f);
        }

        /// <summary>
        /// The row handler is attached only on the first activation that adds this coordinator to
        /// the hierarchy, so reactivations do not add a second one. The list is set as the root and
        /// provided on every activation.
        /// </summary>
        protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
        {
            if (this._challengeNavigationController == null)
            {
                this._challengeNavigationController = BeatSaberUI.CreateViewController<NavigationController>();
            }

            if (firstActivation && addedToHierarchy)
            {
                this.SetTitle("Twitch Challenges!", ViewController.AnimationType.Out);
                this._challengeListViewController.didSelectRow += this._challengeListViewController_didSelectRow;

                this.showBackButton = true;
            }

            this.SetViewControllerToNavigationController(this._challengeNavigationController, this._challengeListViewController);
            this.ProvideInitialViewControllers(this._challengeNavigationController);
        }

        /// <summary>
        /// Pops the detail view only when the coordinator leaves the hierarchy, not on a plain
        /// deactivation.
        /// </summary>
        protected override void DidDeactivate(bool removedFromHierarchy, bool screenSystemDisabling)
        {
            if (removedFromHierarchy)
            {
                this.PopViewControllerFromNavigationController(this._challengeNavigationController);
            }
        }

        /// <summary>
        /// Pushes the detail view only if it is not already shown, so picking another row just
        /// replaces its contents. The hash is uppercased for the SongCore lookup.
        /// </summary>
        private async void _challengeListViewController_didSelectRow(ChallengeModel challenge)
        {
            if (!this._challengeDetailViewController.isInViewControllerHierarchy)
            {
                this.PushViewControllerToNavigationController(this._challengeNavigationController, this._challengeDetailViewController);
            }

            CustomPreviewBeatmapLevel level = SongCore.Loader.GetLevelByHash(challenge.Hash.ToUpper());
            if (level != null)
            {
                AudioClip previewAudioClip = await level.GetPreviewAudioClipAsync(CancellationToken.None);
                this._songPreviewPlayer.CrossfadeTo(previewAudioClip, level.previewStartTime, level.previewDuration);
            }
            else
            {
                // With no local level, the default preview plays and the detail view receives a
                // null level.
                this._songPreviewPlayer.CrossfadeToDefault();
            }

            this._challengeDetailViewController.SetChallenge(challenge, level);
        }

        /// <summary>
        /// Dismisses this screen by calling the free-play coordinator's private
        /// DismissFlowCoordinator through reflection, with horizontal animation.
        /// </summary>
        protected override void BackButtonWasPressed(ViewController topViewController)
        {
            this._songPreviewPlayer.CrossfadeToDefault();

            // Only stop the download if it is a back button press also.
            if (topViewController != null)
            {
                this._challengeDetailViewController.StopDownload();
            }

            this._soloFreePlayFlowCoordinator.InvokeMethod<object, SoloFreePlayFlowCoordinator>(
                "DismissFlowCoordinator",
                this,
                ViewController.AnimationDirection.Horizontal,
                null,
                false);
        }

        /// <summary>
        /// Ignoring and conceding are handled the same way.
        /// </summary>
        private void _challengeDetailViewController_ChallengeIgnored() =>  this.detailViewController_ChallengeHandler();

        private void _challengeDetailViewController_ChallengeConceded() => this.detailViewController_ChallengeHandler();

        /// <summary>
        /// Leaves the detail view if it is shown, restores the default preview, then rebuilds the
        /// list and updates the challenge UI.
        /// </summary>
        private void detailViewController_ChallengeHandler()
        {
            if (this._challengeDetailViewController.isInViewControllerHierarchy)
            {
                this.PopViewControllerFromNavigationController(this._challengeNavigationController);
            }

            this._songPreviewPlayer.CrossfadeToDefault();
            this.RefreshChallengeList();
            this._twitchChallenge.UpdateChallengeUI();
        }

        private void RefreshChallengeList()
        {
            if (this._challengeListViewController != null)
            {
                this._challengeListViewController.Refresh();
            }
        }

        /// <summary>
        /// Updates the toggle's label and colour only while the list is on screen.
        /// </summary>
        public void RefreshChallengeOpenButton()
        {
            if (this._challengeListViewController.isInViewControllerHierarchy)
            {
                this._challengeListViewController.RefreshToggleButtons();
            }
        }
    }
}
