/*
 * Shows the detail panel for one selected friend entry: avatar and name, favourite and hide
 * toggles, three dropdowns that edit the friend's playlist setting for each game mode and
 * difficulty, and buttons that generate or delete that friend's playlist files. DidActivate builds
 * the fixed widgets once, and SetFriend uses ClearScreen to remove the per-friend widgets before
 * rebuilding them. Dropdown and toggle callbacks write straight into the selected FriendDetails
 * and set _friendsData.Dirty. Generating fetches comparison data from VersusApi, then writes
 * playlists through an HMTask, with SetButtonState locking the controls until the finish callback
 * unlocks them.
 */
using BeatSaberMarkupLanguage;
using HMUI;
using IPA.Utilities;
using System.Collections;
using UnityEngine.UI;
using UnityEngine;
using Zenject;
using Versus.DataAccess;
using TMPro;
using System;
using Versus.Models;
using Versus.VersusRepo;
using Versus.Enums;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Versus.Extensions;
using Versus.Misc;
using Steamworks;
using Versus.VersusRepo.Models;
using Utilities = Versus.Misc.Utilities;

namespace Versus.UI.ViewControllers
{
    /// <summary>
    /// Right-hand panel controller; most of its per-friend state hangs off _selectedFriend, which
    /// the toggle handlers, dropdown handlers and generation code all read, so none of them may run
    /// before SetFriend has assigned a friend.
    /// </summary>
    public class FriendDetailViewController : ViewController
    {
        #region DI
        /// <summary>
        /// Zenject fills these on injection; the null initialisers only keep the compiler quiet
        /// about never-assigned fields.
        /// </summary>
        [Inject] private FriendsData _friendsData = null;
        [Inject] private PlayerInformation _playerInformation = null;
        [Inject] private VersusApi _versusApi = null;
        #endregion
        #region Components
        /// <summary>
        /// Copy of rectTransform taken in DidActivate, used as the parent for the texts created
        /// later with BeatSaberUI.CreateText.
        /// </summary>
        private RectTransform rect;

        private TextMeshProUGUI _notUsingMod;
        private Toggle _favouriteToggle;
        private Toggle _hiddenToggle;
        private Image _friendImage;
        private TextMeshProUGUI _friendName;
        private TextMeshProUGUI _helpText;
        /// <summary>
        /// The running "Generating" text coroutine, kept so it can be stopped from
        /// StopMessageEnumerator or DidDeactivate.
        /// </summary>
        private IEnumerator MessageEnumerator;
        private TextMeshProUGUI _generatingText;
        private TextMeshProUGUI _generatingResultText;
        private Button _generateButton;
        private Button _deleteButton;

        GameObject DropDownGameMode, DropDownDifficulty, DropDownDifficultySetting;
        HMUI.HoverHint DropDownDifficultySettingHoverHint;
        #endregion
        #region Events
        public event Action favouriteButtonPressed;
        public event Action hideButtonPressed;
        public event Action generateStarted;
        public event Action generateFinished;
        #endregion
        #region Members
        private FriendDetails _selectedFriend;
        /// <summary>
        /// Public flag that is true from the start of GeneratePlaylistsAsync until the finish
        /// callback clears it.
        /// </summary>
        public bool Generating = false;
        /// <summary>
        /// Non-null while a generation job is queued or running; GeneratePlaylists checks it, and
        /// finishedGeneratingAction resets it.
        /// </summary>
        HMTask _generateTask;

        /// <summary>
        /// Current choices in the game mode and difficulty dropdowns, together selecting which
        /// stored setting the third dropdown edits.
        /// </summary>
        GameMode _selectedGameMode;
        BeatmapDifficulty _selectedDifficulty;

        /// <summary>
        /// Dropdown labels for the setting values; the chosen index is cast straight to
        /// DifficultySetting in SetSetting, so these five entries must stay in the enum's numeric
        /// order, e.g. picking "INCL NEW" stores (DifficultySetting)3.
        /// </summary>
        readonly List<string> PlaylistSettingWording = new List<string> { "HECK NO", "HELL YES", "NEW ONLY", "INCL NEW", "+NEW SEP" };
        /// <summary>
        /// Hover texts indexed in parallel with PlaylistSettingWording, by the same setting index.
        /// </summary>
        readonly List<string> PlaylistSettingHintText = new List<string> { "This difficulty is ignored for generating playlists",
                                                                                    "Create a playlist for this difficulty of songs we've both played",
                                                                                    "Create a playlist of only songs I have not played",
                                                                                    "Create a single playlist of songs we've both played and I have not played",
                                                                                    "Create seperate playlists for songs we've both played and songs I have not played."};
        /// <summary>
        /// Only Standard and Golf are offered; Enum.GetValues returns them in ascending value
        /// order, and a dropdown index maps straight into this list.
        /// </summary>
        readonly List<GameMode> _gameModes = ((GameMode[])Enum.GetValues(typeof(GameMode))).Where(gm => gm == GameMode.Standard || gm == GameMode.Golf).ToList();
        /// <summary>
        /// Every BeatmapDifficulty value in ascending order; DifficultySelected indexes this list
        /// with the dropdown index, so the dropdown items are built from it in the same order.
        /// </summary>
        readonly List<BeatmapDifficulty> _difficulties = ((BeatmapDifficulty[])Enum.GetValues(typeof(BeatmapDifficulty))).ToList();
        #endregion
        /// <summary>
        /// Builds the fixed widgets only on the first activation; later activations only refresh
        /// rect.
        /// </summary>
        protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
        {
            rect = rectTransform;
            if (firstActivation)
            {
                // Centred horizontally, stretched over the full height, 70 units wide.
                rectTransform.anchorMin = new Vector2(0.5f, 0);
                rectTransform.anchorMax = new Vector2(0.5f, 1);
                rectTransform.sizeDelta = new Vector2(70, 0);

                // Clones the game's last loaded toggle named "FavoriteToggle", so it keeps the
                // game's look; Last throws if no such toggle is loaded.
                _favouriteToggle = UnityEngine.Object.Instantiate(Resources.FindObjectsOfTypeAll<Toggle>().Last(x => x.name == "FavoriteToggle"), rectTransform, false);
                _favouriteToggle.name = "VersusFriendFavouriteToggle";
                ((RectTransform)_favouriteToggle.transform).anchoredPosition = new Vector2(-42, -9.5f);
                ((RectTransform)_favouriteToggle.transform).sizeDelta = new Vector2(10, 14);
                // The handler reads _selectedFriend, so the toggle must not change before
                // SetFriend has assigned one; SetTopButtonIcons then greys out the hide toggle
                // while the friend is a favourite.
                new ToggleBinder().AddBinding(_favouriteToggle, (value) =>
                {
                    Plugin.Log.Debug($"Toggling favourite {_selectedFriend.Name}");
                    _selectedFriend.Favourite = value;
                    _friendsData.Dirty = true;
                    SetTopButtonIcons();
                    favouriteButtonPressed?.Invoke();
                });

                // A second clone of the same favourite toggle, given different icons below to act
                // as the hide switch.
                _hiddenToggle = UnityEngine.Object.Instantiate(Resources.FindObjectsOfTypeAll<Toggle>().Last(x => x.name == "FavoriteToggle"), rectTransform, false);
                _hiddenToggle.name = "VersusFriendHiddenToggle";
                ((RectTransform)_hiddenToggle.transform).anchoredPosition = new Vector2(-35, -9.5f);
                ((RectTransform)_hiddenToggle.transform).sizeDelta = new Vector2(10, 14);
                // Unchecked state shows the show icon, checked state shows the hide icon.
                _hiddenToggle.transform.Find("Placeholder").GetComponentInChildren<ImageView>().sprite = Base64Sprites.ShowIcon;
                _hiddenToggle.transform.Find("Checkmark").GetComponentInChildren<ImageView>().sprite = Base64Sprites.HideIcon;
                // Mirrors the favourite handler: stores Hide on the friend, marks the data dirty
                // and re-applies the favourite/hide lockout.
                new ToggleBinder().AddBinding(_hiddenToggle, (value) =>
                {
                    Plugin.Log.Debug($"Hiding friend {_selectedFriend.Name}.");
                    _selectedFriend.Hide = value;
                    SetTopButtonIcons();
                    _friendsData.Dirty = true;
                    hideButtonPressed?.Invoke();
                });

                // Generate sits at the bottom centre; delete is a small icon button 25 units to
                // its right.
                _generateButton = this.CreateUIButton("VersusFriendsGenerate", "ActionButton", new Vector2(0, -30f), new Vector2(35, 10), GeneratePlaylists, "Generate");
                _generateButton.AddHintText("Generate playlists, duh");
                _deleteButton = rectTransform.CreateIconButton("VersusFriendsDelete", "PracticeButton", new Vector2(25f, -30f), new Vector2(10f, 10f), DeletePlaylists, Base64Sprites.DeleteIcon);
                _deleteButton.AddHintText("Delete generated playlists");
                // The image is kept inactive while it is parented and sized, then switched on once
                // fully set up.
                _friendImage = new GameObject("VersusFriendDetailIcon", typeof(RectTransform)).AddComponent<Image>();
                _friendImage.gameObject.SetActive(false);
                _friendImage.rectTransform.SetParent(rectTransform, false);
                _friendImage.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                _friendImage.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                _friendImage.rectTransform.sizeDelta = new Vector2(15f, 15f);
                _friendImage.rectTransform.anchoredPosition = new Vector2(-28f, 27f);
                _friendImage.preserveAspect = true;
                _friendImage.useSpriteMesh = true;
                _friendImage.material = new Material(Resources.FindObjectsOfTypeAll<Material>().First(m => m.name == "UINoGlow")); // Remove UIFancyGlow from icon
                _friendImage.gameObject.SetActive(true);

                // Name label; its text is filled in per friend by SetFriend.
                _friendName = rectTransform.NewText("Placeholder", 6, false, TextAlignmentOptions.Left, new Vector2(40f, 8f), new Vector2(1, 30));
                _friendName.name = "VersusFriendDetailName";

                // No friend is selected yet, so generate and delete stay hidden until SetFriend
                // shows them.
                SetButtonsActive(false);
            }
        }
        /// <summary>
        /// Stops the text animation so it does not keep running while the view is inactive.
        /// </summary>
        protected override void DidDeactivate(bool removedFromHierarchy, bool screenSystemDisabling)
        {
            if (MessageEnumerator != null)
            {
                StopCoroutine(MessageEnumerator);
                MessageEnumerator = null;
            }

            base.DidDeactivate(removedFromHierarchy, screenSystemDisabling);
        }
        /// <summary>
        /// Removes every widget SetFriend creates per friend and drops the selection; Unity's
        /// Destroy accepts null, so the dropdowns need no checks on the first call.
        /// </summary>
        private void ClearScreen()
        {
            _selectedFriend = null;
            Destroy(DropDownGameMode);
            Destroy(DropDownDifficulty);
            Destroy(DropDownDifficultySetting);

            if (_helpText != null)
            {
                Destroy(_helpText.gameObject);
            }
            if (_generatingText != null)
            {
                Destroy(_generatingText.gameObject);
            }
            if (_generatingResultText != null)
            {
                Destroy(_generatingResultText.gameObject);
            }
            if (_notUsingMod != null)
            {
                Destroy(_notUsingMod.gameObject);
                _notUsingMod = null;
            }
        }

        /// <summary>
        /// Must be called after _selectedFriend is set, since the message embeds the friend's name;
        /// it also hides generate and delete because there is nothing to compare.
        /// </summary>
        public void ShowNotUsingModScreen()
        {
            _notUsingMod = BeatSaberUI.CreateText(rect, "<color=#00c0ff>" + _selectedFriend.Name + "</color>\nIs missing out!\nThey're not using\n<color=#00c0ff>Versus Playlist</color>", Vector2.zero);
            _notUsingMod.fontSize = 6;
            _notUsingMod.alignment = TextAlignmentOptions.Center;
            _notUsingMod.autoSizeTextContainer = true;
            _notUsingMod.rectTransform.SetAnchoredPosition(new Vector2(0, 0));
            SetButtonsActive(false);
        }

        /// <summary>
        /// Rebuilds the panel for a new friend; passing the same instance again does nothing.
        /// </summary>
        public void SetFriend(FriendDetails friend)
        {
            if (_selectedFriend == friend)
            {
                return;
            }

            // Toggles are shown first; SetTopButtonIcons below hides them again for the SteamId 42
            // entry.
            _favouriteToggle.gameObject.SetActive(true);
            _hiddenToggle.gameObject.SetActive(true);
            // ClearScreen nulls _selectedFriend, so the new friend is assigned only after it.
            ClearScreen();
            _selectedFriend = friend;
            SetTopButtonIcons();
            // Setting isOn can raise the toggles' change handlers, which dereference
            // _selectedFriend, so this comes after the assignment.
            _favouriteToggle.isOn = _selectedFriend.Favourite;
            _hiddenToggle.isOn = _selectedFriend.Hide;

            // Friends without the mod get only the message screen; no dropdowns are created for
            // them, so SetButtonState must not be called for such a friend.
            if (!friend.Exists)
            {
                ShowNotUsingModScreen();
                return;
            }

            // Fills gaps so every offered mode has a dictionary and every difficulty in it has a
            // setting, defaulting to No; GetSetting and generation then find a key for each pair.
            foreach (GameMode mode in _gameModes)
            {
                if (!_selectedFriend.ModeSettings.ContainsKey(mode))
                {
                    _selectedFriend.ModeSettings.Add(mode, new Dictionary<BeatmapDifficulty, DifficultySetting>());
                }

                Dictionary<BeatmapDifficulty, DifficultySetting> modeSettings = _selectedFriend.ModeSettings[mode];
                foreach (BeatmapDifficulty diff in _difficulties)
                {
                    if (!modeSettings.ContainsKey(diff))
                    {
                        modeSettings.Add(diff, DifficultySetting.No);
                    }
                }
            }

            // Each dropdown is built from the same list its callback indexes, so a selected index
            // maps straight back to a GameMode, difficulty or setting value.
            DropDownGameMode = Elements.DropDownList.Create(transform, "Game Mode", _gameModes.Cast<object>().ToList(), GameModeSelected);
            (DropDownGameMode.transform as RectTransform).anchoredPosition = new Vector2(0.15f, -22f);

            DropDownDifficulty = Elements.DropDownList.Create(transform, "Difficulty", _difficulties.Select(Utilities.DifficultyToString).Cast<object>().ToList(), DifficultySelected);
            (DropDownDifficulty.transform as RectTransform).anchoredPosition = new Vector2(0.15f, -29f);

            // The setting dropdown's handler writes to the pair picked in the two dropdowns above
            // it.
            DropDownDifficultySetting = Elements.DropDownList.Create(transform, "Setting", PlaylistSettingWording.Cast<object>().ToList(), DifficultySettingSelected);
            (DropDownDifficultySetting.transform as RectTransform).anchoredPosition = new Vector2(0.15f, -36f);
            Elements.DropDownList difficultySettingList = DropDownDifficultySetting.GetComponentInChildren<Elements.DropDownList>();
            // Keeps the hint so the setting handlers can swap its text; it starts on entry 0 until
            // RefreshDifficultySetting sets the real one.
            DropDownDifficultySettingHoverHint = ((RectTransform)difficultySettingList.dropdown.transform).AddHintText(PlaylistSettingHintText[0]);

            // Both status texts share a position and start hidden; generation shows one at a time.
            _generatingText = BeatSaberUI.CreateText(rect, "Generating", new Vector2(0, -21.5f));
            _generatingText.name = "VersusFriendsGeneratingText";
            _generatingText.alignment = TextAlignmentOptions.Center;
            _generatingText.fontSize = 4;
            _generatingText.gameObject.SetActive(false);

            _generatingResultText = BeatSaberUI.CreateText(rect, "Result", new Vector2(0, -21.5f));
            _generatingResultText.name = "VersusFriendsGeneratingResultText";
            _generatingResultText.alignment = TextAlignmentOptions.Center;
            _generatingResultText.fontSize = 4;
            _generatingResultText.gameObject.SetActive(false);

            _helpText = BeatSaberUI.CreateText(rect, "Be sure to configure your settings using the dropdowns above!", new Vector2(0, -10f));
            _helpText.enableWordWrapping = true;
            _helpText.name = "VersusFriendsHelpText";
            _helpText.alignment = TextAlignmentOptions.Center;
            _helpText.fontSize = 4;
            _helpText.gameObject.SetActive(true);

            // Select first game mode
            _selectedGameMode = GameMode.Standard;
            // These track the dropdown selections and are overwritten by GameModeSelected and
            // DifficultySelected. The setting dropdown shows the stored setting for this pair.
            _selectedDifficulty = BeatmapDifficulty.Easy;
            // Sets the setting dropdown and its hint to the value stored for the initial mode and
            // difficulty.
            RefreshDifficultySetting();

            // The entry with SteamId 42 is shown as "All" with the mod icon; others get their own
            // name and avatar.
            if (_selectedFriend.SteamId != 42)
            {
                _friendName.text = _selectedFriend.Name;
                _friendImage.sprite = null;
                // The sprite was cleared first, so a friend with no avatar, or one that fails to
                // convert, shows no picture rather than the previous friend's.
                if (_selectedFriend.HasAvatar)
                {
                    Sprite avatar = _selectedFriend.AvatarToSprite();
                    if (avatar != null)
                    {
                        _friendImage.sprite = avatar;
                    }
                }
            }
            else
            {
                _friendName.text = "All";
                _friendImage.sprite = Base64Sprites.Texture2DToSprite(Base64Sprites.VersusModIcon);
            }
            SetButtonsActive(true);
        }

        /// <summary>
        /// Changing mode or difficulty only re-reads the stored setting into the third dropdown;
        /// nothing is written.
        /// </summary>
        void GameModeSelected(int idx)
        {
            _selectedGameMode = _gameModes[idx];
            RefreshDifficultySetting();
        }
        void DifficultySelected(int idx)
        {
            _selectedDifficulty = _difficulties[idx];
            RefreshDifficultySetting();
        }
        /// <summary>
        /// The only path that changes a stored setting from the UI; the index is also used to pick
        /// the matching hint.
        /// </summary>
        void DifficultySettingSelected(int idx)
        {
            SetSetting(_selectedGameMode, _selectedDifficulty, idx);
            DropDownDifficultySettingHoverHint.text = PlaylistSettingHintText[idx];
        }

        /// <summary>
        /// Shows the stored setting for the current pair; missing entries read as No through
        /// GetSetting.
        /// </summary>
        void RefreshDifficultySetting()
        {
            Elements.DropDownList difficultySettingList = DropDownDifficultySetting.GetComponentInChildren<Elements.DropDownList>();
            int settingIdx = GetSetting(_selectedGameMode, _selectedDifficulty);
            difficultySettingList.SetIdx(settingIdx);
            DropDownDifficultySettingHoverHint.text = PlaylistSettingHintText[settingIdx];
        }
        /// <summary>
        /// Re-applies visibility and the favourite/hide lockout from the friend's current flags.
        /// </summary>
        void SetTopButtonIcons()
        {
            // Favourite and hide make no sense for the SteamId 42 entry, so both toggles are
            // hidden for it.
            _hiddenToggle.gameObject.SetActive(_selectedFriend.SteamId != 42);
            _favouriteToggle.gameObject.SetActive(_selectedFriend.SteamId != 42);

            // Disable F button when H button is toggled - can't pin favourite if hidden, can't hide favourite
            _hiddenToggle.interactable = !_selectedFriend.Favourite;
            _favouriteToggle.interactable = !_selectedFriend.Hide;
        }

        /// <summary>
        /// Returns the setting as an int for use as a dropdown and hint index, falling back to No
        /// when the mode or difficulty has no entry.
        /// </summary>
        int GetSetting(GameMode mode, BeatmapDifficulty diff)
        {
            if (!_selectedFriend.ModeSettings.ContainsKey(mode))
            {
                return (int)DifficultySetting.No;
            }

            Dictionary<BeatmapDifficulty, DifficultySetting> modeSettings = _selectedFriend.ModeSettings[mode];
            if (modeSettings.ContainsKey(diff))
            {
                return (int)modeSettings[diff];
            }
            return (int)DifficultySetting.No;
        }
        /// <summary>
        /// If the mode is missing it is first filled with No for every difficulty, so it ends up
        /// complete like the ones SetFriend prepares.
        /// </summary>
        void SetSetting(GameMode mode, BeatmapDifficulty diff, int value)
        {
            if (!_selectedFriend.ModeSettings.ContainsKey(mode))
            {
                Dictionary<BeatmapDifficulty, DifficultySetting> diffDic = new Dictionary<BeatmapDifficulty, DifficultySetting>();
                _difficulties.ForEach(d =>
                {
                    diffDic.Add(d, DifficultySetting.No);
                });
                _selectedFriend.ModeSettings.Add(mode, diffDic);
            }
            _selectedFriend.ModeSettings[mode][diff] = (DifficultySetting)value;
            _friendsData.Dirty = true;
        }

        /// <summary>
        /// Removes every generated playlist file for this friend, across all modes and
        /// difficulties, then reloads the list manager so the game drops them.
        /// </summary>
        void DeletePlaylists()
        {
            // Matches names that start with the friend's SteamId and a dot and end in .vslist.
            string[] playlists = Directory.GetFiles(Plugin.PlaylistPath, $"{_selectedFriend.SteamId}.*.vslist");
            foreach (string playlist in playlists)
            {
                File.Delete(playlist);
            }
            VersusListManager.Reload();
        }
        /// <summary>
        /// Shows or hides generate and delete; SetButtonState only changes whether they respond.
        /// </summary>
        void SetButtonsActive(bool state)
        {
            _generateButton.SetActive(state);
            _deleteButton.SetActive(state);
        }

        /// <summary>
        /// Locks or unlocks every control during generation; it reaches into all three dropdowns,
        /// so it needs them to exist.
        /// </summary>
        public void SetButtonState(bool state)
        {
            _generateButton.interactable = state;        // Generate button
            _deleteButton.interactable = state;
            if (state)
            {
                // Unlocking goes through SetTopButtonIcons so a favourite still cannot be hidden
                // and vice versa, instead of enabling both toggles.
                SetTopButtonIcons();
            }
            else
            {
                _hiddenToggle.interactable = state;
                _favouriteToggle.interactable = state;
            }

            DropDownGameMode.GetComponentInChildren<Elements.DropDownList>().dropdown.enabled = state;         // Game Mode dropdown
            DropDownDifficulty.GetComponentInChildren<Elements.DropDownList>().dropdown.enabled = state;        // Difficulty dropdown
            DropDownDifficultySetting.GetComponentInChildren<Elements.DropDownList>().dropdown.enabled = state; // Setting type dropdown
        }

        /// <summary>
        /// Button handler; a second press is ignored once _generateTask has been set.
        /// </summary>
        private async void GeneratePlaylists()
        {
            if (_generateTask != null)
            {
                return;
            }
            await GeneratePlaylistsAsync();
        }
        /// <summary>
        /// Safe to call when no animation runs; clearing the field lets a later call see that.
        /// </summary>
        private void StopMessageEnumerator()
        {
            if (MessageEnumerator != null)
            {
                StopCoroutine(MessageEnumerator);
                MessageEnumerator = null;
            }
        }

        /// <summary>
        /// Locks the UI, fetches comparison data, then queues the playlist writing and the unlock
        /// step as an HMTask.
        /// </summary>
        private async Task GeneratePlaylistsAsync()
        {
            // The controls are locked before anything else so settings cannot change while a run
            // is being prepared.
            SetButtonState(false);
            Generating = true;
            generateStarted?.Invoke();

            _generatingResultText.gameObject.SetActive(false);
            _generatingText.gameObject.SetActive(true);
            _generatingResultText.text = string.Empty;
            MessageEnumerator = Utilities.MessageUpdater(_generatingText, "Generating", '.');
            StartCoroutine(MessageEnumerator);

            Plugin.Log.Info($"Generating playlists for {_selectedFriend.Name}");

            ulong localSteamId = _playerInformation.SteamId;
            string username = _playerInformation.Username;
            // Globally ignored song hashes, with null entries skipped, sent to the server
            // comparison.
            List<string> ignoredSongs = IgnoredSongs.Songs.Where(s => s != null).Select(s => s.Hash).ToList();

            // The friend's own ignore list per difficulty, reduced to hashes with nulls skipped;
            // only the single-friend comparison takes it.
            Dictionary<BeatmapDifficulty, List<string>> ignoredSharedSongs = _selectedFriend.Ignored.ToDictionary(i => i.Key, i => i.Value.Where(s => s != null).Select(s => s.Hash).ToList());

            Plugin.Log.Info("Loading comparison data");

            // ConfigureAwait(false) lets the rest of this method continue on a thread-pool thread,
            // which is why the UI updates below go through the Dispatcher.
            var comparisonData = _selectedFriend.SteamId != 42 ? await _versusApi.CompareFriends(localSteamId, _selectedFriend.SteamId, ignoredSongs, ignoredSharedSongs, _selectedFriend.Threshold).ConfigureAwait(false) :
                                                                 await _versusApi.CompareToAllFriends(localSteamId, ignoredSongs, _selectedFriend.Threshold).ConfigureAwait(false);

            Plugin.Log.Debug("Done getting comparison data");

            // Writes playlists from comparisonData and counts songs and files for the result text.
            Action generateFinishedEffect = () =>
            {
                int songsFound = 0;
                int playlistsCreated = 0;

                // Modes in the comparison but absent from the settings are skipped, and modes
                // without comparison data are left untouched.
                foreach (var mode in _selectedFriend.ModeSettings.Keys)
                {
                    var modeSettings = _selectedFriend.ModeSettings[mode];

                    if (comparisonData.ContainsKey(mode))
                    {
                        var songLists = comparisonData[mode];

                        foreach (var difficulty in modeSettings.Keys)
                        {
                            // Off, missing or empty difficulties have their playlists deleted, so
                            // files from an earlier run do not linger.
                            if (modeSettings[difficulty] == DifficultySetting.No ||
                                !songLists.ContainsKey(difficulty) ||
                                (songLists.ContainsKey(difficulty) && songLists[difficulty].Count == 0))
                            {
                                Versus.Models.BeatSaberPlaylist.DeletePlaylists(_selectedFriend.SteamId, mode, difficulty);
                            }
                            else
                            {
                                Plugin.Log.Info($"Writing playlists for {mode}, {difficulty}");

                                // Two targets per pair: a regular playlist and one flagged true
                                // for new songs; the setting decides which of them gets songs.
                                BeatSaberPlaylist playlist = new BeatSaberPlaylist(_selectedFriend.Name, _selectedFriend.SteamId, _selectedFriend.Base64Avatar(), mode, difficulty, false);
                                BeatSaberPlaylist newPlaylist = new BeatSaberPlaylist(_selectedFriend.Name, _selectedFriend.SteamId, _selectedFriend.Base64Avatar(), mode, difficulty, true);
                                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

                                // Example: NewSeperated with 5 existing and 2 new songs writes
                                // both playlists, adding 7 to songsFound and 2 to
                                // playlistsCreated; IncludeNew would put all 7 in the regular one
                                // and delete the empty new one.
                                if (modeSettings[difficulty] == DifficultySetting.Yes) // Playable
                                {
                                    playlist.Songs.AddRange(songLists[difficulty].Existing);
                                }
                                else if (modeSettings[difficulty] == DifficultySetting.New) // New only
                                {
                                    newPlaylist.Songs.AddRange(songLists[difficulty].New);
                                }
                                else if (modeSettings[difficulty] == DifficultySetting.IncludeNew) // Include new
                                {
                                    playlist.Songs.AddRange(songLists[difficulty].Existing);
                                    playlist.Songs.AddRange(songLists[difficulty].New);
                                }
                                else if (modeSettings[difficulty] == DifficultySetting.NewSeperated) // New Separated
                                {
                                    playlist.Songs.AddRange(songLists[difficulty].Existing);
                                    newPlaylist.Songs.AddRange(songLists[difficulty].New);
                                }
                                // Only non-empty playlists are saved; an empty one is deleted if
                                // present, so switching a setting removes the stale file.
                                if (playlist.Songs.Count > 0)
                                {
                                    playlist.Save();
                                    playlistsCreated++;
                                    Plugin.Log.Info($"Found {playlist.Songs.Count} song{(playlist.Songs.Count == 1 ? "" : "s")} to beat on {mode}, {difficulty}.");
                                }
                                else
                                {
                                    playlist.DeleteIfExists();
                                }

                                if (newPlaylist.Songs.Count > 0)
                                {
                                    newPlaylist.Save();
                                    playlistsCreated++;
                                    Plugin.Log.Info($"Found {newPlaylist.Songs.Count} new song{(newPlaylist.Songs.Count == 1 ? "" : "s")} to try on {mode}, {difficulty}");
                                }
                                else
                                {
                                    newPlaylist.DeleteIfExists();
                                }
                                songsFound += playlist.Songs.Count;
                                songsFound += newPlaylist.Songs.Count;

                                sw.Stop();
                                Plugin.Log.Debug($"Took {sw.Elapsed.TotalMilliseconds}ms to generate {mode}, {difficulty} playlist(s).");
                            }
                        }
                    }
                }

                // Result text, coroutine stop and list reload are pushed to the main thread, since
                // Unity objects should only be touched there.
                Misc.Dispatcher.RunOnMainThread(() =>
                {
                    StopMessageEnumerator();
                    _generatingText.gameObject.SetActive(false);
                    _generatingResultText.gameObject.SetActive(true);
                    _generatingResultText.text = $"{songsFound} songs found across {playlistsCreated} playlists";
                    VersusListManager.Reload();
                });
            };

            // Runs as the HMTask's second action; clearing _generateTask re-allows generation, and
            // generateFinished is raised while Generating still reads true.
            Action finishedGeneratingAction = () =>
            {
                _generateTask = null;
                SetButtonState(true);
                generateFinished?.Invoke();
                Generating = false;
            };

            // _generateTask is non-null from here until finishedGeneratingAction clears it.
            _generateTask = new HMTask(generateFinishedEffect, finishedGeneratingAction);
            _generateTask.Run();
        }
    }
}
