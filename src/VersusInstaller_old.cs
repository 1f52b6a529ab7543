/*
 * Zenject installers that register the plugin's services at three scopes. VersusAppInstaller binds
 * the settings and strings instances it is given, plus the app-wide singletons such as the API
 * client, friends data, PlayerInformation and VersusManager. VersusGameInstaller adds a component
 * to the game-scene context. VersusMenuInstaller builds the menu view controllers, flow
 * coordinators and UI helpers. Zenject resolves dependencies after all bindings are installed, so
 * the order within a method does not matter.
 */
using SiraUtil;
using Versus.Misc;
using Versus.PlaylistHandling;
using Versus.Twitch;
using Versus.Twitch.UI.FlowCoordinators;
using Versus.Twitch.UI.ViewControllers;
using Versus.UI;
using Versus.UI.FlowCoordinators;
using Versus.UI.ViewControllers;
using Versus.VersusRepo;
using Versus.DataAccess;
using Zenject;

namespace Versus
{
    public class VersusAppInstaller : Installer
    {
        private readonly Settings _settings;
        private readonly CustomStrings _strings;

        public VersusAppInstaller(Settings settings, CustomStrings strings)
        {
            _settings = settings;
            _strings = strings;
        }

        public override void InstallBindings()
        {
            // These are existing objects from the caller, so the container hands out those exact
            // instances rather than building new ones.
            Container.Bind<Settings>().FromInstance(_settings).AsSingle();
            Container.Bind<CustomStrings>().FromInstance(_strings).AsSingle();

            // BindInterfacesAndSelfTo also registers each type under its interfaces, such as
            // IInitializable and IDisposable, so Zenject calls their Initialize and Dispose
            // methods.
            Container.BindInterfacesAndSelfTo<VersusWebClient>().AsSingle();
            Container.BindInterfacesAndSelfTo<VersionCheck>().AsSingle();

            Container.BindInterfacesAndSelfTo<VersusApi>().AsSingle();
            Container.BindInterfacesAndSelfTo<FriendsData>().AsSingle();

            // One shared PlayerInformation is injected into VersusManager, which starts the
            // lookup, and into the menu-scope VersusUiManager, which waits on its result.
            Container.BindInterfacesAndSelfTo<PlayerInformation>().AsSingle();
            Container.BindInterfacesAndSelfTo<VersusManager>().AsSingle();
        }
    }

    public class VersusGameInstaller : Installer
    {
        public override void InstallBindings()
        {
            // NonLazy creates the component when the container starts, even though nothing
            // requests it. It then receives the level being played through field injection.
            Container.Bind<VersusGameManager>().FromNewComponentOnRoot().AsSingle().NonLazy();
        }

        public class VersusGameManager : UnityEngine.MonoBehaviour
        {
            [Inject]
            private IDifficultyBeatmap _currentlyPlayingLevel;
            
            [Inject]
            public void Construct()
            {
               
            }
        }
    }

    public class VersusMenuInstaller : Installer
    {
        public override void InstallBindings()
        {
            // FromNewComponentAsViewController creates each controller as a new view-controller
            // component, and AsSingle makes every consumer in this container share that one
            // instance.
            Container.Bind<OculusLinkSteamViewController>().FromNewComponentAsViewController().AsSingle();
            Container.Bind<AbootViewController>().FromNewComponentAsViewController().AsSingle();
            Container.Bind<NoIgnoredSongsController>().FromNewComponentAsViewController().AsSingle();
            Container.Bind<FriendDetailViewController>().FromNewComponentAsViewController().AsSingle();
            Container.Bind<GlobalIgnoredSongsViewController>().FromNewComponentAsViewController().AsSingle();
            Container.Bind<IgnoredSongsViewController>().FromNewComponentAsViewController().AsSingle();
            Container.Bind<FriendsListViewController>().FromNewComponentAsViewController().AsSingle();
            Container.Bind<Twitch.UI.ViewControllers.ChallangeDetailViewController>().FromNewComponentAsViewController().AsSingle();
            Container.Bind<Twitch.UI.ViewControllers.ChallengeListViewController>().FromNewComponentAsViewController().AsSingle();
            Container.BindInterfacesAndSelfTo<Commands>().AsSingle();
            
            Container.Bind<MainUIAdditions>().FromNewComponentAsViewController().AsSingle();
            Container.Bind<PluginUI>().FromNewComponentOnNewGameObject().AsSingle();
            Container.Bind<TwitchChallenge>().FromNewComponentOnNewGameObject().AsSingle();

            Container.BindInterfacesAndSelfTo<LevelFinishedUI>().AsSingle();
            Container.BindInterfacesAndSelfTo<VersusListManager>().AsSingle();

            Container.BindInterfacesAndSelfTo<SongDownloader>().AsSingle();

            Container.BindInterfacesAndSelfTo<VersusListButtonsController>().AsSingle();
            Container.Bind<OculusSteamLinkFlowCoordinator>().FromNewComponentOnNewGameObject().AsSingle();
            Container.Bind<VersusPlaylistFlowCoordinator>().FromNewComponentOnNewGameObject().AsSingle();
            Container.Bind<TwitchChallengeFlowCoordinator>().FromNewComponentOnNewGameObject().AsSingle();
            
            // VersusUiManager is created on the context root and is NonLazy, so its Unity Start
            // runs even though no binding depends on it.
            Container.Bind<VersusUiManager>().FromNewComponentOnRoot().AsSingle().NonLazy();
        }
    }

}
