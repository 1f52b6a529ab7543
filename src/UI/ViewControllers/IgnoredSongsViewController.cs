/*
 * Shows one friend's ignored songs for a chosen difficulty and lets the user remove songs from
 * that list. The first activation builds the controls in code: a scrolling table, page buttons, a
 * title, one toggle per difficulty and a remove button. SetFriend then picks a difficulty, and
 * SelectDifficulty reloads the table. This class is the table's data source, so the rows come from
 * the friend's Ignored map. Selecting a row enables removal. RemoveIgnore unignores that song,
 * saves friend data, and then reselects a nearby row, moves to another difficulty, or raises
 * noIgnoredSongs when nothing is left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BeatSaberMarkupLanguage;
using HMUI;
using IPA.Utilities;
using SongCore;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Versus.DataAccess;
using Versus.Extensions;
using Versus.Misc;
using Versus.Models;
using Zenject;
using Object = UnityEngine.Object;

namespace Versus.UI.ViewControllers
{
    public class IgnoredSongsViewController : ViewController, TableView.IDataSource
    {
        [Inject] private FriendsData _friendsData;

        private Button _pageUpButton;
        private Button _pageDownButton;

        private TableView _ignoreListTableView;
        /// <summary>
        /// Template cell found among loaded objects; every row is built by instantiating it.
        /// </summary>
        private LevelListTableCell _ignoreListTableCellInstance;

        private TextMeshProUGUI _ignoreTitle;
        
        private Button _removeIgnoreButton;

        private FriendDetails _selectedFriend;
        /// <summary>
        /// Difficulty whose ignored songs the table lists; only SelectDifficulty assigns it.
        /// </summary>
        private BeatmapDifficulty _difficulty;

        /// <summary>
        /// Row index of the selected cell within the current difficulty's list; RemoveIgnore reads
        /// it and may clamp it.
        /// </summary>
        private int _selectedSong;

        /// <summary>
        /// Every BeatmapDifficulty value in ascending enum order, as Enum.GetValues returns them;
        /// it drives both the toggle layout and the default choice in SetFriend.
        /// </summary>
        private readonly BeatmapDifficulty[] diffs = Enum.GetValues(typeof(BeatmapDifficulty)).Cast<BeatmapDifficulty>().ToArray();

        internal Dictionary<BeatmapDifficulty, Button> _diffSelectionButtons = new Dictionary<BeatmapDifficulty, Button>();
        private Color defaultButtonBorderColor;

        /// <summary>
        /// Raised by RemoveIgnore once the friend's Ignored map has no entries left; the table is
        /// not reloaded in that case.
        /// </summary>
        public event Action noIgnoredSongs;

        protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
        {
            if (firstActivation && addedToHierarchy)
            {
                // First throws if no loaded cell is named LevelListTableCell, so the template must
                // exist before the first activation.
                _ignoreListTableCellInstance = Resources.FindObjectsOfTypeAll<LevelListTableCell>().First(x => x.name == "LevelListTableCell");

                var container = new GameObject("CustomListContainer", typeof(RectTransform)).transform as RectTransform;
                
                container.SetParent(base.rectTransform, false);
                GameObject gameObject = new GameObject("CustomTableView", new Type[]{typeof(RectTransform)});
                // The object stays inactive while components are added and their private fields
                // are filled by reflection, so the table and scroll view only wake up after the
                // viewport, content and empty preallocated cell groups are in place.
                gameObject.SetActive(false);
                gameObject.AddComponent<ScrollRect>();
                gameObject.AddComponent<Touchable>();
                gameObject.AddComponent<EventSystemListener>();
                ScrollView scrollView = gameObject.AddComponent<ScrollView>();
                _ignoreListTableView = gameObject.AddComponent<TableView>();
                gameObject.AddComponent<RectMask2D>();
                _ignoreListTableView.transform.SetParent(container, false);
                _ignoreListTableView.SetField("_preallocatedCells", new TableView.CellsGroup[0]);
                _ignoreListTableView.SetField("_isInitialized", false);
                _ignoreListTableView.SetField("_scrollView", scrollView);
                RectTransform viewport = new GameObject("Viewport").AddComponent<RectTransform>();
                viewport.SetParent(gameObject.GetComponent<RectTransform>(), false);
                gameObject.GetComponent<ScrollRect>().viewport = viewport;
                viewport.sizeDelta = new Vector2(70, 56);
                RectTransform content = new GameObject("Content").AddComponent<RectTransform>();
                content.SetParent(viewport, false);
                scrollView.SetField("_contentRectTransform", content);
                scrollView.SetField("_viewport", viewport);

                // The data source is set before any friend exists, which is why NumberOfCells
                // returns 0 without one.
                _ignoreListTableView.SetDataSource(this, true);
                _ignoreListTableView.LazyInit();
                gameObject.SetActive(true);
                (_ignoreListTableView.transform as RectTransform).sizeDelta = new Vector2(76, 56);
                (_ignoreListTableView.transform as RectTransform).anchoredPosition = new Vector2(-10, -3);
                _ignoreListTableView.didSelectCellWithIdxEvent += _ignoreListTableView_DidSelectRowEvent;

                // The page buttons scroll the ScrollView directly rather than going through the
                // TableView.
                _pageUpButton = container.CreateUIButton("VersusIgnoredSongPageUp", "PracticeButton",
                    new Vector2(0, 28.5f),
                    new Vector2(15, 7f), 
                    () => scrollView.PageUpButtonPressed(),"˄");
                
                _pageUpButton.RemoveButtonUnderline();

                _pageDownButton = container.CreateUIButton("VersusIgnoredSongPageDown","PracticeButton",
                    new Vector2(0, -34.5f), 
                    new Vector2(15, 7f),
                    () => scrollView.PageDownButtonPressed(),"˅");
                
                _pageDownButton.RemoveButtonUnderline();

                _ignoreTitle = BeatSaberUI.CreateText(container, "<b>Ignored Songs</b>", Vector2.zero);
                _ignoreTitle.fontSize = 5;
                _ignoreTitle.autoSizeTextContainer = true;
                _ignoreTitle.alignment = TextAlignmentOptions.Center;
                (_ignoreTitle.transform as RectTransform).SetAnchoredPosition(new Vector2(-10, 36));

                // Difficulty toggles stack downward from y = 30 in steps of 11: the first at 30,
                // the second at 19, the third at 8, and so on in enum order.
                float y = 30;

                foreach (BeatmapDifficulty diff in diffs)
                {
                    // Each lambda captures its own diff from the foreach, so every button selects
                    // its own difficulty.
                    var button = container.CreateBorderToggleButton("VersusDifficulty" + diff.ToString(), new Vector2(47, y), new Vector2(20, 10), () => SelectDifficulty(diff), Versus.Misc.Utilities.DifficultyToString(diff));
                    
                    button.SetToggleColor(Color.green);
                    
                    _diffSelectionButtons.Add(diff, button);
                    y -= 11;
                }

                _removeIgnoreButton = container.CreateIconButton("VersusFriendIgnoredRemove", "PracticeButton", new Vector2(49, -30), new Vector2(15, 10), RemoveIgnore, Base64Sprites.FriendUnignoreSongIcon);

                // Kept disabled until a row is selected, so RemoveIgnore only runs after a
                // selection has set _selectedSong.
                _removeIgnoreButton.interactable = false;

                // The first activation ends here without reloading; later activations only reload
                // the table for the current friend and difficulty.
                return;
            }

            _ignoreListTableView.ReloadData();
        }

        /// <summary>
        /// Must run after the first activation, because SelectDifficulty writes to the title and
        /// remove button built there. It picks the lowest enum-valued difficulty that has a key in
        /// Ignored; First throws if the friend has no ignored difficulty.
        /// </summary>
        public void SetFriend(FriendDetails friend)
        {
            _selectedFriend = friend;

            BeatmapDifficulty[] ignoredDiffs =_selectedFriend.Ignored.Keys.ToArray();
            
            SelectDifficulty(diffs.First(d => ignoredDiffs.Contains(d)));
        }    

        private void RemoveIgnore()
        {
            _removeIgnoreButton.interactable = false;
            // The list is read before UnignoreSong so that the stored index still points at the
            // song being removed.
            List<SongInfo> songs = _selectedFriend.IgnoredSongsForDifficulty(_difficulty);
            SongInfo song = songs[_selectedSong];
            Plugin.Log.Debug($"Removed {song.Hash} from {_selectedFriend.Name}'s ignored songs.");
            _selectedFriend.UnignoreSong(song, _difficulty);
            _friendsData.SaveFriends();
            
            // With no entries left the event fires and the method returns without touching the
            // table.
            if(_selectedFriend.Ignored.Count == 0)
            {
                noIgnoredSongs?.Invoke();
                return;
            }
            
            if (songs.Count >= 1)
            {
                // Keeps the selection inside the list: with Count 3 and _selectedSong 3, the index
                // becomes 2, and the table then reloads, centres that row and selects it.
                if (_selectedSong > songs.Count - 1)
                {
                    _selectedSong = songs.Count - 1;
                }

                _ignoreListTableView.ReloadData();
                _ignoreListTableView.ScrollToCellWithIdx(_selectedSong, TableView.ScrollPositionType.Center, false);
                _ignoreListTableView.SelectCellWithIdx(_selectedSong, true);
            }
            else
            {
                // With no songs left on this difficulty, it switches to the first remaining key of
                // Ignored in dictionary enumeration order, not enum order.
                BeatmapDifficulty[] ignoredDiffs =_selectedFriend.Ignored.Keys.ToArray();
                SelectDifficulty(ignoredDiffs.First());
            }
        }

        /// <summary>
        /// Each difficulty switch disables the remove button, because the previous row selection no
        /// longer applies, then refreshes the toggles and reloads the rows.
        /// </summary>
        private void SelectDifficulty(BeatmapDifficulty difficulty)
        {
            _difficulty = difficulty;
            _ignoreTitle.text = $"<b>Ignored songs on {Versus.Misc.Utilities.DifficultyToString(_difficulty)}</b>";
            _removeIgnoreButton.interactable = false;
            RefreshDifficultyButtons();
            _ignoreListTableView.ReloadData();
        }

        private void RefreshDifficultyButtons()
        {
            // A difficulty button is clickable and shown toggled on only when the friend has at
            // least one ignored song on that difficulty.
            foreach (KeyValuePair<BeatmapDifficulty,Button> button in _diffSelectionButtons)
            {
                var selectable =  _selectedFriend.IgnoredSongsForDifficulty(button.Key).Count > 0;
                button.Value.interactable = selectable ;
                button.Value.SetToggleState(selectable);
            }
        }

        public float CellSize()
        {
            return 8;
        }

        public int NumberOfCells()
        {
            // Zero rows before SetFriend, or when the current difficulty has no key in Ignored.
            if (_selectedFriend == null) return 0;
            if (!_selectedFriend.Ignored.ContainsKey(_difficulty)) return 0;
            var count = _selectedFriend.Ignored[_difficulty].Count();
            return count;
        }

        public TableCell CellForIdx(TableView tableView, int row)
        {
            // Each call clones the template and reads the row's SongInfo from Ignored by index.
            LevelListTableCell levelListTableCell = Instantiate(_ignoreListTableCellInstance);
            SongInfo song = _selectedFriend.Ignored[_difficulty][row];
            SetDataFromLevelAsync(levelListTableCell, song);
            return levelListTableCell;
        }

        /// <summary>
        /// As async void, everything before the await runs before CellForIdx returns, so the texts
        /// and removed parts are in place at once while the cover arrives later.
        /// </summary>
        private async void SetDataFromLevelAsync(LevelListTableCell cell, SongInfo song)
        {
            cell.reuseIdentifier = "VPIgnoredSongCell";
            TextMeshProUGUI songNameText = cell.GetField<TextMeshProUGUI, LevelListTableCell>("_songNameText");
            TextMeshProUGUI songAuthorText = cell.GetField<TextMeshProUGUI, LevelListTableCell>("_songAuthorText");
            songAuthorText.overflowMode = TextOverflowModes.Overflow; //keep credit there if it is too long
            Image coverImage = cell.GetField<Image, LevelListTableCell>("_coverImage");
            songNameText.text = song.SongName;
            songAuthorText.text = song.SongAuthor;
            // The duration, BPM, favourites badge and BPM icon are destroyed, leaving only name,
            // author and cover.
            Object.Destroy(cell.GetField<TextMeshProUGUI, LevelListTableCell>("_songDurationText"));
            Object.Destroy(cell.GetField<TextMeshProUGUI, LevelListTableCell>("_songBpmText"));
            Object.Destroy(cell.GetField<Image, LevelListTableCell>("_favoritesBadgeImage"));
            Object.Destroy(cell.GetComponentsInChildren<Image>().LastOrDefault((Image c) => string.Equals(c.name, "BpmIcon", StringComparison.OrdinalIgnoreCase)));

            // The cover is set only when SongCore finds an installed level with this hash;
            // otherwise the cell keeps whatever image the template had.
            var level = Loader.GetLevelByHash(song.Hash);

            if (level != null)
            {
                var coverSprite = await level.GetCoverImageAsync(CancellationToken.None);

                coverImage.sprite = coverSprite;
            }
        }

        private void _ignoreListTableView_DidSelectRowEvent(TableView view, int row)
        {
            // Stores the row for RemoveIgnore and enables its button.
            _selectedSong = row;
            _removeIgnoreButton.interactable = true;
        }
    }
}
