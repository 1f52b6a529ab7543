/*
 * Menu-scene component that starts the plugin's UI once the player's platform is known. It does
 * nothing on an unknown platform, and otherwise loads PluginUI at once. The main-menu additions
 * wait until PlayerInformation reports ready, either immediately or through its PlayerReady event.
 */
using System;
using Versus.Misc;
using Versus.UI;
using Zenject;

namespace Versus
{
    /// <summary>
    /// Monobehaviours (scripts) are added to GameObjects.
    /// For a full list of Messages a Monobehaviour can receive from the game, see https://docs.unity3d.com/ScriptReference/MonoBehaviour.html.
    /// </summary>
    public class VersusUiManager : UnityEngine.MonoBehaviour
    {
        [Inject]
        private MainUIAdditions _mainUiAdditions;
        [Inject]
        private LevelFinishedUI _levelFinishedUi;

        [Inject]
        private PluginUI _pluginUi;

        [Inject]
        private PlayerInformation _playerInformation;

        /// <summary>
        /// An exception here is caught and logged only at Debug level, so a failure leaves the UI
        /// partly set up with no visible error.
        /// </summary>
        public void Start()
        {
            try
            {
                if (_playerInformation.UnknownPlatform) return;
                _pluginUi.OnLoad();
                
                if (_playerInformation.PlayerIsReady)
                {
                    Plugin.Log.Info("PlayerIsReady");
                    SetupUiTweaks();
                }
                else
                {
                    Plugin.Log.Info("PlayerIsNotReady");
                    _playerInformation.PlayerReady += PlayerInformation_PlayerReady;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.Debug("Exception on VersusUiManager Start");
                Plugin.Log.Debug(ex);
            }
        }

        public void OnDestroy()
        {
            // Removing a handler that was never added is a no-op in C#, so this is harmless on the
            // paths that did not subscribe.
            _playerInformation.PlayerReady -= PlayerInformation_PlayerReady;
        }

        private void PlayerInformation_PlayerReady()
        {
            Plugin.Log.Info("PlayerIsReady");
            _playerInformation.PlayerReady -= PlayerInformation_PlayerReady;
            // Dispatcher.RunOnMainThread makes sure the UI is changed on the main thread,
            // whichever thread raised the event.
            Dispatcher.RunOnMainThread(SetupUiTweaks);
        }

        private void SetupUiTweaks()
        {
            Plugin.Log.Info("Setting up UI");
            // An Oculus user whose lookup gave no Steam id has SteamId 0, so the main-menu
            // additions are not loaded for them.
            if (_playerInformation.SteamId > 0)
            {
                _mainUiAdditions.OnLoad();
            }
        }
    }
}
