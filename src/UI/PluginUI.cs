/*
 * Adds a Versus Playlist entry to the main-menu mod buttons and opens the Versus flow from it.
 * OnLoad registers the button disabled, subscribes to menu events that keep Plugin.InSoloFreeplay
 * current, and starts the SetupUI coroutine. Unless only scores are submitted,
 * SetVersusButtonState enables the button when SongCore reports songs loaded, and it is called
 * when the player becomes ready and when songs finish loading. Pressing the button presents either
 * the Oculus-Steam link flow or the playlist flow.
 */
using BeatSaberMarkupLanguage.MenuButtons;
using HMUI;
using IPA.Utilities;
using System.Collections;
using System.Collections.Concurrent;
using UnityEngine;
using Versus.PlaylistHandling.Models;
using Versus.UI.FlowCoordinators;
using Zenject;

namespace Versus.UI
{
    internal class PluginUI : MonoBehaviour
    {
        [Inject]
        private PlayerInformation _playerInformation;
        [Inject]
        private MainFlowCoordinator _mainFlowCoordinator;
        [Inject]
        private MainMenuViewController _mainMenuViewController;
        [Inject]
        private PromoViewController _promoViewController;
        [Inject]
        private SoloFreePlayFlowCoordinator _soloFreePlayFlowCoordinator;
        [Inject]
        private OculusSteamLinkFlowCoordinator _oculusSteamLinkFlowCoordinator;
        [Inject]
        private VersusPlaylistFlowCoordinator _versusPlaylistFlowCoordinator;

        public bool initialized = false;
        public void Construct()
        {

        }
        /// <summary>
        /// Chosen on the first press and reused for every later press.
        /// </summary>
        public FlowCoordinator _flowCoordinator;
        /// <summary>
        /// Static, so the registered button is shared across instances; OnDestroy unregisters it.
        /// </summary>
        public static MenuButton _versusPlaylistButton;
        private void SetupModButton()
        {
            _versusPlaylistButton = new MenuButton("Versus Playlist", "Generate your versus playlists!", VersusPlaylistButtonPressed);
            // Starts disabled until SetVersusButtonState finds songs loaded.
            _versusPlaylistButton.Interactable = false;
            MenuButtons.instance.RegisterButton(_versusPlaylistButton);
        }
        internal void OnLoad()
        {
            initialized = false;
            this.SetupModButton();
            _mainMenuViewController.didFinishEvent += MainMenuViewController_didFinishEvent;
            _promoViewController.promoButtonWasPressedEvent += PromoViewController_promoButtonWasPressedEvent;
            _soloFreePlayFlowCoordinator.didFinishEvent += SoloFreePlayFlowCoordinator_didFinishEvent;
            StartCoroutine(SetupUI());
            // With only score submission configured, nothing here enables the button.
            if (!Plugin.cfg.OnlySubmitScores)
            {
                if (_playerInformation.PlayerIsReady)
                {
                    this.SetVersusButtonState();
                }
                else
                {
                    // The handler removes itself after its first call.
                    _playerInformation.PlayerReady += PlayerInformation_PlayerReady;
                }
            }

        }
        public void OnDestroy()
        {
            _mainMenuViewController.didFinishEvent -= this.MainMenuViewController_didFinishEvent;
            _promoViewController.promoButtonWasPressedEvent -= this.PromoViewController_promoButtonWasPressedEvent;
            _soloFreePlayFlowCoordinator.didFinishEvent -= this.SoloFreePlayFlowCoordinator_didFinishEvent;
            _playerInformation.PlayerReady -= PlayerInformation_PlayerReady;
            SongCore.Loader.SongsLoadedEvent -= this.Loader_SongsLoadedEvent;
            if (_versusPlaylistButton != null)
            {
                MenuButtons.instance.UnregisterButton(_versusPlaylistButton);
            }
        }

        private void Loader_SongsLoadedEvent(SongCore.Loader arg1, ConcurrentDictionary<string, CustomPreviewBeatmapLevel> arg2)
        {
            // Unsubscribes on the first load, so later song reloads do not run it again.
            SongCore.Loader.SongsLoadedEvent -= this.Loader_SongsLoadedEvent;
            this.SetVersusButtonState();
        }

        private void SoloFreePlayFlowCoordinator_didFinishEvent(LevelSelectionFlowCoordinator obj)
        {
            Plugin.InSoloFreeplay = false;
        }

        private void PromoViewController_promoButtonWasPressedEvent(PromoViewController promoViewController, IAnnotatedBeatmapLevelCollection annotatedBeatmapLevelCollection, IPreviewBeatmapLevel previewBeatmapLevel)
        {
            Plugin.InSoloFreeplay = true;
        }

        private void MainMenuViewController_didFinishEvent(MainMenuViewController vc, MainMenuViewController.MenuButton menuButton)
        {
            // True only when solo free play was the main-menu choice; the promo button also sets
            // it, and leaving solo free play resets it.
            Plugin.InSoloFreeplay = menuButton == MainMenuViewController.MenuButton.SoloFreePlay;
        }

        private void PlayerInformation_PlayerReady()
        {
            _playerInformation.PlayerReady -= PlayerInformation_PlayerReady;
            this.SetVersusButtonState();
        }

        private IEnumerator SetupUI()
        {
            if (initialized) yield break;
            if (!Plugin.cfg.OnlySubmitScores)
            {
                // Subscribes before checking AreSongsLoaded and calls the handler directly when
                // songs are already loaded, so the button is enabled whether loading finished
                // earlier or finishes later.
                SongCore.Loader.SongsLoadedEvent += Loader_SongsLoadedEvent;
                if (SongCore.Loader.AreSongsLoaded)
                {
                    Loader_SongsLoadedEvent(null, SongCore.Loader.CustomLevels);
                }
            }
            // Waits one frame before marking setup as done.
            yield return null;
            initialized = true;
        }

        public void SetVersusButtonState()
        {
            _versusPlaylistButton.Interactable = SongCore.Loader.AreSongsLoaded;
        }

        private void VersusPlaylistButtonPressed()
        {
            if (_flowCoordinator == null)
            {
                // Oculus players without a linked Steam account get the link-instruction flow
                // instead of the playlist flow.
                _flowCoordinator = _playerInformation.IsOculus && !_playerInformation.IsSteamLinked
                    ? _oculusSteamLinkFlowCoordinator as FlowCoordinator
                    : _versusPlaylistFlowCoordinator;
            }
            // Calls the main flow coordinator's PresentFlowCoordinator by reflection, with a
            // horizontal animation.
            _mainFlowCoordinator.InvokeMethod<object, MainFlowCoordinator>("PresentFlowCoordinator", _flowCoordinator, null, HMUI.ViewController.AnimationDirection.Horizontal, false, false);
        }
    }
}
