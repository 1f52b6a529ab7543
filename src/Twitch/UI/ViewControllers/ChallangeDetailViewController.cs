/*
 * Shows one Twitch challenge and lets the player play it, concede it or ignore its song
 * everywhere. SetChallenge fills the labels and stores the challenge and its level, and all three
 * button handlers then act on those stored fields. Conceding or ignoring removes the challenge,
 * reports the new status to the Versus API and raises an event. Playing runs AcceptChallengeAsync:
 * a missing level is fetched from the local cache or BeatSaver, extracted and picked up by a
 * SongCore refresh, then the challenge is announced and PlaySong is raised. StopDownload cancels
 * that run through the shared token source, which is checked between steps.
 */
using BeatSaberMarkupLanguage;
using BeatSaverSharp.Exceptions;
using HMUI;
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Versus.DataAccess;
using Versus.Extensions;
using Versus.Misc;
using Versus.Models;
using Versus.Twitch.Enums;
using Versus.Twitch.Models;
using Versus.UI;
using Versus.VersusRepo;
using Zenject;

namespace Versus.Twitch.UI.ViewControllers
{
    public class ChallangeDetailViewController : ViewController
    {
        [Inject]
        private VersusApi _versusApi;
        [Inject]
        private TwitchChallenge _twitchChallenge;
        [Inject]
        private SongDownloader _songDownloader;
        /// <summary>
        /// Refreshed on every activation and used as the parent of the downloading text.
        /// </summary>
        private RectTransform rect;

        /// <summary>
        /// Shows download progress or the last error. It is hidden again on success and by
        /// SetChallenge.
        /// </summary>
        private TextMeshProUGUI downloadingText;
        private Button _playButton;
        private Button _ignoreSongGlobally;
        private Button _friendIgnoreSong;

        private TextMeshProUGUI _songName;
        private TextMeshProUGUI _author;
        private TextMeshProUGUI _difficulty;
        private TextMeshProUGUI _requestedBy;
        private TextMeshProUGUI _myScore;
        private TextMeshProUGUI _gameMode;
        private TextMeshProUGUI _modifiers;
        private HoverHint _modifiersHint;
        private TextMeshProUGUI _available;
        private Image _songCover;

        /// <summary>
        /// Set by SetChallenge and read by every button handler. A null level means the song is not
        /// on disk, which makes AcceptChallengeAsync download it first.
        /// </summary>
        private ChallengeModel _selectedChallenge;
        private CustomPreviewBeatmapLevel _selectedLevel;
        /// <summary>
        /// The coroutine that animates downloadingText, kept so it can be stopped before the text
        /// is reused or the view goes away.
        /// </summary>
        private IEnumerator MessageEnumerator;
        public event Action ChallengeConceded, ChallengeIgnored;
        public event Action<ChallengeModel, CustomPreviewBeatmapLevel> PlaySong;

        /// <summary>
        /// Created for each play attempt and cancelled by StopDownload, which also drops it to
        /// null.
        /// </summary>
        private CancellationTokenSource cts;

        protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
        {
            rect = rectTransform;
            // The widgets are built only once. Later activations keep the existing widgets and
            // their contents.
            if (firstActivation)
            {
                // Equal x anchors with y anchors 0 to 1 give a column stretched to full height and
                // 70 units wide, centred horizontally.
                rectTransform.anchorMin = new Vector2(0.5f, 0);
                rectTransform.anchorMax = new Vector2(0.5f, 1);
                rectTransform.sizeDelta = new Vector2(70, 0);

                // The buttons share one row at y -30: Play in the centre, global ignore 24 units
                // to the right, concede 24 units to the left.
                _playButton = this.CreateUIButton("VersusChallengePlay", "ActionButton", new Vector2(0, -30), new Vector2(35, 10), AcceptChallenge, "Play");
                _playButton.AddHintText("Accept the challenge and play the song!");

                _ignoreSongGlobally = rectTransform.CreateIconButton("VersusChallengeGlobalIgnore", "PracticeButton", new Vector2(24, -30), new Vector2(10, 10), AddSongToGlobalIgnore, Base64Sprites.GlobalAddIcon);
                _ignoreSongGlobally.AddHintText("Ignore this song globally");

                _friendIgnoreSong = rectTransform.CreateIconButton("VersusChallengeFriendIgnore", "PracticeButton", new Vector2(-24, -30), new Vector2(10, 10), ConcedeChallenge, Base64Sprites.FriendIgnoreSongIcon);
                _friendIgnoreSong.AddHintText("You concede the challenge!");

                _songCover = new GameObject("Mod Info View Icon", typeof(RectTransform)).AddComponent<Image>();
                _songCover.gameObject.SetActive(false);
                _songCover.rectTransform.SetParent(rectTransform, false);
                _songCover.rectTransform.anchorMin = new Vector2(0.5f, 0.46f);
                _songCover.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                _songCover.rectTransform.sizeDelta = new Vector2(60, 10);
                _songCover.rectTransform.anchoredPosition = new Vector2(-27.8f, 28.3f);
                _songCover.preserveAspect = true;
                _songCover.useSpriteMesh = true;
                // Copies the first loaded material named UINoGlow. Linq First throws if no such
                // material is loaded.
                _songCover.material = new Material(Resources.FindObjectsOfTypeAll<Material>().First(m => m.name == "UINoGlow"));
                _songCover.gameObject.SetActive(true);

                // The labels are stacked by y position, not by creation order: song name 28.3,
                // author 23.3, requester 14.3, difficulty 8.3, score 2.3, modifiers -4.3, game
                // mode -10.3, downloaded flag -16.3. The downloading text below sits at -21.5,
                // just above the buttons.
                _songName = rectTransform.NewText("Placeholder", 6, false, TextAlignmentOptions.Left,
                            new Vector2(40, 8), new Vector2(1, 28.3f));
                _author = rectTransform.NewText("Placeholder", 4, false, TextAlignmentOptions.Left,
                            new Vector2(40, 8), new Vector2(1, 23.3f));

                _requestedBy = rectTransform.NewText("Placeholder", 5, false, TextAlignmentOptions.Left,
                            new Vector2(40, 8), new Vector2(-15, 14.3f));
                _difficulty = rectTransform.NewText("Placeholder", 5, false, TextAlignmentOptions.Left,
                            new Vector2(40, 8), new Vector2(-15, 8.3f));
                _myScore = rectTransform.NewText("Placeholder", 5, false, TextAlignmentOptions.Left,
                            new Vector2(40, 8), new Vector2(-15, 2.3f));

                _gameMode = rectTransform.NewText("Placeholder", 5, false, TextAlignmentOptions.Left,
                            new Vector2(40, 8), new Vector2(-15, -10.3f));
                _modifiers = rectTransform.NewText("Placeholder", 5, false, TextAlignmentOptions.Left,
                            new Vector2(40, 8), new Vector2(-15, -4.3f));
                _modifiersHint = _modifiers.AddHintText("Placeholder");

                _available = rectTransform.NewText("Placeholder", 5, false, TextAlignmentOptions.Left,
                            new Vector2(40, 8), new Vector2(-15, -16.3f));


                downloadingText = BeatSaberUI.CreateText(rect, "Downloading", new Vector2(0f, -21.5f));
                downloadingText.alignment = TextAlignmentOptions.Center;
                downloadingText.fontSize = 4f;
                downloadingText.gameObject.SetActive(false);
            }
        }

        protected override void DidDeactivate(bool removedFromHierarchy, bool screenSystemDisabling)
        {
            // Stops the dots animation when the view closes. A download in progress is not
            // cancelled here.
            if (MessageEnumerator != null)
            {
                StopCoroutine(MessageEnumerator);
                MessageEnumerator = null;
            }
            base.DidDeactivate(removedFromHierarchy, screenSystemDisabling);
        }

        private void ConcedeChallenge()
        {
            // The buttons stay disabled until SetChallenge or SetError enables them again, so one
            // click cannot trigger a second action.
            SetButtonState(false);
            _twitchChallenge.RemoveChallenges(_selectedChallenge);
            // The song-request queue is touched only when the integration is enabled in config and
            // that plugin is loaded.
            if (Plugin.cfg.SRMIntegration && Plugin.SongRequestManagerPresent)
            {
                SongRequestManagerHelper.Dequeue(_selectedChallenge);
            }
            // A Standard game mode uses the plain "concede" string key. Any other mode adds its
            // enum name in lower case, so each mode can have its own chat text.
            string modeKey = _selectedChallenge.GameMode == Versus.Enums.GameMode.Standard ? string.Empty : _selectedChallenge.GameMode.ToString().ToLowerInvariant();
            var message = DynamicText.Parse(Plugin.strings["concede" + modeKey], _selectedChallenge);
            _twitchChallenge.SendChatMessage(message);

            // Marks the shared challenge object as conceded before the status is reported and
            // listeners are told.
            _selectedChallenge.Status = ChallengeStatus.Conceded;
            var challengeItem = new ChallengeItem()
            {
                Status = ChallengeStatus.Conceded,
                Key = _selectedChallenge.ChallengeKey,
            };
            // Reports the conceded status under the challenge key, in a one-item list, together
            // with the song hash, difficulty, characteristic and mode.
            _versusApi.SubmitTwitchChallenge(_selectedChallenge.Hash, _selectedChallenge.Difficulty, _selectedChallenge.Characteristic, _selectedChallenge.GameMode, 0, 0, 0, 0, Versus.Enums.Modifiers.None, -1, -1, -1, new System.Collections.Generic.List<ChallengeItem>() { challengeItem });
            ChallengeConceded?.Invoke();
        }
        private void AddSongToGlobalIgnore()
        {
            SetButtonState(false);
            // Records the song by hash, name and author before the challenge is removed.
            IgnoredSongs.IgnoreSong(new SongInfo { Hash = _selectedChallenge.Hash, SongName = _selectedChallenge.SongName, SongAuthor = _selectedChallenge.Author });
            _twitchChallenge.RemoveChallenges(_selectedChallenge);
            if (Plugin.cfg.SRMIntegration && Plugin.SongRequestManagerPresent)
            {
                SongRequestManagerHelper.Dequeue(_selectedChallenge);
            }

            // Same flow as conceding, but with status Ignored and without a chat message or a
            // change to the challenge's own status.
            var challengeItem = new ChallengeItem()
            {
                Status = ChallengeStatus.Ignored,
                Key = _selectedChallenge.ChallengeKey,
            };
            _versusApi.SubmitTwitchChallenge(_selectedChallenge.Hash, _selectedChallenge.Difficulty, _selectedChallenge.Characteristic, _selectedChallenge.GameMode, 0, 0, 0, 0, Versus.Enums.Modifiers.None, -1, -1, -1, new System.Collections.Generic.List<ChallengeItem>() { challengeItem });
            ChallengeIgnored?.Invoke();
        }

        /// <summary>
        /// async void, because it is a button callback. The current selection is passed by value,
        /// so a later SetChallenge does not change the run already started.
        /// </summary>
        private async void AcceptChallenge()
        {
            SetButtonState(false);
            cts = new CancellationTokenSource();
            await AcceptChallengeAsync(_selectedChallenge, _selectedLevel, cts.Token);
        }

        public void StopDownload()
        {
            if (cts != null)
            {
                cts.Cancel();
            }
            cts = null;
        }

        private void StopMessageEnumerator()
        {
            if (MessageEnumerator != null)
            {
                StopCoroutine(MessageEnumerator);
                MessageEnumerator = null;
            }
        }

        /// <summary>
        /// Leaves the message visible in place of the animation and enables the buttons so the
        /// player can retry.
        /// </summary>
        private void SetError(string errorMessage)
        {
            StopMessageEnumerator();
            downloadingText.SetText(errorMessage);
            Misc.Dispatcher.RunOnMainThread(() =>
            {

                SetButtonState(true);
            });
        }

        private async Task AcceptChallengeAsync(ChallengeModel challenge, CustomPreviewBeatmapLevel customLevel, CancellationToken token)
        {
            // Fix for rapid queue of songs from challenges, stalling game
            if (_twitchChallenge.CurrentChallenge != null)
            {
                // A challenge is already current, so ReAddChallenge runs before the new one
                // replaces it at the end of this method.
                Plugin.Log.Debug($"Twitch Challenges: Starting a new challenge, when {_twitchChallenge.CurrentChallenge} is current, re-adding to list");
                _twitchChallenge.ReAddChallenge();
            }

            if (token.IsCancellationRequested)
                return;

            // Only a missing level needs the download, extract and SongCore refresh steps. A level
            // already on disk goes straight to the announcement.
            if (customLevel == null)
            {
                downloadingText.gameObject.SetActive(true);
                MessageEnumerator = Misc.Utilities.MessageUpdater(downloadingText, "Downloading Song", '.');
                StartCoroutine(MessageEnumerator);

                byte[] songZip = null;
                try
                {
                    // The local cache is tried first by key and hash, and BeatSaver is asked only
                    // when it returns null.
                    songZip = await _songDownloader.CheckLocalCache(challenge.SongKey, challenge.Hash, token);
                    if (token.IsCancellationRequested)
                        return;

                    if (songZip == null)
                    {
                        songZip = await _songDownloader.DownloadFromBeatSaver(challenge.SongKey, token);
                    }
                }
                catch (RateLimitExceededException rateLimitException)
                {
                    // The wait is measured from the local clock to the limit's reset time. For
                    // example, a reset 30.4 seconds ahead logs 30.4 and shows "wait 30 seconds",
                    // because N0 rounds to whole numbers.
                    double seconds = (rateLimitException.RateLimit.Reset - DateTime.Now).TotalSeconds;
                    Plugin.Log.Warn($"BeatSaver rate limit exceeded, {seconds}seconds remaining next");
                    SetError($"Rate limited, wait {seconds:N0} seconds");
                    return;
                }
                catch (TaskCanceledException)
                { }
                catch (Exception ex)
                {
                    // Any other failure is only logged. With songZip still null it also ends in
                    // the error branch.
                    Plugin.Log.Critical("Failed to download Song!");
                    Plugin.Log.Critical(ex);
                }

                StopMessageEnumerator();
                if (songZip != null)
                {
                    MessageEnumerator = Misc.Utilities.MessageUpdater(downloadingText, "Extracting Song", '.');
                    StartCoroutine(MessageEnumerator);

                    // The target folder is worked out from the challenge before extraction.
                    string songPath = _songDownloader.GetSongPath(challenge);
                    try
                    {
                        // Awaited on the Unity thread's context, so the coroutine, text and
                        // SongCore work below stays on that thread. A failed extraction is only
                        // logged and the method carries on.
                        await _songDownloader.ExtractZipAsync(songZip, songPath, false);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.Critical($"Unable to extract ZIP! Exception: {e}");
                    }

                    StopMessageEnumerator();
                    if (token.IsCancellationRequested)
                        return;

                    downloadingText.SetText("Updating SongCore");

                    // Polls every 25 ms on the thread pool while SongCore is loading but not
                    // finished. If no load is running, the loop ends at once. This wait lets a
                    // load already in progress finish before the refresh is asked for.
                    await Task.Run(async () => { while (!token.IsCancellationRequested && (!SongCore.Loader.AreSongsLoaded && SongCore.Loader.AreSongsLoading)) await Task.Delay(25); });
                    if (token.IsCancellationRequested)
                        return;
                    SongCore.Loader.Instance.RefreshSongs(false);

                    // Same poll, this time waiting for the refresh just started so the new song
                    // can be found by hash.
                    await Task.Run(async () => { while (!token.IsCancellationRequested && (!SongCore.Loader.AreSongsLoaded && SongCore.Loader.AreSongsLoading)) await Task.Delay(25); });
                    if (token.IsCancellationRequested)
                        return;

                    // The hash is the lookup key. If the extracted song is not found, the run ends
                    // with an error instead of a null level being played.
                    customLevel = SongCore.Loader.GetLevelByHash(challenge.Hash);
                    Plugin.Log.Debug($"Level found: {customLevel != null}");
                    if (customLevel == null)
                    {
                        SetError("Error downloading!");
                        return;
                    }
                }
                else
                {
                    Plugin.Log.Debug("Was unable to download " + challenge.SongKey);

                    SetError("Error downloading!");
                    return;
                }

                Dispatcher.RunOnMainThread(() =>
                {
                    downloadingText.gameObject.SetActive(false);
                });
            }

            // Catches a cancellation that came in after the download block, so nothing is
            // announced or played.
            if (token.IsCancellationRequested)
                return;

            string modeKey = challenge.GameMode == Versus.Enums.GameMode.Standard ? string.Empty : challenge.GameMode.ToString().ToLowerInvariant();
            var message = DynamicText.Parse(Plugin.strings["accept" + modeKey], challenge);
            _twitchChallenge.SendChatMessage(message);
            // The challenge becomes current before it is taken out of the pending list. PlaySong
            // is raised last, through the dispatcher.
            _twitchChallenge.SetChallenge(challenge, customLevel);
            _twitchChallenge.RemoveChallenges(challenge);

            Dispatcher.RunOnMainThread(() =>
            {
                this.PlaySong?.Invoke(challenge, customLevel);
            });
        }

        public void SetChallenge(ChallengeModel challenge, CustomPreviewBeatmapLevel customLevel)
        {
            _selectedChallenge = challenge;
            _selectedLevel = customLevel;
            _songName.text = challenge.SongName;
            _author.text = challenge.Author;
            // Fills every label from the challenge, so a new selection fully replaces the previous
            // one.
            _requestedBy.text = "Requested By: " + challenge.Username;
            _difficulty.text = "Difficulty: " + Misc.Utilities.DifficultyToString(challenge.Difficulty);
            // The player's score is shown in green and the Twitch user's score in red, with the
            // difference in brackets. The format prints 1234567 as "1,234,567" and 0 as "0".
            _myScore.text = "Score: <color=#00ff00>" + challenge.Score.ToString("#,###,##0") + "</color> / <color=#ff0000>" + challenge.TwitchUserScore.ToString("#,###,##0") + "</color> (" + challenge.PointDiff.ToString("#,###,##0") + ")";
            _gameMode.text = "Game Mode: <color=#00FF00>" + challenge.GameMode.ToString() + "</color>";
            // Unknown and None get fixed texts. Any other flag set is shown as green short names
            // joined by commas, with the full names one per line in the hover hint.
            if (challenge.Modifiers == Versus.Enums.Modifiers.Unknown)
            {
                _modifiers.text = "Modifiers: <color=#ff0000>Unknown</color>";
                _modifiersHint.text = "Modiers unknown, as information is unavailable";
            }
            else if (challenge.Modifiers == Versus.Enums.Modifiers.None)
            {
                _modifiers.text = "Modifiers: <color=#00ff00>None</color>";
                _modifiersHint.text = "None";
            }
            else
            {
                _modifiers.text = "Modifiers: " + string.Join(",", Misc.Utilities.ModifiersToShortList(challenge.Modifiers).Select(m => "<color=#00ff00>" + m + "</color>"));
                _modifiersHint.text = string.Join(Environment.NewLine, Misc.Utilities.ModifiersToList(challenge.Modifiers)) ?? "";
            }
            // The flag comes only from whether a level was passed in, not from a check on disk.
            _available.text = "Downloaded: " + (customLevel != null ? "<color=#00ff00>Yes</color>" : "<color=#ff0000>No</color>");
            // Cover sprites are looked up by the upper-case hash. If none is found, only a log
            // line is written and the previous cover stays shown.
            if (_twitchChallenge.SongSprites.TryGetValue(challenge.Hash.ToUpper(), out var sprite))
            {
                _songCover.sprite = sprite;
            }
            else
            {
                Plugin.Log.Info("Unable to load texture for " + challenge.Hash.ToUpper());
            }

            // Hides any leftover progress or error text and enables the buttons for the new
            // selection.
            downloadingText.gameObject.SetActive(false);
            SetButtonState(true);
        }

        /// <summary>
        /// Both fields must be set again through SetChallenge before any button handler runs,
        /// because the handlers read them.
        /// </summary>
        public void ClearChallenge()
        {
            _selectedChallenge = null;
            _selectedLevel = null;
        }

        /// <summary>
        /// Switches all three action buttons together. They are never enabled one at a time.
        /// </summary>
        public void SetButtonState(bool state)
        {
            _playButton.interactable = state;
            _ignoreSongGlobally.interactable = state;
            _friendIgnoreSong.interactable = state;
        }
    }
}
