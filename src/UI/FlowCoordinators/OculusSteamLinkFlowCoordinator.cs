/*
 * Sets up a screen with a navigation controller holding the link view controller, plus
 * AbootViewController as a second screen. Pressing back returns to the main flow. The navigation
 * controller is created once and reused. The title and back button are set only on the first
 * activation that adds the coordinator to the hierarchy, but the view controllers are supplied
 * again on every activation.
 */
using System;
using BeatSaberMarkupLanguage;
using HMUI;
using UnityEngine;
using Versus.UI.ViewControllers;
using BS_Utils.Utilities;
using Zenject;
using Object = System.Object;

namespace Versus.UI.FlowCoordinators
{
    class OculusSteamLinkFlowCoordinator : FlowCoordinator
    {
        private NavigationController _versusPlaylistNavigationController;

        [Inject] private MainFlowCoordinator _mainFlowCoordinator;

        [Inject] public AbootViewController AbootViewController;
        [Inject] private OculusLinkSteamViewController _oculusLinkSteamViewController;

        public void Awake()
        {
        }
        
        protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
        {
            // The null check keeps one navigation controller across activations instead of
            // building a new one each time.
            if (_versusPlaylistNavigationController == null)
            {
                _versusPlaylistNavigationController = BeatSaberUI.CreateViewController<NavigationController>();
            }

            if (firstActivation && addedToHierarchy)
            {
                SetTitle("Versus Playlist Generator", ViewController.AnimationType.In);
                showBackButton = true;
            }

            SetViewControllersToNavigationController(_versusPlaylistNavigationController,new ViewController[]{_oculusLinkSteamViewController});

            ProvideInitialViewControllers(_versusPlaylistNavigationController, AbootViewController,null,null,null);
        }

        protected override void BackButtonWasPressed(ViewController topViewController)
        {
            // Calls the main flow coordinator's DismissFlowCoordinator by name, passing this
            // coordinator, a horizontal direction, null and false.
            _mainFlowCoordinator.InvokeMethod("DismissFlowCoordinator", this, ViewController.AnimationDirection.Horizontal, null, false);
        }
    }
}
