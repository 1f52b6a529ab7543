/*
 * Shows the songs held in IgnoredSongs.Songs in a scrollable table and lets the user unignore the
 * selected one. On first activation it builds the table view, the page buttons, the title and the
 * remove button by hand, and uses the game's LevelListTableCell as the template for each row;
 * later activations only reload the rows. The table pulls its rows through the IDataSource
 * methods, which index IgnoredSongs.Songs directly, so row numbers and list indexes are the same
 * thing. Selecting a row stores its index and enables the remove button. Removing a song raises
 * noIgnoredSongs once the list is empty.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using IPA.Utilities;
using HMUI;
using System.Linq;

using BeatSaberMarkupLanguage;

using Versus.DataAccess;
using Versus.Models;
using Versus.Extensions;

namespace Versus.UI.ViewControllers
{
    public class GlobalIgnoredSongsViewController : ViewController, TableView.IDataSource
    {
        private Button _pageUpButton;
        private Button _pageDownButton;
        private TableView _globalIgnoreListTableView;
        private LevelListTableCell _globalIgnoreListTableCellInstance;
        private TextMeshProUGUI _globalIgnoreTitle;
        private Button _removeGlobalIgnoreButton;
        /// <summary>
        /// Index into IgnoredSongs.Songs of the last selected row; it is only acted on while the
        /// remove button is interactable.
        /// </summary>
        private int _selectedSong;

        /// <summary>
        /// Raised by RemoveIgnore when a removal leaves the ignored list empty.
        /// </summary>
        public event System.Action noIgnoredSongs; 

        protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
        {
            if (firstActivation && addedToHierarchy)
            {
                // First throws if no loaded LevelListTableCell has this name. The found cell is
                // never shown itself; CellForIdx clones it for each row.
                _globalIgnoreListTableCellInstance = Resources.FindObjectsOfTypeAll<LevelListTableCell>().First(x => x.name == "LevelListTableCell");

                // Create the container
                RectTransform container = new GameObject("CustomListContainer", typeof(RectTransform)).transform as RectTransform;
                container.SetParent(rectTransform, false);
                GameObject go = new GameObject("CustomTableView", typeof(RectTransform));
                // The object stays inactive while its components and private fields are wired up,
                // and is activated only after LazyInit.
                go.SetActive(false);
                go.AddComponent<ScrollRect>();
                go.AddComponent<Touchable>();
                go.AddComponent<EventSystemListener>();
                ScrollView scrollView = go.AddComponent<ScrollView>();
                _globalIgnoreListTableView = go.AddComponent<TableView>();
                go.AddComponent<RectMask2D>();
                _globalIgnoreListTableView.transform.SetParent(container, false);
                // These private TableView and ScrollView fields are set by reflection; with no
                // preallocated cells and _isInitialized false, LazyInit runs its setup against the
                // scroll view, viewport and content assigned here.
                _globalIgnoreListTableView.SetField("_preallocatedCells", new TableView.CellsGroup[0]);
                _globalIgnoreListTableView.SetField("_isInitialized", false);
                _globalIgnoreListTableView.SetField("_scrollView", scrollView);
                RectTransform viewport = new GameObject("Viewport").AddComponent<RectTransform>();
                viewport.SetParent(go.GetComponent<RectTransform>(), false);
                go.GetComponent<ScrollRect>().viewport = viewport;
                viewport.sizeDelta = new Vector2(70, 56);
                RectTransform content = new GameObject("Content").AddComponent<RectTransform>();
                content.SetParent(viewport, false);
                scrollView.SetField("_contentRectTransform", content);
                scrollView.SetField("_viewport", viewport);

                // The data source is set before LazyInit so that the first load reads
                // NumberOfCells and CellForIdx from this controller.
                _globalIgnoreListTableView.SetDataSource(this, true);
                _globalIgnoreListTableView.LazyInit();
                go.SetActive(true);


                (_globalIgnoreListTableView.transform as RectTransform).sizeDelta = new Vector2(70, 56);
                (_globalIgnoreListTableView.transform as RectTransform).anchoredPosition = new Vector2(-10, -3);

                _globalIgnoreListTableView.didSelectCellWithIdxEvent += _ignoreListTableView_DidSelectRowEvent;

                _pageUpButton = container.CreateUIButton("VersusGlobalIgnoredListPageUp", "PracticeButton", new Vector2(0f,28.5f), new Vector2(15,7), () =>
                {
                    scrollView.PageUpButtonPressed();
                }, "˄");
                _pageUpButton.RemoveButtonUnderline();

                _pageDownButton = container.CreateUIButton("VersusGlobalIgnoredListPageDown", "PracticeButton", new Vector2(0f, -34.5f), new Vector2(15, 7), () =>
                {
                    scrollView.PageDownButtonPressed();
                }, "˅");
                _pageDownButton.RemoveButtonUnderline();  

                _globalIgnoreTitle = BeatSaberUI.CreateText(container, "<b>Globally Ignored Songs</b>", Vector2.zero);
                _globalIgnoreTitle.fontSize = 5f;
                _globalIgnoreTitle.autoSizeTextContainer = true;
                _globalIgnoreTitle.alignment = TextAlignmentOptions.Center;
                (_globalIgnoreTitle.transform as RectTransform).SetAnchoredPosition(new Vector2(-10, 36));

                _removeGlobalIgnoreButton = container.CreateIconButton(
                    "VersusGlobalIgnoreRemove",
                    "PracticeButton",
                    new Vector2(49f, -30f),
                    new Vector2(15f, 10f),
                    RemoveIgnore,
                    Base64Sprites.FriendUnignoreSongIcon);
                _removeGlobalIgnoreButton.interactable = false;
            }
            else
            {
                // The list may have changed since the last visit, so the rows are rebuilt and
                // removal stays disabled until a row is selected again.
                _globalIgnoreListTableView.ReloadData();
                _removeGlobalIgnoreButton.interactable = false;
            }
        }

        private void RemoveIgnore()
        {
            // Disabled first so that a second press cannot act on the same index before a new
            // selection.
            _removeGlobalIgnoreButton.interactable = false;
            var song = IgnoredSongs.Songs[_selectedSong];
            Plugin.Log.Debug($"Removed {song} from globally ignored songs.");
            IgnoredSongs.UnignoreSong(song);

            if (IgnoredSongs.Songs.Count == 0)
            {
                this.noIgnoredSongs?.Invoke();
            }
            else if (IgnoredSongs.Songs.Count >= 1)
            {
                // Keeps the selection in range after a removal. With 3 songs and index 2 removed,
                // the count becomes 2, so _selectedSong becomes 1 and the new last row is
                // selected.
                if (_selectedSong > IgnoredSongs.Songs.Count - 1)
                {
                    _selectedSong = IgnoredSongs.Songs.Count - 1;
                }
                _globalIgnoreListTableView.ReloadData();
                _globalIgnoreListTableView.ScrollToCellWithIdx(_selectedSong, TableView.ScrollPositionType.Center, false);
                // Passing true lets the table raise its selection event, so
                // _ignoreListTableView_DidSelectRowEvent stores the index and re-enables the
                // remove button.
                _globalIgnoreListTableView.SelectCellWithIdx(_selectedSong, true);
            }
        }

        /// <summary>
        /// Every row has the same fixed height of 8 units.
        /// </summary>
        public float CellSize()
        {
            return 8.0f;
        }

        public int NumberOfCells()
        {
            return IgnoredSongs.Songs.Count;
        }

        public TableCell CellForIdx(TableView tableView, int row)
        {
            // Each call clones the template. The reuse identifier is assigned afterwards in
            // SetDataFromLevelAsync.
            var cell = Instantiate(_globalIgnoreListTableCellInstance);
           
            var song = IgnoredSongs.Songs[row];
            // async void means the cell is returned right away. The texts are filled in before the
            // first await, and the cover sprite arrives later.
            SetDataFromLevelAsync(cell, song);

            return cell;
        }

        private async void SetDataFromLevelAsync(LevelListTableCell cell, SongInfo song)
        {
            cell.reuseIdentifier = "VersusGlobalIgnoredSongCell";

            cell.SetField("_notOwned", false);

            var songNameText = cell.GetField<TextMeshProUGUI, LevelListTableCell>("_songNameText");
            var songAuthorText = cell.GetField<TextMeshProUGUI, LevelListTableCell>("_songAuthorText");
            songAuthorText.overflowMode = TextOverflowModes.Overflow;

            var image = cell.GetField<Image, LevelListTableCell>("_coverImage");

            songNameText.text = song.SongName;
            songAuthorText.text = song.SongAuthor;

            // Duration, BPM, the favorites badge and the BPM icon are destroyed, so the row keeps
            // only the name, the author and the cover.
            UnityEngine.Object.Destroy(cell.GetField<TextMeshProUGUI, LevelListTableCell>("_songDurationText"));
            UnityEngine.Object.Destroy(cell.GetField<TextMeshProUGUI, LevelListTableCell>("_songBpmText"));

            UnityEngine.Object.Destroy(cell.GetField<Image, LevelListTableCell>("_favoritesBadgeImage"));
            // Finds the child image named BpmIcon, ignoring case, and takes the last match.
            UnityEngine.Object.Destroy(cell.GetComponentsInChildren<Image>().LastOrDefault(c => string.Equals(c.name, "BpmIcon", System.StringComparison.OrdinalIgnoreCase)));

            // If no loaded level has this hash, the cell keeps the cover image it was cloned with.
            var level = SongCore.Loader.GetLevelByHash(song.Hash);
            if (level != null)
            {
                var cover = await level.GetCoverImageAsync(System.Threading.CancellationToken.None);
                image.sprite = cover;
            }
        }

        private void _ignoreListTableView_DidSelectRowEvent(TableView view, int row)
        {
            _selectedSong = row;
            _removeGlobalIgnoreButton.interactable = true;
        }
    }
}
