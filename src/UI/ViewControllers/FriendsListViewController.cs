/*
 * Builds a scrollable friend list out of the game's own TableView, ScrollView and
 * LevelListTableCell parts, with the controller acting as the table's data source. FriendsList
 * filters and sorts FriendsData.Friends afresh on every read, using four toggles held in
 * FriendListViewSettings that are saved on each click. Row taps are reported through didSelectRow.
 * Refresh reloads the table and tries to reselect the earlier choice, raising noFriendSelected
 * when the filters have removed that friend. GeneratingState locks selection and buttons, and a
 * coroutine deletes the .vslist playlist files of every friend.
 */
using BeatSaberMarkupLanguage;
using HMUI;
using IPA.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Versus.DataAccess;
using Versus.Extensions;
using Zenject;

namespace Versus.UI.ViewControllers
{
    /// <summary>
    /// The table built in DidActivate calls back into CellSize, NumberOfCells and CellForIdx here.
    /// </summary>
    public class FriendsListViewController : ViewController, TableView.IDataSource
    {

        /// <summary>
        /// Holds the unfiltered friends that feed both the table rows and playlist deletion.
        /// </summary>
        [Inject]
        private FriendsData _friendsData;

        /// <summary>
        /// Loaded on first activation, so FriendsList and the toggle handlers depend on DidActivate
        /// having run first.
        /// </summary>
        private FriendListViewSettings _viewSettings;
        /// <summary>
        /// Rebuilt on every read, so a row index from one read matches another only while the
        /// friend data and the settings stay unchanged. The entry with SteamId 42 passes every
        /// filter.
        /// </summary>
        private List<FriendDetails> FriendsList
        {
            get
            {
                IEnumerable<FriendDetails> friends = _friendsData.Friends;
                if (_viewSettings.Using)
                {
                    friends = friends.Where(f => f.Exists || f.SteamId == 42);
                }
                if (_viewSettings.Favourites)
                {
                    friends = friends.Where(f => f.Favourite || f.SteamId == 42);
                }
                if (_viewSettings.Twitch)
                {
                    friends = friends.Where(f => f.Twitch || f.SteamId == 42);
                }
                // Hidden works the other way round from the other three toggles: hidden friends
                // are dropped unless the toggle is on.
                if (!_viewSettings.Hidden)
                {
                    friends = friends.Where(f => !f.Hide || f.SteamId == 42);
                }

                // Because false sorts before true, SteamId 42 comes first, then favourites, then
                // friends using the mod, then names in order. For example, Bob (favourite, not
                // using) comes before Amy (not favourite, using), and Amy comes before Cal
                // (neither).
                friends = friends.OrderBy(f => f.SteamId != 42).ThenByDescending(f => f.Favourite).ThenByDescending(f => f.Exists).ThenBy(f => f.Name);
                return friends.ToList();
            }
        }
        /// <summary>
        /// Each call rebuilds the whole filtered list.
        /// </summary>
        public int FriendCount => FriendsList.Count;

        private UnityEngine.UI.Button _pageUpButton;
        private UnityEngine.UI.Button _pageDownButton;
        private UnityEngine.UI.Button _usingButton;
        private UnityEngine.UI.Button _favouriteButton;
        private UnityEngine.UI.Button _hiddenButton;
        private UnityEngine.UI.Button _twitchButton;
        private UnityEngine.UI.Button _deleteAllButton;
        private TableView _friendListTableView;
        private LevelListTableCell _friendListTableCellInstance;
        /// <summary>
        /// Stores the friend itself, not just the row, so Refresh can find them again after the
        /// filters reorder the rows.
        /// </summary>
        private FriendDetails _lastSelectedFriend;

        /// <summary>
        /// While true, row taps are undone rather than reported.
        /// </summary>
        private bool DisableSelecting = false;

        /// <summary>
        /// The first activation builds the entire view, and later activations only reload the rows.
        /// The selection is cleared whenever the view is added to the hierarchy.
        /// </summary>
        protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
        {
            if (firstActivation && addedToHierarchy)
            {
                _viewSettings = FriendListViewSettings.Load();

                // The game's level cell serves as a template for every row, and First throws if no
                // loaded cell has this name.
                _friendListTableCellInstance = Resources
                    .FindObjectsOfTypeAll<LevelListTableCell>()
                    .First(x => x.name == "LevelListTableCell");

                //set the size and position of the VersusList
                rectTransform.anchorMin = new Vector2(0.5f, 0);
                // Stretches the view vertically and centres it horizontally at a fixed width of 80
                // units.
                rectTransform.anchorMax = new Vector2(0.5f, 1);
                rectTransform.sizeDelta = new Vector2(80f, 0);

                RectTransform container = new GameObject("CustomListContainer", typeof(RectTransform)).transform as RectTransform;
                container.SetParent(rectTransform, false);

                // The object stays inactive while components are added and private fields are set,
                // and it is switched on only after LazyInit.
                GameObject gameObject = new GameObject("CustomTableView", typeof(RectTransform));
                gameObject.SetActive(false);
                gameObject.AddComponent<ScrollRect>();
                gameObject.AddComponent<Touchable>();
                gameObject.AddComponent<EventSystemListener>(); // null modal exception
                ScrollView scrollView = gameObject.AddComponent<ScrollView>();
                _friendListTableView = gameObject.AddComponent<TableView>();
                gameObject.AddComponent<RectMask2D>();

                _friendListTableView.transform.SetParent(container, false);
                // These TableView and ScrollView fields are private, so they are set by
                // reflection: no preallocated cells, an uninitialised table, and the new
                // ScrollView.
                _friendListTableView.SetField("_preallocatedCells", new TableView.CellsGroup[0]);
                _friendListTableView.SetField("_isInitialized", false);
                _friendListTableView.SetField("_scrollView", scrollView);

                // The viewport is the ScrollRect's clipping area, and its 70 by 56 size matches
                // the table's size set below.
                RectTransform viewportRect = new GameObject("Viewport").AddComponent<RectTransform>();
                viewportRect.SetParent(gameObject.GetComponent<RectTransform>(), false);
                gameObject.GetComponent<ScrollRect>().viewport = viewportRect;
                viewportRect.sizeDelta = new Vector2(70, 56);

                RectTransform contentRect = new GameObject("Content").AddComponent<RectTransform>();
                contentRect.SetParent(viewportRect, false);
                // Links the ScrollView to the content and viewport created here.
                scrollView.SetField("_contentRectTransform", contentRect);
                scrollView.SetField("_viewport", viewportRect);


                _friendListTableView.SetDataSource(this, true);
                _friendListTableView.LazyInit();
                gameObject.SetActive(true);

                (_friendListTableView.transform as RectTransform).sizeDelta = new Vector2(70f, 56f);
                (_friendListTableView.transform as RectTransform).anchoredPosition = new Vector3(0f, 0f);

                // Row taps go to _friendListTableView_DidSelectRowEvent.
                _friendListTableView.didSelectCellWithIdxEvent += _friendListTableView_DidSelectRowEvent;

                // The page buttons scroll the ScrollView directly and leave the selection
                // unchanged.
                _pageUpButton = container.CreateUIButton("VersusFriendListPageUp", "PracticeButton", new Vector2(0f, 31f), new Vector2(15f, 7f), () => scrollView.PageUpButtonPressed(), "˄");
                _pageUpButton.RemoveButtonUnderline();

                _pageDownButton = container.CreateUIButton("VersusFriendListPageDown", "PracticeButton", new Vector2(0f, -32f), new Vector2(15f, 7f), () => scrollView.PageDownButtonPressed(), "˅");
                _pageDownButton.RemoveButtonUnderline();


                // Each filter toggle flips its setting, saves it at once, syncs all four toggle
                // visuals and reloads the table so the new filter applies.
                _usingButton = container.CreateBorderToggleButton("VersusFilterUsing", new Vector2(-21, 38.5f), new Vector2(14f, 6f), () =>
                {
                    _viewSettings.Using = !_viewSettings.Using;
                    _viewSettings.Save();
                    RefreshToggleButtons();
                    Refresh();
                }, "Using");
                _usingButton.SetButtonTextSize(3.0f);
                _usingButton.SetToggleColor(Color.green);
                _usingButton.AddHintText("Only show friends using mod");

                _favouriteButton = container.CreateBorderToggleButton("VersusFilterFavourite", new Vector2(-7, 38.5f), new Vector2(14f, 6f), () =>
                {
                    _viewSettings.Favourites = !_viewSettings.Favourites;
                    _viewSettings.Save();
                    RefreshToggleButtons();
                    Refresh();
                }, "Fav");
                _favouriteButton.SetButtonTextSize(3.0f);
                _favouriteButton.SetToggleColor(Color.green);
                _favouriteButton.AddHintText("Only show favourites");

                _twitchButton = container.CreateBorderToggleButton("VersusFilterTwitch", new Vector2(7, 38.5f), new Vector2(14f, 6f), () =>
                {
                    _viewSettings.Twitch = !_viewSettings.Twitch;
                    _viewSettings.Save();
                    RefreshToggleButtons();
                    Refresh();
                }, "Twitch");
                _twitchButton.AddHintText("Show twitch favourites");
                _twitchButton.SetButtonTextSize(3.0f);
                _twitchButton.SetToggleColor(Color.green);

                _hiddenButton = container.CreateBorderToggleButton("VersusFilterHidden", new Vector2(21, 38.5f), new Vector2(14f, 6f), () =>
                {
                    _viewSettings.Hidden = !_viewSettings.Hidden;
                    _viewSettings.Save();
                    RefreshToggleButtons();
                    Refresh();
                }, "Hidden");
                _hiddenButton.SetButtonTextSize(3);
                _hiddenButton.SetToggleColor(Color.green);
                _hiddenButton.AddHintText("Show friends you've hidden");

                // Deletes the playlist files through a coroutine rather than in this click
                // handler.
                _deleteAllButton = container.CreateBorderButton("VersusDeleteLists", new Vector2(26, -38.5f), new Vector2(20f, 6f), DeleteAllPlaylists, "Delete All");
                _deleteAllButton.SetButtonTextSize(3);
                _deleteAllButton.AddHintText("Delete all Versus playlists");

                // Makes the toggle visuals match the loaded settings.
                RefreshToggleButtons();
            }
            else
            {
                // Later activations keep the built view and only reload rows from the current
                // friend data.
                _friendListTableView.ReloadData();
            }

            if (addedToHierarchy)
            {
                _friendListTableView.ClearSelection();
            }

        }

        private void DeleteAllPlaylists()
        {
            StartCoroutine(DeleteAllPlaylistsCoroutine());
        }
        /// <summary>
        /// Yields after each friend's directory scan and after each file deletion, so one item is
        /// handled per frame. The button stays disabled throughout, and VersusListManager.Reload
        /// runs once everything is deleted.
        /// </summary>
        private IEnumerator DeleteAllPlaylistsCoroutine()
        {
            _deleteAllButton.interactable = false;

            var playlistsToDelete = new List<string>();
            foreach (var friend in _friendsData.Friends)
            {
                // For SteamId 123 the search pattern is "123.*.vslist", which matches any file
                // named with that id, a dot, anything, and the .vslist extension.
                playlistsToDelete.AddRange(Directory.GetFiles(Plugin.PlaylistPath, $"{friend.SteamId}.*.vslist"));
                yield return null;
            }

            Plugin.Log.Info($"Deleting {playlistsToDelete.Count} playlists.");
            if (playlistsToDelete.Count > 0)
            {
                foreach (var path in playlistsToDelete)
                {
                    File.Delete(path);
                    yield return null;
                }
            }


            VersusListManager.Reload();
            _deleteAllButton.interactable = true;
            yield return null;
        }

        private void RefreshToggleButtons()
        {
            _usingButton.SetToggleState(_viewSettings.Using);
            _favouriteButton.SetToggleState(_viewSettings.Favourites);
            _hiddenButton.SetToggleState(_viewSettings.Hidden);
            _twitchButton.SetToggleState(_viewSettings.Twitch);
        }

        /// <summary>
        /// Passing true blocks selection changes and disables all seven buttons, and passing false
        /// restores them.
        /// </summary>
        public void GeneratingState(bool state)
        {
            DisableSelecting = state;
            _usingButton.interactable = !state;
            _favouriteButton.interactable = !state;
            _hiddenButton.interactable = !state;
            _twitchButton.interactable = !state;
            _pageUpButton.interactable = !state;
            _pageDownButton.interactable = !state;
            _deleteAllButton.interactable = !state;
        }

        /// <summary>
        /// Kept across activations, beside _lastSelectedFriend. -1 means nothing has been selected
        /// yet.
        /// </summary>
        private int _lastSelected = -1;

        /// <summary>
        /// With selectNearest, the same row index is reselected and clamped to the last row if the
        /// list shrank: a last selection of row 7 with 5 rows left selects row 4. Otherwise the
        /// remembered friend is looked up by SteamId in the new list.
        /// </summary>
        public void Refresh(bool selectNearest=false)
        {
            _friendListTableView.ReloadData();
            if (_lastSelected > -1) //If we have a selection (will only be -1 on first load
            {
                if (selectNearest)
                {
                    if (FriendCount <= _lastSelected) _lastSelected = FriendCount - 1;
                    // The true argument makes the table raise its selection event, so the handler
                    // refreshes _lastSelectedFriend and notifies listeners.
                    _friendListTableView.SelectCellWithIdx(_lastSelected, true);
                    return;
                }

                int newSelectionIndex = FriendsList.FindIndex(f => f.SteamId == _lastSelectedFriend.SteamId);

                if (newSelectionIndex==-1) //If the friend's playlist is no longer in the table
                {
                    //If the friend doesn't exist in the new filter state the playlist is now hidden and should be unselected
                    noFriendSelected?.Invoke();
                    _friendListTableView.ClearSelection();
                    return;
                }
                
                //If we found our friend in the FriendsList, select them!
                _friendListTableView.SelectCellWithIdx(newSelectionIndex, true);
            }
        }
        /// <summary>
        /// Fixed row height of 8 units.
        /// </summary>
        public float CellSize() => 8f;
        public int NumberOfCells() => FriendsList.Count;

        /// <summary>
        /// Raised with the friend on the tapped row, while selection is not locked.
        /// </summary>
        public event Action<FriendDetails> didSelectRow;
        /// <summary>
        /// Raised by Refresh when the remembered friend no longer passes the filters.
        /// </summary>
        public event Action noFriendSelected;
        public TableCell CellForIdx(TableView tableView, int row)
        {
        
            // A fresh copy of the game's level cell is cloned for every row, and its song fields
            // are reused for friend details. The cell an earlier reload put aside for reuse is
            // destroyed, so cells don't pile up.
            var reusableCell = tableView.DequeueReusableCellForIdentifier("VersusPlaylistFriendCell");
            // Destroys any cell the table offers for reuse, so each row gets a freshly built clone
            // instead.
            if (reusableCell != null) Destroy(reusableCell.gameObject);
            LevelListTableCell newFriendListTableCell = Instantiate(_friendListTableCellInstance);
            newFriendListTableCell.reuseIdentifier = "VersusPlaylistFriendCell";
            // Clears the not-owned look that might carry over from the template.
            newFriendListTableCell.SetField("_notOwned", false);

            // Private text and image fields of the level cell are read by reflection and
            // repurposed: the song name holds the friend name and the author line holds a status.
            var songNameText = newFriendListTableCell.GetField<TextMeshProUGUI, LevelListTableCell>("_songNameText");
            var songAuthorText = newFriendListTableCell.GetField<TextMeshProUGUI, LevelListTableCell>("_songAuthorText");
            var coverImage = newFriendListTableCell.GetField<Image, LevelListTableCell>("_coverImage");
            var favouriteImage = newFriendListTableCell.GetField<Image, LevelListTableCell>("_favoritesBadgeImage");

            // Lets the status line run past its box instead of being cut off.
            songAuthorText.overflowMode = TextOverflowModes.Overflow;
            
            // Reads a newly filtered list, so a row maps to the same friend only if the data has
            // not changed since NumberOfCells.
            FriendDetails friend = FriendsList[row];


            songNameText.text = friend.Name;
            if (friend.SteamId != 42)
            {
                songAuthorText.text = (friend.Exists ? "Using" : "Not using")  + " Versus Playlist";
                favouriteImage.enabled = friend.Favourite;
                // The duration and BPM labels are removed, and the BPM icon is kept as a slot for
                // status icons.
                Destroy(newFriendListTableCell.GetField<TextMeshProUGUI, LevelListTableCell>("_songDurationText"));
                Destroy(newFriendListTableCell.GetField<TextMeshProUGUI, LevelListTableCell>("_songBpmText"));
            
                Image bpmIcon = newFriendListTableCell.GetComponentsInChildren<Image>().LastOrDefault(c => string.Equals(c.name, "BpmIcon", StringComparison.OrdinalIgnoreCase));
                // A clone of the BPM icon, shifted 2.5 units left, gives a second icon slot.
                Image secondIcon = UnityEngine.Object.Instantiate(bpmIcon, newFriendListTableCell.transform, false);
                secondIcon.name = "VersusSecondIcon";
                (secondIcon.transform as RectTransform).anchoredPosition += new Vector2(-2.5f, 0f);
            
                // With neither flag set there is nothing to show, so both icon slots are removed.
                if (!friend.Hide && !friend.Twitch)
                {
                    Destroy(bpmIcon);
                    Destroy(secondIcon);
                }
                else
                {
                    List<Sprite> sprites = new List<Sprite>();
                    if (friend.Hide)
                    {
                        sprites.Add(Base64Sprites.HideIcon);
                    }
                    if (friend.Twitch)
                    {
                        sprites.Add(Base64Sprites.TwitchIcon);
                    }

                    // A friend who is both hidden and Twitch gets the hide icon in the original
                    // slot and the Twitch icon in the clone. With only one flag, that sprite goes
                    // to the original slot and the clone is removed.
                    if (sprites.Count == 2)
                    {
                        bpmIcon.sprite = sprites[0];
                        secondIcon.sprite = sprites[1];
                    }
                    else
                    {
                        bpmIcon.sprite = sprites[0];
                        Destroy(secondIcon);
                    }
                }

                float cellOffsetMaxX = -1;
                // Both text boxes end 1 unit short of their right anchor.
                songNameText.rectTransform.offsetMax = new Vector2(cellOffsetMaxX, songNameText.rectTransform.offsetMax.y);
                songAuthorText.rectTransform.offsetMax = new Vector2(cellOffsetMaxX, songAuthorText.rectTransform.offsetMax.y);

                // The cover keeps the template's image when there is no avatar or the conversion
                // returns null.
                if (friend.HasAvatar)
                {
                    var avatarSprite = friend.AvatarToSprite();
                    if (avatarSprite != null)
                    {
                        coverImage.sprite = avatarSprite;
                    }
                }
            }
            else
            {
                // The SteamId 42 row gets fixed text and the mod icon, with no status icon and no
                // favourite badge.
                songAuthorText.text = "All your friends combined!";
                coverImage.sprite = Base64Sprites.Texture2DToSprite(Base64Sprites.VersusModIcon);
                Destroy(newFriendListTableCell.GetField<TextMeshProUGUI, LevelListTableCell>("_songDurationText"));
                Destroy(newFriendListTableCell.GetField<TextMeshProUGUI, LevelListTableCell>("_songBpmText"));
            
                Image bpmIcon = newFriendListTableCell.GetComponentsInChildren<Image>().LastOrDefault(c => string.Equals(c.name, "BpmIcon", StringComparison.OrdinalIgnoreCase));
                Destroy(bpmIcon);
                favouriteImage.enabled = false;
            }

            return newFriendListTableCell;

        }

        private void _friendListTableView_DidSelectRowEvent(TableView view, int row)
        {
            //If generating playlists don't allow us to change selection
            if (DisableSelecting)
            {
                Plugin.Log.Debug("Generating playlists for friend, not changing selection.");
                // Returns the highlight to the previous row without raising the event, so
                // listeners and _lastSelectedFriend stay unchanged.
                _friendListTableView.SelectCellWithIdx(_lastSelected,false);
            }
            else
            {
                _lastSelected = row;
                // The row indexes FriendsList as it is rebuilt now, which matches the rows shown
                // after the latest reload.
                _lastSelectedFriend = FriendsList[_lastSelected];
                didSelectRow?.Invoke(_lastSelectedFriend);
            }
        }
    }
}
