/*
 * Runs the playlist generator screen: a navigation controller holds the friends list, a detail
 * view is pushed when a friend is picked, and the left screen switches between the about view and
 * the ignored-song views. Detail view events subscribed in Start refresh the list or toggle its
 * generating state. List and ignored-view events are subscribed on first activation, and OnDestroy
 * removes all of these handlers. Going back is refused while generating; otherwise pending friend
 * changes start saving and the coordinator dismisses itself through a reflective call on the main
 * flow coordinator.
 */
using BeatSaberMarkupLanguage;
using HMUI;
using System.Linq;
using UnityEngine;
using Versus.DataAccess;
using Versus.UI.ViewControllers;
using Zenject;
using static BS_Utils.Utilities.ReflectionUtil;

namespace Versus.UI.FlowCoordinators
{
  internal class VersusPlaylistFlowCoordinator : FlowCoordinator
  {
    private HMUI.NavigationController _versusPlaylistNavigationController = null;

    [Inject] private MainFlowCoordinator _mainFlowCoordinator = null;
    [Inject] private FriendsListViewController _friendsListViewController = null;
    [Inject] public IgnoredSongsViewController _ignoredViewController = null;
    [Inject] public GlobalIgnoredSongsViewController _globalIgnoredViewController = null;
    [Inject] public FriendDetailViewController _friendDetailViewController = null;
    [Inject] public AbootViewController AbootViewController = null;
    [Inject] public NoIgnoredSongsController _noIgnoredSongsController = null;
    [Inject] private FriendsData _friendsData = null;

    public void Start()
    {
      _friendDetailViewController.hideButtonPressed += _friendDetailViewController_favhideButtonPressed;
      // Hiding and favouriting share one handler that redraws the list.
      _friendDetailViewController.favouriteButtonPressed += _friendDetailViewController_favhideButtonPressed;
      _friendDetailViewController.generateStarted += _friendDetailViewController_generateStarted;
      _friendDetailViewController.generateFinished += _friendDetailViewController_generateFinished;
    }

    public void OnDestroy()
    {
      _friendDetailViewController.hideButtonPressed -= _friendDetailViewController_favhideButtonPressed;
      _friendDetailViewController.favouriteButtonPressed -= _friendDetailViewController_favhideButtonPressed;
      _friendDetailViewController.generateStarted -= _friendDetailViewController_generateStarted;
      _friendDetailViewController.generateFinished -= _friendDetailViewController_generateFinished;

      _friendsListViewController.noFriendSelected -= _friendsListViewController_NoFriendSelected;
      _friendsListViewController.didSelectRow -= _friendsListViewController_didSelectRow;
      _ignoredViewController.noIgnoredSongs -= _ignoredViewController_noIgnoredSongs;
      _globalIgnoredViewController.noIgnoredSongs -= _ignoredViewController_noIgnoredSongs;
    }

    private void _friendDetailViewController_generateFinished() => _friendsListViewController.GeneratingState(false);
    private void _friendDetailViewController_generateStarted() => _friendsListViewController.GeneratingState(true);

    private void _friendDetailViewController_favhideButtonPressed() => _friendsListViewController.Refresh(false);

    protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
    {
      // Created once and reused on later activations.
      if (_versusPlaylistNavigationController == null)
      {
        _versusPlaylistNavigationController = BeatSaberUI.CreateViewController<HMUI.NavigationController>();
      }

      // Subscribing only on the first activation into the hierarchy keeps each handler attached
      // once.
      if (firstActivation && addedToHierarchy)
      {
        SetTitle("Versus Playlist Generator", ViewController.AnimationType.In);
        _friendsListViewController.noFriendSelected += _friendsListViewController_NoFriendSelected;
        _friendsListViewController.didSelectRow += _friendsListViewController_didSelectRow;

        _ignoredViewController.noIgnoredSongs += _ignoredViewController_noIgnoredSongs;
        _globalIgnoredViewController.noIgnoredSongs += _ignoredViewController_noIgnoredSongs;

        showBackButton = true;
      }

      // Puts the friends list back into the navigation controller on every activation, with the
      // about view on the left.
      SetViewControllerToNavigationController(_versusPlaylistNavigationController, _friendsListViewController);
      ProvideInitialViewControllers(_versusPlaylistNavigationController, AbootViewController);
    }

    protected override void DidDeactivate(bool removedFromHierarchy, bool screenSystemDisabling)
    {
      if (removedFromHierarchy)
      {
        // Pops the top controller from the navigation stack when the screen is removed.
        PopViewControllerFromNavigationController(_versusPlaylistNavigationController);
      }
    }

    private void _friendsListViewController_NoFriendSelected()
    {
      if (_friendDetailViewController.isInViewControllerHierarchy)
        PopViewControllerFromNavigationController(_versusPlaylistNavigationController); //  Hide Friend Detail View
      SetLeft(AbootViewController);
    }

    private void _friendsListViewController_didSelectRow(FriendDetails friend)
    {
      // Pushed only once; later selections reuse the detail view already shown.
      if (!_friendDetailViewController.isInViewControllerHierarchy)
        PushViewControllerToNavigationController(_versusPlaylistNavigationController, _friendDetailViewController);

      // A friend with SteamId 42 is checked against the static IgnoredSongs list instead of its
      // own Ignored collection.
      if (friend.SteamId == 42)
      {

        if (IgnoredSongs.Songs.Count == 0)
        {
          SetLeft(_noIgnoredSongsController);
        }
        else
        {
          SetLeft(_globalIgnoredViewController);
        }
      }
      else if (!friend.Ignored.Any())
      {
        SetLeft(_noIgnoredSongsController);
      }
      else
      {
        // The left view is swapped in before SetFriend passes it the friend.
        SetLeft(_ignoredViewController);
        _ignoredViewController.SetFriend(friend);
      }

      _friendDetailViewController.SetFriend(friend);
    }

    /// <summary>
    /// Either ignored view raising noIgnoredSongs swaps in the no-ignored-songs view.
    /// </summary>
    private void _ignoredViewController_noIgnoredSongs() => SetLeft(_noIgnoredSongsController);

    protected override void BackButtonWasPressed(ViewController topViewController)
    {
      if (!_friendDetailViewController.Generating)
      {
        // Saving runs as a coroutine, and the dismissal below follows at once without waiting for
        // it.
        if (_friendsData.Dirty)
        {
          Plugin.Log.Info($"Friend settings changed, saving.");
          StartCoroutine(_friendsData.SaveFriendsCoroutine());
        }

        // Calls DismissFlowCoordinator on the main flow coordinator by reflection, passing this
        // coordinator and a horizontal animation.
        InvokeMethod(_mainFlowCoordinator, "DismissFlowCoordinator", this, ViewController.AnimationDirection.Horizontal, null, false);
      }
    }

    private void SetLeft(ViewController viewController)
    {
      // Skips controllers already shown so the same view is not presented again.
      if (!viewController.isInViewControllerHierarchy)
        SetLeftScreenViewController(viewController, ViewController.AnimationType.In);
    }
  }
}
