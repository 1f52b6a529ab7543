/*
 * Stores the injected Settings in a static field for global access, and at startup starts the
 * player lookup and adjusts the Twitch settings. It registers the Versus settings menu each time a
 * fresh menu scene finishes loading.
 */
using System;
using Versus.Misc;
using Versus.UI;
using Zenject;

namespace Versus
{
    public class VersusManager : IInitializable, IDisposable
    {
        public static Settings cfg;

        [Inject]
        private PlayerInformation _playerInformation;
        
        [Inject]
        public void Construct(Settings settings)
        {
            cfg = settings;
        }

        public void Initialize()
        {
            Dispatcher.Initialize();
            Plugin.Log.Info("Getting player information.");
            // The call is not awaited; only the platform flag is set when it returns, and the user
            // details arrive later through PlayerReady.
            _playerInformation.GetUserInformation();

            // Each Set here also saves the settings file.
            if (string.Equals(cfg.TwitchUserName, "*Invalid Twitch User*", StringComparison.OrdinalIgnoreCase))
            {
                cfg.Set("TwitchUserName", string.Empty);
            }
            
            if (!Plugin.ChatCorePresent)
            {
                cfg.Set("TwitchChallenges", false);
            }
        
            BS_Utils.Utilities.BSEvents.OnLoad();
            // Dispose removes this handler again.
            BS_Utils.Utilities.BSEvents.lateMenuSceneLoadedFresh += OnLateMenuSceneLoadedFresh;
        }

        
        public void Dispose()
        {
            BS_Utils.Utilities.BSEvents.lateMenuSceneLoadedFresh -= OnLateMenuSceneLoadedFresh;
        }
        
        private void OnLateMenuSceneLoadedFresh(ScenesTransitionSetupDataSO scenesTransitionSetupDataSo)
        {
            BeatSaberMarkupLanguage.Settings.BSMLSettings.instance.AddSettingsMenu("Versus", "Versus.Views.VersusSettings.bsml", VersusSettings.instance);
        }
    }
}
