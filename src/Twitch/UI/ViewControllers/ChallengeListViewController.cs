/*
 * Builds a scrolling table of pending Twitch challenges by hand from a new TableView and
 * ScrollView, and serves as its data source over _twitchChallenge.Challenges. Each row is a clone
 * of the game's level list cell. The cell is filled asynchronously with the song name, author,
 * duration, the song key in the BPM slot, a cover from cache, local files or a download, and a
 * hover hint. A row selection is mapped back to its challenge and raised through didSelectRow.
 * Page buttons scroll the list, and a toggle flips whether challenges are accepted and announces
 * the new state in chat.
 */
namespace Versus.Twitch.UI.ViewControllers
{
    using BeatSaberMarkupLanguage;
    using HMUI;
    using IPA.Utilities;
    using ModestTree;
    using SongCore;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading;

    using TMPro;

    using UnityEngine;
    using UnityEngine.UI;

    using Versus.Enums;
    using Versus.Extensions;
    using Versus.Misc;
    using Versus.Twitch.Models;
    using Versus.UI;
    using Versus.VersusRepo;

    using Zenject;

    public class ChallengeListViewController : ViewController, TableView.IDataSource
    {
        [Inject] private Settings _settings;
        [Inject] private VersusApi _versusApi;
        [Inject] private TwitchChallenge _twitchChallenge;

        private Button _pageUpButton;
        private Button _pageDownButton;
        private Button _toggleChallenges;

        private TableView _challengeListTableView;
        private ScrollView _scrollView;
        /// <summary>
        /// Static, so the last selection is shared by every instance and kept after this view is
        /// rebuilt. It is updated on each row selection.
        /// </summary>
        private static ChallengeModel _lastSelectedChallenge;
        private static int _lastSelected = -1;

        private LevelListTableCell _challengeListTableCellInstance;

        public event Action<ChallengeModel> didSelectRow;

        /// <summary>
        /// The first activation that adds this view builds the table and buttons. Later activations
        /// only reload data. Both then clear the selection, scroll to the top when there are
        /// challenges, and refresh the toggle.
        /// </summary>
        protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
        {
            if (firstActivation && addedToHierarchy)
            {
                // Template for every row. First throws if no cell with this name is loaded.
                this._challengeListTableCellInstance = Resources
                    .FindObjectsOfTypeAll<LevelListTableCell>().First(x => x.name == "LevelListTableCell");

                var customListContainer = new GameObject("CustomListContainer", typeof(RectTransform)).transform as RectTransform;
                customListContainer.SetParent(rectTransform, false);

                // The object stays inactive while components are added and private fields are set,
                // and is activated once the table is initialized.
                var go = new GameObject("CustomTableView", typeof(RectTransform));
                go.SetActive(false);
                go.AddComponent<ScrollRect>();
                go.AddComponent<Touchable>();
                go.AddComponent<EventSystemListener>();
                this._scrollView = go.AddComponent<ScrollView>();
                this._challengeListTableView = go.AddComponent<TableView>();
                go.AddComponent<RectMask2D>();

                this._challengeListTableView.transform.SetParent(customListContainer, false);

                // Sets the table's private state through reflection: no preallocated cells, not
                // yet initialized, and linked to the new scroll view. LazyInit below then
                // initializes it.
                this._challengeListTableView.SetField("_preallocatedCells", new TableView.CellsGroup[0]);
                this._challengeListTableView.SetField("_isInitialized", false);
                this._challengeListTableView.SetField("_scrollView", this._scrollView);

                var viewport = new GameObject("Viewport").AddComponent<RectTransform>();
                viewport.SetParent(go.GetComponent<RectTransform>(), false);
                go.GetComponent<ScrollRect>().viewport = viewport;

                // The viewport and the table share a size of 70×56, which holds 7 rows of 8.
                viewport.sizeDelta = new Vector2(70f, 56f);

                var content = new GameObject("Content").AddComponent<RectTransform>();
                content.SetParent(viewport, false);

                this._scrollView.SetField("_contentRectTransform", content);
                this._scrollView.SetField("_viewport", viewport);

                // required for the tableview to behave properly
                this._challengeListTableView.SetDataSource(this, true);
                this._challengeListTableView.LazyInit();

                go.SetActive(true);

                (this._challengeListTableView.transform as RectTransform).sizeDelta = new Vector2(70f, 56f);
                this._challengeListTableView.didSelectCellWithIdxEvent += this._challengeListTableView_didSelectCellWithIdxEvent;

                // Centred horizontally, stretched to full height, and 80 units wide.
                this.rectTransform.anchorMin = new Vector2(0.5f, 0f);
                this.rectTransform.anchorMax = new Vector2(0.5f, 1f);
                this.rectTransform.sizeDelta = new Vector2(80f, 0f);

                // The page buttons sit 31.5 units above and below the list centre and scroll one
                // page each.
                this._pageUpButton = customListContainer.CreateUIButton("VersusChallengesPageUp", "PracticeButton", new Vector2(0f, 31.5f), new Vector2(15f, 7f),
                    () => { this._scrollView.PageUpButtonPressed(); }, "˄");
                this._pageUpButton.RemoveButtonUnderline();

                this._pageDownButton = customListContainer.CreateUIButton("VersusChallengesPageDown", "PracticeButton", new Vector2(0f, -31.5f), new Vector2(15f, 7f),
                    () => { this._scrollView.PageDownButtonPressed(); }, "˅");
                this._pageDownButton.RemoveButtonUnderline();

                // Placed 39 units up, above the page-up button. Each press flips the accept
                // setting, posts the matching "open" or "closed" string through DynamicText to
                // chat, then recomputes the label and colour.
                _toggleChallenges = customListContainer.CreateUIButton("VersusChallengesToggle", "PracticeButton", new Vector2(0f, 39f), new Vector2(22f, 6f),
                    () =>
                    {
                        _settings.ChallengesOpen = !_settings.ChallengesOpen;
                        if (_settings.ChallengesOpen)
                        {
                            var text = DynamicText.Parse(Plugin.strings["open"]);
                            this._twitchChallenge.SendChatMessage(text);
                        }
                        else
                        {
                            var text = DynamicText.Parse(Plugin.strings["closed"]);
                            this._twitchChallenge.SendChatMessage(text);
                        }
                        this.RefreshToggleButtons();
                    }, _settings.ChallengesOpen ? "Accepting" : "Refusing");
                _toggleChallenges.SetButtonTextSize(3f);
                _toggleChallenges.AddHintText("Accept/Refuse Challenges");
            }
            else
            {
                this._challengeListTableView.ReloadData();
            }

            // Runs on every activation, so no row stays highlighted from a previous visit.
            this._challengeListTableView.ClearSelection();

            if (this._twitchChallenge.Challenges.Count > 0)
            {
                this._challengeListTableView.ScrollToCellWithIdx(0, TableView.ScrollPositionType.Beginning, false);
            }

            this.RefreshToggleButtons();
        }

        /// <summary>
        /// Reads Plugin.cfg.ChallengesOpen and shows a green "Accepting" or a red "Refusing".
        /// </summary>
        public void RefreshToggleButtons()
        {
            this._toggleChallenges.SetButtonText(Plugin.cfg.ChallengesOpen ? "Accepting" : "Refusing");
            this._toggleChallenges.SetButtonUnderlineColor(Plugin.cfg.ChallengesOpen ? Color.green : Color.red);
        }

        /// <summary>
        /// The row index goes straight into ElementAt, so table order is the enumeration order of
        /// Challenges.
        /// </summary>
        private void _challengeListTableView_didSelectCellWithIdxEvent(TableView view, int row)
        {
            _lastSelected = row;
            _lastSelectedChallenge = this._twitchChallenge.Challenges.ElementAt(_lastSelected);
            didSelectRow?.Invoke(_lastSelectedChallenge);
        }

        /// <summary>
        /// Returns before the first activation, when the table does not exist yet.
        /// </summary>
        public void Refresh()
        {
            if (this._challengeListTableView == null)
            {
                return;
            }

            this._challengeListTableView.ReloadData();
            this._challengeListTableView.ClearSelection();

            // Auto scroll to first
            if (this._scrollView != null && this._twitchChallenge.Challenges.Count == 1)
            {
                // Scrolls to the top only when exactly one challenge remains. With more, the
                // scroll position is kept.
                this._challengeListTableView.ScrollToCellWithIdx(0, TableView.ScrollPositionType.Beginning, false);
                this._challengeListTableView.ClearSelection();
            }
        }

        /// <summary>
        /// Every row is 8 units high. With the 56-unit viewport, 7 rows are visible at once.
        /// </summary>
        public float CellSize()
        {
            return 8f;
        }

        public int NumberOfCells()
        {
            return this._twitchChallenge.Challenges.Count;
        }

        /// <summary>
        /// A fresh clone is made for each call. SetDataFromLevelAsync is async void, so the cell is
        /// returned before its cover and hint are filled in.
        /// </summary>
        public TableCell CellForIdx(TableView tableView, int row)
        {
            LevelListTableCell levelListTableCell = Instantiate(this._challengeListTableCellInstance);
            ChallengeModel challenge = this._twitchChallenge.Challenges.ElementAt(row);
            this.SetDataFromLevelAsync(levelListTableCell, challenge);

            return levelListTableCell;
        }

        /// <summary> Sets the data for a cell to use from a ChallengeModel. </summary>
        /// <param name="cell"> The cell the data is for. </param>
        /// <param name="challenge"> The challenge shown in the cell. </param>
        /// <returns> Waits for the cover image to be loaded, and then sets the cover image of <paramref name="cell"/>. </returns>
        private async void SetDataFromLevelAsync(LevelListTableCell cell, ChallengeModel challenge)
        {
            // The cell is marked as owned and given this list's reuse identifier.
            cell.reuseIdentifier = "TwitchChallengeCell";
            cell.SetField("_notOwned", false);

            // Get references to UI components
            TextMeshProUGUI songNameText = cell.GetField<TextMeshProUGUI, LevelListTableCell>("_songNameText");
            TextMeshProUGUI songAuthorText = cell.GetField<TextMeshProUGUI, LevelListTableCell>("_songAuthorText");
            TextMeshProUGUI bpmText = cell.GetField<TextMeshProUGUI, LevelListTableCell>("_songBpmText");
            TextMeshProUGUI songDuration = cell.GetField<TextMeshProUGUI, LevelListTableCell>("_songDurationText");

            // Handle BpmIcon cleanup
            var bpmIcon = cell.GetComponentsInChildren<Image>()
                .Where(c => string.Equals(c.name, "BpmIcon", StringComparison.OrdinalIgnoreCase))
                .LastOrDefault();
            if (bpmIcon != null)
            {
                Destroy(bpmIcon);
            }

            // Set text content
            songNameText.text = challenge.SongName;
            songAuthorText.text = challenge.Author;
            songDuration.text = challenge.Duration;
            bpmText.text = challenge.SongKey;

            // Show the song key in place of the BPM
            var bpmRect = bpmText.transform as RectTransform;
            // The BPM text is moved and widened by 15 units to fit the song key, and the
            // favourites badge is hidden.
            bpmRect.anchoredPosition = new Vector2(-2.5f, -1.8f);
            bpmRect.sizeDelta += new Vector2(15f, 0f);
            cell.GetField<Image, LevelListTableCell>("_favoritesBadgeImage").enabled = false;

            // The hover hint is built only after the cover step finishes.
            await this.LoadCoverImage(cell, challenge);

            // Create combined hint text
            string formattedNewline = Environment.NewLine;
            StringBuilder combinedHintText = new StringBuilder();

            // Add challenge info
            combinedHintText.Append($"Challenged by {challenge.Username}{formattedNewline}");
            combinedHintText.Append($"Difficulty {Misc.Utilities.DifficultyToString(challenge.Difficulty)}{formattedNewline}");

            if (challenge.GameMode != GameMode.Standard)
            {
                combinedHintText.Append($"{challenge.GameMode}{formattedNewline}");
            }

            // With Score 812,345 against TwitchUserScore 800,000, this reads "Losing by 12,345
            // points!". A score of 0 or below shows "No score posted".
            if (challenge.Score > 0)
            {
                combinedHintText.Append($"Losing by {challenge.PointDiff:#,###,##0} points!{formattedNewline}");
            }
            else
            {
                combinedHintText.Append($"No score posted{formattedNewline}");
            }
            // The request time uses DateTime's default formatting at 60% text size.
            combinedHintText.Append($"{formattedNewline}<size=60%>Requested At: {challenge.RequestedAt}</size>");

            // Add the combined text as hint
            cell.AddHintText(combinedHintText.ToString());
        }

        /// <summary>
        /// Sources are tried in order: the shared sprite cache keyed by the uppercased hash, then
        /// the SongCore level, then a download from CoverUrl. TryAdd keeps any sprite already
        /// cached under that hash. If the download returns null, the cell keeps its template cover.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCoverImage(LevelListTableCell cell, ChallengeModel challenge)
        {
            Image coverImage = cell.GetField<Image, LevelListTableCell>("_coverImage");

            // Check if we already have the sprite cached
            if (this._twitchChallenge.SongSprites.TryGetValue(challenge.Hash.ToUpper(), out Sprite cachedSprite))
            {
                coverImage.sprite = cachedSprite;
                return;
            }

            // Try to get cover from local levels first
            CustomPreviewBeatmapLevel customLevel = Loader.GetLevelByHash(challenge.Hash.ToUpper());
            if (customLevel != null)
            {
                Sprite sprite = await customLevel.GetCoverImageAsync(CancellationToken.None);
                coverImage.sprite = sprite;
                this._twitchChallenge.SongSprites.TryAdd(challenge.Hash.ToUpper(), sprite);
                return;
            }

            // Fallback to downloading cover from URL
            byte[] imgBytes = await this._versusApi.GetSongCover(challenge.CoverUrl);
            if (imgBytes != null)
            {
                // The 2×2 texture is a placeholder, and LoadImage resizes it to the decoded image.
                Texture2D tex = new Texture2D(2, 2);
                ImageConversion.LoadImage(tex, imgBytes);
                Sprite sprite = Base64Sprites.Texture2DToSprite(tex);
                this._twitchChallenge.SongSprites.TryAdd(challenge.Hash.ToUpper(), sprite);
                coverImage.sprite = sprite;
            }
        }
    }
}
