/*
 * Collects data about the level being started and, when the results screen opens, uses it to
 * upload the score, settle Twitch challenges and show how the player did against friends. Loading
 * the game scene calls SongStarted, which runs SongStartedAsync on a worker task. That method
 * records the song, difficulty, characteristic, game mode and note count, and fetches the friend
 * scores still to beat into friendsToBeat. The results-screen activation handler reads those
 * fields along with the completion results. It then fills a floating screen with gloat text, a
 * friend list and two ignore buttons. The continue and restart handlers hide that screen and close
 * or requeue challenges. Initialize must run before any of these events, because it builds the
 * screen and subscribes the handlers.
 */
using BeatSaberMarkupLanguage;
using BeatSaberMarkupLanguage.FloatingScreen;
using BeatSaberMarkupLanguage.GameplaySetup;
using BS_Utils.Utilities;
using HMUI;
using IPA.Loader;
using IPA.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Versus.DataAccess;
using Versus.Enums;
using Versus.Extensions;
using Versus.Misc;
using Versus.Models;
using Versus.Twitch;
using Versus.Twitch.Enums;
using Versus.Twitch.Models;
using Versus.UI.Elements;
using Versus.VersusRepo;
using Versus.VersusRepo.Models;
using Zenject;
using static LevelCompletionResults;
using Utilities = Versus.Misc.Utilities;

namespace Versus.UI
{
    /// <summary>
    /// The constructor only stores dependencies, so none of the UI fields can be used until
    /// Initialize has run.
    /// </summary>
    public class LevelFinishedUI : IInitializable, IDisposable
    {
        private readonly VersusApi _versusApi;
        private readonly PlayerInformation _playerInformation;
        private readonly FriendsData _friendsData;
        private readonly TwitchChallenge _twitchChallenge;
        private readonly MainUIAdditions _mainUiAdditions;
        private readonly ResultsViewController _standardLevelResultsViewController;
        /// <summary>
        /// Created hidden in Initialize. The result handler activates it when ignore options or an
        /// active challenge apply, and the continue and restart handlers deactivate it.
        /// </summary>
        private FloatingScreen _floatingScreen;
        private RectTransform _floatingScreenRectTransform;
        private TextMeshProUGUI _gloatText;
        private GameplayModifiersPanelController _gameplayModifiersPanelController;
        private Button _ignoreSongGlobally;
        private Button _friendIgnoreSong;
        private GameObject _friendListSettingGO;
        private ListSetting _friendListSetting;
        private HoverHint _friendListHint;
        /// <summary>
        /// Index into _displayedFriends, not friendsToBeat. It is set by preselection and by the
        /// list callback, and IgnoreSongForFriend reads it.
        /// </summary>
        private int _selectedFriend = 0;
        /// <summary>
        /// Reset to false at every song start. It becomes true only when the API returned scores to
        /// beat and OnlySubmitScores is off.
        /// </summary>
        private bool _presentIgnoreOptions = false;
        /// <summary>
        /// True when BS_Utils level data was missing or the level had no hash. The result, continue
        /// and restart handlers then return early.
        /// </summary>
        private bool _skip;
        /// <summary>
        /// True when the level ID does not start with custom_level_. Such levels are never uploaded
        /// or compared.
        /// </summary>
        private bool _isOst = false;
        private bool _isPractice = false;
        private Modifiers _modifiers;
        /// <summary>
        /// Derived from the beatmap's cuttable note count at song start. The result handler turns
        /// it into _maxModifiedScore.
        /// </summary>
        private int _maxRawScore;
        private int _maxModifiedScore;
        /// <summary>
        /// This field and the three after it hold the level recorded at song start. The result
        /// handler, challenge resolution and the ignore buttons all read them later, after the
        /// level has ended.
        /// </summary>
        private SongInfo _lastSong;
        private BeatmapDifficulty _lastDifficulty;
        private Characteristic _lastCharacteristic;
        private int _lastNoteCount;
        private GameplayModifiersModelSO _gameplayModifiersModelSO;
        private GameMode _lastGameMode;
        /// <summary>
        /// Suffix for Plugin.strings keys. Standard gives an empty suffix, so the key stays "beat".
        /// GameMode.ClawsGolf gives "clawsgolf", so the key becomes "beatclawsgolf".
        /// </summary>
        private string _modeKey => _lastGameMode == GameMode.Standard ? string.Empty : _lastGameMode.ToString().ToLowerInvariant();
        /// <summary>
        /// Cleared and then rebuilt on every song start that gets this far. When the API reports
        /// scores to beat, it is replaced by a new list built from the join.
        /// </summary>
        private List<FriendSongDetails> friendsToBeat = new List<FriendSongDetails>();
        /// <summary>
        /// Holds the friends listed in the selector. After a cleared run these are the unbeaten
        /// friends; otherwise it is all of friendsToBeat. _selectedFriend indexes into this list.
        /// </summary>
        private List<FriendSongDetails> _displayedFriends = new List<FriendSongDetails>();
        /// <summary>
        /// Written when the player ignores a song for a friend. If that friend is still displayed
        /// on the next results screen, they are preselected again.
        /// </summary>
        private ulong _lastFriendSelectedSteamId = 0;
        /// <summary>
        /// Set only when scores to beat were found and the selected playlist's difficulty matches.
        /// _friendFromPlaylistId is then an index into friendsToBeat.
        /// </summary>
        private bool _friendFromPlaylist = false;
        private int _friendFromPlaylistId;
        /// <summary>
        /// Filled with challenges from runs that did not clear and emptied on every results-screen
        /// activation. The restart handler re-adds them after a failed run and then clears the
        /// list.
        /// </summary>
        private List<ChallengeModel> FailedChallenges = new List<ChallengeModel>();
        /// <summary>
        /// Written by the result handler and read by the restart handler to choose between
        /// requeuing challenges and resetting them.
        /// </summary>
        private bool SongFailed = false;

        /// <summary>
        /// One friend's score to beat on the current song, with the difficulty it applies to. Score
        /// comes from the played-status API result.
        /// </summary>
        internal class FriendSongDetails
        {
            public ulong SteamId { get; set; }
            public string Name { get; set; }
            public BeatmapDifficulty Difficulty { get; set; }
            public int Score { get; set; }
        }

        /// <summary>
        /// Maps each modifier's localization key to a Modifiers flag. The result handler ORs the
        /// mapped flags together, and any key missing here contributes None.
        /// </summary>
        private static readonly Dictionary<string, Modifiers> _modifierTranslation = new Dictionary<string, Modifiers>()
        {
            { "MODIFIER_ONE_LIFE", Modifiers.InstaFail },{ "MODIFIER_FOUR_LIVES", Modifiers.BatteryEnergy },
            { "MODIFIER_DISAPPEARING_ARROWS", Modifiers.DisappearingArrows },{ "MODIFIER_GHOST_NOTES", Modifiers.GhostNotes },
            { "MODIFIER_FASTER_SONG", Modifiers.FasterSong },{ "MODIFIER_NO_FAIL_ON_0_ENERGY", Modifiers.NoFail },
            { "MODIFIER_NO_OBSTACLES", Modifiers.NoObstacles },{ "MODIFIER_NO_BOMBS", Modifiers.NoBombs },
            { "MODIFIER_SLOWER_SONG", Modifiers.SlowerSong },{ "MODIFIER_NO_ARROWS", Modifiers.NoArrows },
            { "MODIFIER_SMALL_CUBES", Modifiers.SmallCubes },{ "MODIFIER_PRO_MODE", Modifiers.ProMode },
            { "MODIFIER_STRICT_ANGLES", Modifiers.StrictAngle },{ "MODIFIER_ZEN_MODE", Modifiers.ZenMode },
            { "MODIFIER_SUPER_FAST_SONG", Modifiers.SuperFastSong }
        };

        public LevelFinishedUI(VersusApi versusApi, PlayerInformation playerInformation, FriendsData friendsData,
            TwitchChallenge twitchChallenge, MainUIAdditions mainUiAdditions, ResultsViewController standardLevelResultsViewController)
        {
            _versusApi = versusApi;
            _playerInformation = playerInformation;
            _friendsData = friendsData;
            _twitchChallenge = twitchChallenge;
            _mainUiAdditions = mainUiAdditions;
            _standardLevelResultsViewController = standardLevelResultsViewController;
        }

        /// <summary>
        /// Builds the hidden floating screen and its children, then hooks the results-view and
        /// scene events. The screen must exist first, because the buttons and text are parented to
        /// its RectTransform.
        /// </summary>
        public void Initialize()
        {
            _floatingScreen = FloatingScreen.CreateFloatingScreen(new Vector2(75, 25), false, new Vector3(0, 0.2f, 2.5f), new Quaternion());
            // The position and 85° tilt about X replace the values passed at creation, so the
            // panel lies almost flat. With sizeDelta 125×25 and scale 0.03 it covers 3.75×0.75
            // world units.
            _floatingScreen.transform.position = new Vector3(0, 0.1f, 2.5f);
            _floatingScreen.transform.eulerAngles = new Vector3(85f, 0, 0);
            _floatingScreen.transform.localScale = new Vector3(0.03f, 0.03f, 0.03f);
            _floatingScreenRectTransform = _floatingScreen.transform as RectTransform;
            _floatingScreenRectTransform.sizeDelta = new Vector2(125, 25);
            _floatingScreen.gameObject.SetActive(false);
            _floatingScreen.name = "VersusEndOfLevelView";

            // Resources.FindObjectsOfTypeAll also finds inactive objects. First throws if no panel
            // controller exists yet, so Initialize depends on the game menu already being loaded.
            _gameplayModifiersPanelController = Resources.FindObjectsOfTypeAll<GameplayModifiersPanelController>().First();
            // Reads the private model field by reflection. The model is needed to build modifier
            // parameter lists and the maximum modified score.
            _gameplayModifiersModelSO = _gameplayModifiersPanelController.GetField<GameplayModifiersModelSO, GameplayModifiersPanelController>("_gameplayModifiersModel");

            // All three subscriptions are removed again in Dispose.
            _standardLevelResultsViewController.didActivateEvent += _standardLevelResultsViewController_didActivateEvent;
            _standardLevelResultsViewController.continueButtonPressedEvent += _standardLevelResultsViewController_continueButtonPressedEvent;
            _standardLevelResultsViewController.restartButtonPressedEvent += _standardLevelResultsViewController_restartButtonPressedEvent;

            // The two icon buttons sit at x = +25 and x = -25 on the panel. They start hidden, and
            // the result handler shows both only when there are friends to list.
            _ignoreSongGlobally = _floatingScreenRectTransform.CreateIconButton("VersusResultIgnoreGlobally",
                                    "PracticeButton", new Vector2(25, 8), new Vector2(10, 10), IgnoreSongGlobally, Base64Sprites.GlobalAddIcon);
            _ignoreSongGlobally.AddHintText("Ignore this song globally");
            _ignoreSongGlobally.SetActive(false);

            _friendIgnoreSong = _floatingScreenRectTransform.CreateIconButton("VersusResultIgnoreForFriend",
                                "PracticeButton", new Vector2(-25, 8), new Vector2(10, 10), IgnoreSongForFriend, Base64Sprites.FriendIgnoreSongIcon);
            _friendIgnoreSong.AddHintText("Your friend is superior, so you concede");
            _friendIgnoreSong.SetActive(false);

            // Placeholder text that stays disabled until a cleared run produces a gloat message.
            string gloatText = "Place Holder\nLine2";
            _gloatText = BeatSaberUI.CreateText(_floatingScreenRectTransform, gloatText, new Vector2(0, -5.5f), new Vector2(125, 20));
            _gloatText.name = "VersusResultGloatText";
            _gloatText.color = Color.white;
            _gloatText.fontSize = 4.2f;
            _gloatText.lineSpacing = -35;
            _gloatText.alignment = TextAlignmentOptions.Top;
            _gloatText.enableWordWrapping = false;
            _gloatText.overflowMode = TextOverflowModes.Overflow;
            _gloatText.text = gloatText;
            _gloatText.enabled = false;


            // The gameSceneLoaded hook is what fills the level fields and friendsToBeat. Without
            // it, the result handler has no song data to compare against.
            BSEvents.gameSceneLoaded += SongStarted;
        }

        /// <summary>
        /// Unsubscribes exactly the handlers that Initialize added.
        /// </summary>
        public void Dispose()
        {
            _standardLevelResultsViewController.didActivateEvent -= _standardLevelResultsViewController_didActivateEvent;
            _standardLevelResultsViewController.continueButtonPressedEvent -= _standardLevelResultsViewController_continueButtonPressedEvent;
            _standardLevelResultsViewController.restartButtonPressedEvent -= _standardLevelResultsViewController_restartButtonPressedEvent;
            BSEvents.gameSceneLoaded -= SongStarted;
        }

        /// <summary>
        /// Closes the results overlay when leaving the screen, and resets the current Twitch
        /// challenge if chat integration is on.
        /// </summary>
        private void _standardLevelResultsViewController_continueButtonPressedEvent(ResultsViewController obj)
        {
            if (!Plugin.InSoloFreeplay)
            {
                Plugin.Log.Debug("Result screen continue button pressed while outside of Solo Freeplay, versus is ignoring this action");
                return;
            }

            // These flags are set at song start, so skipped, built-in and practice runs leave the
            // overlay and challenge state untouched.
            if (_skip || _isOst || _isPractice)
                return;

            if (Plugin.cfg.TwitchChallenges && Plugin.ChatCorePresent)
            {
                TwitchChallenge_ContinueButtonPressedEvent();
            }

            // The selector is destroyed rather than hidden, because the next results screen builds
            // a new one for different friends.
            RemoveFriendsSelector();
            _floatingScreen.gameObject.SetActive(false);
        }

        /// <summary>
        /// With ShowScore on, returns the friend's own score uncoloured. Otherwise it shows the
        /// absolute gap, coloured by whether the friend was beaten. Example: mine 900,000, friend
        /// 950,000, beat false gives 50,000 in FailedTextColour.
        /// </summary>
        private string FormatScore(int myScore, int friendScore, bool beat)
        {
            if (Plugin.cfg.ShowScore)
            {
                return ScoreFormatter.Format(friendScore);
            }

            var difference = Math.Abs(myScore - friendScore);
            return ColourizeText(ScoreFormatter.Format(difference), beat ? Plugin.cfg.BeatTextColour : Plugin.cfg.FailedTextColour);
        }

        /// <summary>
        /// Mirrors the continue handler but runs the restart variant of the Twitch logic, which can
        /// requeue failed challenges.
        /// </summary>
        private void _standardLevelResultsViewController_restartButtonPressedEvent(ResultsViewController obj)
        {
            if (!Plugin.InSoloFreeplay)
            {
                Plugin.Log.Debug("Result screen restart button pressed while outside of Solo Freeplay, versus is ignoring this action");
                return;
            }

            if (_skip || _isOst || _isPractice)
                return;

            if (Plugin.cfg.TwitchChallenges && Plugin.ChatCorePresent)
            {
                TwitchChallenge_RestartButtonPressedEvent();
            }

            RemoveFriendsSelector();
            _floatingScreen.gameObject.SetActive(false);
        }
        /// <summary>
        /// Nulls each reference after destroying it so that later null checks stay meaningful, then
        /// hides the gloat text.
        /// </summary>
        private void RemoveFriendsSelector()
        {
            if (_friendListSettingGO != null)
            {
                UnityEngine.Object.Destroy(_friendListSettingGO);
                _friendListSettingGO = null;
            }

            if (_friendListHint != null)
            {
                UnityEngine.Object.Destroy(_friendListHint.gameObject);
                _friendListHint = null;
            }

            _gloatText.enabled = false;
        }

        /// <summary>
        /// Handles each showing of the results view. It gathers the results, applies modifier
        /// flags, settles challenges, uploads the score and builds the overlay.
        /// </summary>
        private void _standardLevelResultsViewController_didActivateEvent(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
        {
            if (!Plugin.InSoloFreeplay)
            {
                Plugin.Log.Info("Result screen shown outside of Solo Freeplay, versus is ignoring this action");
                return;
            }

            // Returns when the view is re-activated without being added to the hierarchy, so
            // uploads and selectors are not repeated for the same result.
            if (!addedToHierarchy)
                return;

            // Computed before the skip check. It decides both whether the score is uploaded and
            // whether the overlay is shown without ignore options.
            bool twitchChallengeActive = Plugin.cfg.TwitchChallenges && Plugin.ChatCorePresent && TwitchChallenge_IsActive();

            if (_skip || _isOst || _isPractice)
            {
                _ignoreSongGlobally.gameObject.SetActive(false);
                _friendIgnoreSong.gameObject.SetActive(false);
                return;
            }

            // The results object is held in a private field of the view controller and read here
            // by reflection.
            var levelResults = _standardLevelResultsViewController.GetField<LevelCompletionResults, ResultsViewController>("_levelCompletionResults");
            if (levelResults == null)
            {
                Plugin.Log.Debug("There was a problem getting the level results");
                return;
            }

            // Only the Failed state counts as failed, so other end states leave SongFailed false.
            SongFailed = levelResults.levelEndStateType == LevelEndStateType.Failed;

            var rawScore = levelResults.rawScore;
            var modifiedScore = levelResults.modifiedScore;
            var fullCombo = levelResults.fullCombo;
            var goodCuts = levelResults.goodCutsCount;
            var additionalComplete = string.Empty;
            var isTwitchChallenge = false;

            // Aggregate without a seed throws on an empty sequence, which is why the zero-modifier
            // case is handled separately. Any localization key missing from
            // _modifierTranslation maps to None and adds nothing to the combined flags.
            var gameplayModifierParams = _gameplayModifiersModelSO.CreateModifierParamsList(levelResults.gameplayModifiers);
            if (gameplayModifierParams.Count == 0)
            {
                _modifiers = Modifiers.None;
            }
            else
            {
                // Example: params with the ONE_LIFE and FASTER_SONG keys give InstaFail |
                // FasterSong.
                _modifiers = gameplayModifierParams
                    .Select(m => _modifierTranslation.TryGetValue(m.modifierNameLocalizationKey, out var translated) ? translated : Modifiers.None)
                    .Aggregate((prev, next) => (prev | next));

                // NoFail is kept on failed results and on cleared runs whose energy reached zero.
                // On any other cleared run the modifier never took effect, so it is dropped before
                // the score is uploaded or submitted.
                if (!SongFailed && levelResults.energy > 0 && _modifiers.HasFlag(Modifiers.NoFail))
                {
                    _modifiers &= ~Modifiers.NoFail;
                }
            }

            // Uses the raw score limit from song start together with the modifier parameter list
            // and the final energy.
            _maxModifiedScore = _gameplayModifiersModelSO.MaxModifiedScoreForMaxRawScore(_maxRawScore, gameplayModifierParams, levelResults.energy);
            // One list is passed by ref through the challenge helpers, so a single submission can
            // carry the items for every challenge settled on this run.
            List<ChallengeItem> challenges = new List<ChallengeItem>();
            FailedChallenges.Clear();
            // Only Cleared or Failed runs settle queued challenges; any other end state leaves
            // them queued.
            if (Plugin.cfg.TwitchChallenges && Plugin.ChatCorePresent
                && (levelResults.levelEndStateType == LevelEndStateType.Cleared
                || levelResults.levelEndStateType == LevelEndStateType.Failed))
            {
                // twitchChallengeActive goes in as the helper's isTwitchChallenge parameter. The
                // out value becomes true when any queued challenge matched, which also blocks the
                // normal upload below.
                additionalComplete = TwitchChallenge_ResolveAdditionalChallenges(levelResults, modifiedScore, rawScore, twitchChallengeActive, ref challenges, out isTwitchChallenge);
            }

            // Only submit score when not in Twitch mode or Twitch Challenge
            if (!twitchChallengeActive && !isTwitchChallenge
                && levelResults.levelEndStateType == LevelEndStateType.Cleared && modifiedScore >= 0)
            {
                Plugin.Log.Debug("Submitting score to VersusAPI");
                // The returned task is discarded, so the upload runs without blocking the results
                // screen. It only happens for cleared runs with a non-negative modified score.
                _ = _versusApi.UploadScore(_lastSong.Hash, _lastDifficulty, _lastCharacteristic, _lastGameMode, modifiedScore, rawScore, _maxModifiedScore, _maxRawScore,
                    _modifiers, fullCombo, goodCuts, _lastNoteCount);
            }

            if (_presentIgnoreOptions || twitchChallengeActive)
            {
                Plugin.Log.Debug(string.Format("Level State: {0}", levelResults.levelEndStateType));
                Plugin.Log.Debug(string.Format("Score: {0}", modifiedScore));

                // Both buttons are re-enabled because the ignore handlers disable them after use.
                _ignoreSongGlobally.interactable = true;
                _friendIgnoreSong.interactable = true;

                // On a run that was not cleared, every friend to beat stays listed.
                var friendsToDisplay = friendsToBeat;
                StringBuilder gloatMessage = new StringBuilder();
                if (levelResults.levelEndStateType == LevelEndStateType.Cleared)
                {
                    // Golf mode reverses the comparison. Example: in golf, 100 beats a friend's
                    // 120, while in standard 120 beats 100. Equal scores are never a beat in
                    // either mode.
                    bool Predicate(FriendSongDetails f)
                    {
                        bool beat = _lastGameMode == GameMode.Golf ? modifiedScore < f.Score : modifiedScore > f.Score;
                        var status = beat ? "Beat" : "Failed to beat";
                        Plugin.Log.Debug($"{status} {f.Name} ({f.Score}), my score was {modifiedScore}");
                        return beat;
                    }

                    var beaten = friendsToBeat.Where(Predicate).ToList();
                    var beatenIds = beaten.Select(f => f.SteamId);
                    // Built before the challenge helper removes entries from beaten. A friend
                    // removed there is therefore missing both from the selector and from the beat
                    // gloat.
                    friendsToDisplay = friendsToBeat.Where(s => !beatenIds.Contains(s.SteamId)).ToList();
                    if (Plugin.cfg.TwitchChallenges && Plugin.ChatCorePresent)
                    {
                        // Places the challenge result ahead of the additional challenge summary in
                        // the message.
                        var result = TwitchChallenge_ResolveChallenge(modifiedScore, rawScore, fullCombo, goodCuts, _lastNoteCount, ref challenges, ref beaten);
                        gloatMessage.Append(result.ToString());
                        if (additionalComplete.Length > 0)
                            gloatMessage.AppendLine(additionalComplete);
                    }

                    if (!beaten.Any()) // Nothing to show
                    {
                        Plugin.Log.Info("Womp, womp, womp, didn't beat any friends this time.");
                        // failed gloats
                        if (Plugin.cfg.ShowFailedGloat && !twitchChallengeActive)
                        {
                            // The bounds check guards the index stored at song start against the
                            // current length of friendsToBeat.
                            if (_friendFromPlaylist && _friendFromPlaylistId > -1 && _friendFromPlaylistId < friendsToBeat.Count)
                            {
                                var friendsDetails = friendsToBeat[_friendFromPlaylistId];
                                gloatMessage.AppendLine("You failed to beat " + ColourizeText(friendsDetails.Name + "'s", Plugin.cfg.FailedTextColour) +
                                                        " score! " + FormatScore(modifiedScore, friendsDetails.Score, false));
                            }
                            else
                            {
                                // With no positive threshold, every unbeaten friend is listed in
                                // ascending score order.
                                List<FriendSongDetails> closestFriends = friendsToBeat.OrderBy(f => f.Score).ToList();
                                // The threshold is a percentage of the friend's score. Example
                                // (standard, threshold 5): a friend with 1,000,000 against mine of
                                // 960,000 has a gap of 40,000, which is under 50,000, so they are
                                // listed. In golf, mine 105 against 100 gives 5, which is not
                                // under 5, so they are left out.
                                if (Plugin.cfg.FailedGloatThreshold > 0f)
                                {
                                    if (_lastGameMode == GameMode.Golf)
                                        closestFriends = friendsToBeat.Where((f) => modifiedScore - f.Score < f.Score * (Plugin.cfg.FailedGloatThreshold / 100)).OrderByDescending(f => f.Score).ToList();
                                    else
                                        closestFriends = friendsToBeat.Where((f) => f.Score - modifiedScore < f.Score * (Plugin.cfg.FailedGloatThreshold / 100)).OrderBy(f => f.Score).ToList();

                                }
                                if (closestFriends.Count > 0)
                                {
                                    // Take applies to the formatted entries, so at most two names
                                    // appear. Example: five friends give two names plus ", and 3
                                    // other friends".
                                    var failList = string.Join(", ", closestFriends.Select(f => $"{ColourizeText(f.Name, Plugin.cfg.FailedTextColour)} ({FormatScore(modifiedScore, f.Score, false)})").Take(2));
                                    gloatMessage.AppendLine($"You failed to beat {failList}{(closestFriends.Count > 2 ? ", and " + (closestFriends.Count - 2) + " other friends" : "")}!");
                                }
                            }
                        }
                    }
                    else // And the winner is...
                    {
                        Plugin.Log.Info($"Beat {beaten.Count} friends; {string.Join(", ", beaten.Select(f => f.Name))}");
                        Plugin.Log.Info($"Failed to beat {friendsToDisplay.Count} friends; {string.Join(", ", friendsToDisplay.Select(f => f.Name))}");
                        if (_friendFromPlaylist && _friendFromPlaylistId > -1 && _friendFromPlaylistId < friendsToBeat.Count)
                        {
                            var friendsDetails = friendsToBeat[_friendFromPlaylistId];
                            // beat gloats
                            var beatPlaylistFriend = _lastGameMode == GameMode.Golf ? modifiedScore < friendsDetails.Score : modifiedScore > friendsDetails.Score;
                            if (beatPlaylistFriend)
                                gloatMessage.AppendLine("You beat " + ColourizeText(friendsDetails.Name + "'s", Plugin.cfg.BeatTextColour) +
                                        " score! " + FormatScore(modifiedScore, friendsDetails.Score, true));
                            else
                                gloatMessage.AppendLine("You failed to beat " + ColourizeText(friendsDetails.Name + "'s", Plugin.cfg.FailedTextColour) +
                                        " score! " + FormatScore(modifiedScore, friendsDetails.Score, false));

                            // Leaves out the playlist friend, already mentioned above, and lists
                            // the rest from lowest score up.
                            var otherBeaten = beaten.Where(f => f.SteamId != friendsDetails.SteamId).OrderBy(f => f.Score).ToList();
                            if (Plugin.cfg.ShowBeatGloat && otherBeaten.Count > 0)
                            {
                                // The wording depends on whether the playlist friend line above
                                // was a win or a loss.
                                gloatMessage.Append(beatPlaylistFriend ? "Also, " : "But you did beat ");
                                var beatList = string.Join(", ", otherBeaten.Select(f => $"{ColourizeText(f.Name, Plugin.cfg.BeatTextColour)} ({FormatScore(modifiedScore, f.Score, true)})").Take(2));
                                if (otherBeaten.Count > 2)
                                    beatList += $", and {otherBeaten.Count - 2} more friends";
                                gloatMessage.AppendLine(beatList);
                            }

                            if (Plugin.cfg.ShowFailedGloat)
                            {
                                // In this playlist branch, the failed list is not suppressed by an
                                // active Twitch challenge.
                                var closestFriends = friendsToDisplay.Where(f => f.SteamId != friendsDetails.SteamId).OrderBy(f => f.Score).ToList();
                                if (Plugin.cfg.FailedGloatThreshold > 0f)
                                {
                                    if (_lastGameMode == GameMode.Golf)
                                        closestFriends = friendsToDisplay.Where(f => f.SteamId != friendsDetails.SteamId && modifiedScore - f.Score < f.Score * (Plugin.cfg.FailedGloatThreshold / 100)).OrderByDescending(f => f.Score).ToList();
                                    else
                                        closestFriends = friendsToDisplay.Where(f => f.SteamId != friendsDetails.SteamId && f.Score - modifiedScore < f.Score * (Plugin.cfg.FailedGloatThreshold / 100)).OrderBy(f => f.Score).ToList();
                                }
                                if (closestFriends.Count > 0)
                                {
                                    var failList = string.Join(", ", closestFriends.Select(f => $"{ColourizeText(f.Name, Plugin.cfg.FailedTextColour)} ({FormatScore(modifiedScore, f.Score, false)})").Take(2));
                                    gloatMessage.AppendLine($"You failed to beat {failList}{(closestFriends.Count > 2 ? ", and " + (closestFriends.Count - 2) + " other friends" : "")}!");
                                }
                            }
                        }
                        else
                        {
                            // beat gloats
                            if (Plugin.cfg.ShowBeatGloat)
                            {
                                // Shows up to three beaten friends from lowest score up, then a
                                // count of the rest. Example: five beaten gives three names plus
                                // ", and 2 more friends".
                                var beatList = string.Join(", ", beaten.OrderBy(f => f.Score).Select(f => $"{ColourizeText(f.Name, Plugin.cfg.BeatTextColour)} ({FormatScore(modifiedScore, f.Score, true)})").Take(3));
                                if (beaten.Count > 3)
                                    beatList += $", and {beaten.Count - 3} more friends";
                                gloatMessage.AppendLine($"Beat " + beatList);
                            }

                            // failed gloats
                            if (Plugin.cfg.ShowFailedGloat && !twitchChallengeActive)
                            {
                                var closestFriends = friendsToDisplay.OrderBy(f => f.Score).ToList();
                                if (Plugin.cfg.FailedGloatThreshold > 0f)
                                {
                                    if (_lastGameMode == GameMode.Golf)
                                        closestFriends = friendsToDisplay.Where((f) => modifiedScore - f.Score < f.Score * (Plugin.cfg.FailedGloatThreshold / 100)).OrderByDescending(f => f.Score).ToList();
                                    else
                                        closestFriends = friendsToDisplay.Where((f) => f.Score - modifiedScore < f.Score * (Plugin.cfg.FailedGloatThreshold / 100)).OrderBy(f => f.Score).ToList();
                                }
                                if (closestFriends.Count > 0)
                                {
                                    var failList = string.Join(", ", closestFriends.Select(f => $"{ColourizeText(f.Name, Plugin.cfg.FailedTextColour)} ({FormatScore(modifiedScore, f.Score, false)})").Take(2));
                                    gloatMessage.AppendLine($"You failed to beat {failList}{(closestFriends.Count > 2 ? ", and " + (closestFriends.Count - 2) + " other friends" : "")}!");
                                }
                            }
                        }
                    }
                    // The gloat text, including any challenge result lines, only becomes visible
                    // when at least one gloat setting is on.
                    if (Plugin.cfg.ShowBeatGloat || Plugin.cfg.ShowFailedGloat)
                    {
                        _gloatText.text = gloatMessage.ToString();
                        _gloatText.enabled = true;
                    }
                }
                else if (twitchChallengeActive && Plugin.ChatCorePresent && levelResults.levelEndStateType == LevelEndStateType.Failed)
                {
                    // A failed run with an active challenge records it as Failed and announces
                    // that in chat.
                    TwitchChallenge_FailedSong(ref challenges);
                }

                // setup select list
                _displayedFriends = friendsToDisplay;
                if (friendsToDisplay.Count > 0)
                {
                    _selectedFriend = 0;
                    // select friend from playlist if attached to playlist
                    if (_friendFromPlaylist && _friendFromPlaylistId > -1 && _friendFromPlaylistId < friendsToBeat.Count)
                    {
                        var friendsDetails = friendsToBeat[_friendFromPlaylistId];
                        if (friendsToDisplay.Any(f => f.SteamId == friendsDetails.SteamId))
                        {
                            _selectedFriend = friendsToDisplay.FindIndex(f => f.SteamId == friendsDetails.SteamId);
                            Plugin.Log.Info("Setting preselected friend to playlist friend.");
                        }

                    }
                    else if (friendsToDisplay.Any(f => f.SteamId == _lastFriendSelectedSteamId))   // select last selected
                    {
                        Plugin.Log.Info("Setting preselected friend to last selection.");
                        _selectedFriend = friendsToDisplay.FindIndex(f => f.SteamId == _lastFriendSelectedSteamId);
                    }
                    // The callback passes false on its first call and true on every later one.
                    bool showHint = false;
                    // Option i in the selector is friendsToDisplay[i]. The callback disables the
                    // friend-ignore button when that friend already ignores this song at that
                    // difficulty.
                    _friendListSettingGO = ListSetting.CreateObject(_floatingScreenRectTransform, friendsToDisplay.Select(f => f.Name).Cast<object>().ToList(), (idx) =>
                    {
                        _selectedFriend = idx;
                        _friendListHint.UpdateHintText($"{friendsToDisplay[_selectedFriend].Name} ({FormatScore(modifiedScore, friendsToDisplay[_selectedFriend].Score, false)})", showHint);
                        showHint = true;
                        var selectedFriend = _friendsData.GetFriendBySteamId(friendsToDisplay[_selectedFriend].SteamId);
                        _friendIgnoreSong.interactable = !selectedFriend.IsSongIgnored(_lastSong, friendsToDisplay[_selectedFriend].Difficulty);
                    });
                    (_friendListSettingGO.transform as RectTransform).anchorMin = new Vector2(0.5f, 0.5f);
                    (_friendListSettingGO.transform as RectTransform).anchorMax = new Vector2(0.5f, 0.5f);
                    (_friendListSettingGO.transform as RectTransform).anchoredPosition = new Vector2(20.5f, 11.5f);
                    _friendListSetting = _friendListSettingGO.GetComponentInChildren<ListSetting>();
                    _friendListSetting.SetIdx(_selectedFriend);
                    // The hint shows the preselected friend's name and the formatted score gap.
                    _friendListHint = (_friendListSettingGO.transform as RectTransform).AddHintText($"{friendsToDisplay[_selectedFriend].Name} ({FormatScore(modifiedScore, friendsToDisplay[_selectedFriend].Score, false)})");
                    _friendListSettingGO.name = "VersusResultFriendListSelection";
                }

                // Both ignore buttons act on the listed friends, so they are hidden when nobody is
                // listed.
                _ignoreSongGlobally.gameObject.SetActive(friendsToDisplay.Count > 0);
                _friendIgnoreSong.gameObject.SetActive(friendsToDisplay.Count > 0);

                _floatingScreen.gameObject.SetActive(true);
            }
            else
            {
                Plugin.Log.Debug("Not showing gloat messages and buttons");
                _ignoreSongGlobally.gameObject.SetActive(false);
                _friendIgnoreSong.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Expects a hex colour without the leading '#'. Example: "FF0000" and "Hi" give
        /// "&lt;color=#FF0000&gt;Hi&lt;/color&gt;".
        /// </summary>
        private string ColourizeText(string text, string colour)
        {
            return $"<color=#{colour}>" + text + "</color>";
        }

        private string ColourizeText(string text, Color colour)
        {
            return $"<color={colour.ToHashEntity()}>" + text + "</color>";
        }

        /// <summary>
        /// Returns right away. The API lookup runs on a thread-pool task so scene loading is not
        /// held up.
        /// </summary>
        public void SongStarted()
        {
            if (!Plugin.InSoloFreeplay)
            {
                Plugin.Log.Info("Song started outside of Solo Freeplay, not pre-loading data for Versus");
                return;
            }

            Task.Run(async () => { await SongStartedAsync(); });
        }

        public async Task SongStartedAsync()
        {
            Plugin.Log.Info("Song started, pre-loading data");
            // Cleared first so that any early return below leaves the next results screen without
            // ignore options.
            _presentIgnoreOptions = false;

            _skip = !BS_Utils.Plugin.LevelData.IsSet;
            if (_skip)
            {
                Plugin.Log.Debug("BS_Utils Level Data not set, aborting");
                return;
            }

            var beatmap = BS_Utils.Plugin.LevelData.GameplayCoreSceneSetupData.difficultyBeatmap;
            // The prefix test ignores case.
            _isOst = !beatmap.level.levelID.StartsWith("custom_level_", StringComparison.OrdinalIgnoreCase);
            if (_isOst)
                return;

            _isPractice = BS_Utils.Plugin.LevelData.GameplayCoreSceneSetupData.practiceSettings != null;
            if (_isPractice)
            {
                Plugin.Log.Debug("Playing song in practice mode.");
                return;
            }

            var levelDiff = beatmap.difficulty;
            // cuttableNotesType holds the number of cuttable notes. It is stored as the note count
            // and also gives the maximum raw score.
            var noteCount = beatmap.beatmapData.cuttableNotesType;
            var characteristic = beatmap.parentDifficultyBeatmapSet.beatmapCharacteristic.serializedName;
            // Without a SongCore hash, the song can neither be uploaded nor matched, so the whole
            // run is skipped.
            var hash = SongCore.Collections.hashForLevelID(beatmap.level.levelID);

            if (string.IsNullOrEmpty(hash))
            {
                Plugin.Log.Error("Unable to find hash for level: " + beatmap.level.levelID);
                _skip = true;
                return;
            }

            SongInfo song = new SongInfo { Hash = hash, SongName = beatmap.level.songName, SongAuthor = beatmap.level.songAuthorName };

            // Later checks override earlier ones. Example: Claws with golf enabled goes Claws,
            // then Golf, then ClawsGolf. Claws with Maul and golf goes Maul, then Golf, then back
            // to Standard at the final check.
            _lastGameMode = GameMode.Standard;
            try
            {
                if (Plugin.ClawsPresent && Plugin.IsClawsMode)
                {
                    _lastGameMode = GameMode.Claws;
                }
                if (Plugin.AlternativePlayPresent && Plugin.IsMaulMode)
                {
                    _lastGameMode = GameMode.Maul;
                }
                if (Plugin.AlternativePlayPresent && Plugin.IsSpearMode)
                {
                    _lastGameMode = GameMode.Spear;
                }
            }
            catch (Exception)
            {
                Plugin.Log.Error("Claw or Maul was indicated as present, but failed to get state.");
                // If reading the mode flags throws, the mode falls back to Standard, though the
                // golf checks below still apply.
                _lastGameMode = GameMode.Standard;
            }

            if (Plugin.cfg.GolfModeEnabled)
            {
                _lastGameMode = GameMode.Golf;
            }

            if (Plugin.cfg.GolfModeEnabled && Plugin.ClawsPresent && Plugin.IsClawsMode)
            {
                _lastGameMode = GameMode.ClawsGolf;
            }

            // claw and alt can't be on at the same time
            if (Plugin.ClawsPresent && Plugin.AlternativePlayPresent && Plugin.IsClawsMode)
            {
                if (Plugin.IsMaulMode || Plugin.IsSpearMode)
                    _lastGameMode = GameMode.Standard;
            }

            if (_lastGameMode != GameMode.Standard)
                Plugin.Log.Info($"GameMode: {_lastGameMode}");

            Plugin.Log.Info($"Song: {levelDiff}, {Utilities.ToCharacteristic(characteristic)}, {song}");

            // Sets the maximum raw score for this note count, used later as the upper bound in
            // score and challenge submissions.
            _maxRawScore = ScoreModel.MaxRawScoreForNumberOfNotes(beatmap.beatmapData.cuttableNotesType);
            _lastSong = song;
            _lastDifficulty = levelDiff;
            _lastCharacteristic = Utilities.ToCharacteristic(characteristic);
            _lastNoteCount = noteCount;

            if (Plugin.cfg.TwitchChallenges && Plugin.ChatCorePresent)
            {
                // Runs on the worker task, which is why that method moves requeuing onto the main
                // thread.
                TwitchChallenge_SongStart_Check(beatmap.level.levelID, levelDiff, _lastGameMode);
            }

            friendsToBeat.Clear();
            // Hidden friends and friends who ignore this song at this difficulty are excluded
            // before the API is asked.
            var friends = _friendsData.Friends.Where(f => !f.Hide).Where(f => !f.IsSongIgnored(_lastSong, _lastDifficulty)).ToList();
            if (friends.Any())
            {
                // Twitch friends are not sent as Steam IDs. A Twitch friend is only included
                // through the channel ID of the selected playlist.
                var steamIds = friends.Where(f => !f.Twitch).Select(f => f.SteamId).ToList();
                ulong twitchChannelId = 0;
                if (MainUIAdditions.IsPlaylistSelected && MainUIAdditions.CurrentPlaylist.Friend.Twitch)
                {
                    twitchChannelId = MainUIAdditions.CurrentPlaylist.Friend.SteamId;
                }
                // Every field above is assigned before this await, so the stored level data is
                // complete even if the results screen opens before the lookup finishes.
                var friendsPlayed = await _versusApi.GetPlayedStatus(_playerInformation.SteamId, _lastSong.Hash, _lastDifficulty, _lastCharacteristic, _lastGameMode, steamIds, twitchChannelId);
                Plugin.Log.Debug("Done getting played status");
                if (friendsPlayed.Beaten.Count > 0)
                    Plugin.Log.Info($"Still beating {friendsPlayed.Beaten.Count} friends.");
                if (friendsPlayed.ToBeat.Count > 0)
                {
                    Plugin.Log.Info($"Have {friendsPlayed.ToBeat.Count} scores to beat.");
                    // The inner join on SteamId drops API entries for friends not in the filtered
                    // local list. Each entry takes the current difficulty and the API score.
                    friendsToBeat = friendsPlayed.ToBeat.Join(friends, toBeat => toBeat.SteamId, friend => friend.SteamId, (toBeat, friend) => new { toBeat, friend })
                        .Where(data => !data.friend.IsSongIgnored(_lastSong, _lastDifficulty)).Select(data => new FriendSongDetails
                        {
                            SteamId = data.friend.SteamId,
                            Name = data.friend.Name,
                            Difficulty = _lastDifficulty,
                            Score = data.toBeat.Score
                        }).ToList();

                    Plugin.Log.Info($"Found {friendsToBeat.Count} friend{(friendsToBeat.Count == 1 ? "" : "s")} that played {_lastSong.Hash} and {(friendsToBeat.Count == 1 ? "has a" : "have")} higher score{(friendsToBeat.Count == 1 ? "" : "s")}.");

                    _friendFromPlaylist = false;
                    // check to see if soloFreePlay was started from a playlist
                    if (MainUIAdditions.IsPlaylistSelected && _lastDifficulty == MainUIAdditions.CurrentPlaylist.Difficulty)
                    {
                        _friendFromPlaylist = true;
                        _friendFromPlaylistId = friendsToBeat.FindIndex(f => f.SteamId == MainUIAdditions.CurrentPlaylist.Friend.SteamId);
                        if (_friendFromPlaylistId == -1) // friend played song, but no match on score
                        {
                            _friendFromPlaylist = false;
                            Plugin.Log.Info("Friend not found in friends to beat.");
                        }
                    }

                    // Ignore options and the friend overlay are offered only when the user has not
                    // chosen score submission only.
                    _presentIgnoreOptions = !Plugin.cfg.OnlySubmitScores;
                }
                else
                {
                    Plugin.Log.Debug("No scores to beat.");
                }
            }
        }
        #region Twitch Challenge Usage
        /// <summary>
        /// Keeps the current challenge when the started level, difficulty and mode all match it.
        /// Otherwise it puts the challenge back in the queue.
        /// </summary>
        private void TwitchChallenge_SongStart_Check(string levelId, BeatmapDifficulty difficulty, GameMode gameMode)
        {
            if (_twitchChallenge.CurrentChallenge != null)
            {
                if (_twitchChallenge.ChallengeLevel.levelID == levelId
                    && _twitchChallenge.CurrentChallenge.Difficulty == difficulty
                    && gameMode == _twitchChallenge.CurrentChallenge.GameMode)
                {
                    Plugin.Log.Info($"Twitch Challenges: Playing {_twitchChallenge.CurrentChallenge}");
                }
                else
                {
                    Plugin.Log.Info($"Twitch Challenges: Not playing {_twitchChallenge.CurrentChallenge}, re-adding to list");
                    // Called from the worker task started in SongStarted, so requeuing is moved
                    // onto the main thread.
                    Dispatcher.RunOnMainThread(() =>
                    {
                        _twitchChallenge.ReAddChallenge();
                    });
                }
            }
        }

        private void TwitchChallenge_ContinueButtonPressedEvent()
        {
            if (_twitchChallenge.CurrentChallenge != null)
            {
                // Turns golf mode off again when the finished challenge was a golf challenge.
                if (_twitchChallenge.CurrentChallenge.GameMode == GameMode.Golf) _mainUiAdditions.GolfModeToggle(false); // turn off golf toggle if necessary
                if (Plugin.cfg.SRMIntegration && Plugin.SongRequestManagerPresent)
                {
                    SongRequestManagerHelper.Dequeue(_twitchChallenge.CurrentChallenge);
                }
                Plugin.Log.Info($"Resetting Challenge");
                _twitchChallenge.ResetChallenge();
            }
        }

        /// <summary>
        /// After a failed run, it announces a retry and requeues the challenges that failed on it.
        /// Otherwise it closes the current challenge as on continue.
        /// </summary>
        private void TwitchChallenge_RestartButtonPressedEvent()
        {
            if (SongFailed)
            {
                if (_twitchChallenge.CurrentChallenge != null)
                {
                    Plugin.Log.Info($"Re-activating challenge: {_twitchChallenge.CurrentChallenge}");
                    // The message template key gets the mode suffix, for example "retry" or
                    // "retrygolf".
                    string retryMessage = DynamicText.Parse(Plugin.strings["retry" + _modeKey], _twitchChallenge.CurrentChallenge);
                    _twitchChallenge.SendChatMessage(retryMessage);
                }
                Plugin.Log.Info($"Re-adding {FailedChallenges.Count} challenges");
                foreach (var failed in FailedChallenges)
                {
                    Plugin.Log.Info($"Re-adding challenge: {failed}");
                    _twitchChallenge.AddChallenge(failed);
                }
            }
            else if (_twitchChallenge.CurrentChallenge != null)
            {
                if (Plugin.cfg.SRMIntegration && Plugin.SongRequestManagerPresent)
                {
                    SongRequestManagerHelper.Dequeue(_twitchChallenge.CurrentChallenge);
                }
                _twitchChallenge.ResetChallenge();
            }
            // Emptied so the same failures are not requeued by a second restart.
            FailedChallenges.Clear();
        }

        /// <summary>
        /// Settles the current challenge against the score and sends every item collected so far in
        /// one submission. Example (golf): 98 against a challenge score of 100 is a beat, with
        /// damage 2.
        /// </summary>
        private StringBuilder TwitchChallenge_ResolveChallenge(int modifiedScore, int rawScore, bool fullCombo, int cutCount, int noteCount, ref List<ChallengeItem> challenges, ref List<FriendSongDetails> friendsBeaten)
        {
            StringBuilder gloatMessage = new StringBuilder();
            var challenge = _twitchChallenge.CurrentChallenge;
            if (challenge != null)
            {
                challenge.NewScore = modifiedScore;
                var beat = _lastGameMode == GameMode.Golf ? modifiedScore < challenge.TwitchUserScore : modifiedScore > challenge.TwitchUserScore;

                var damage = Math.Abs(modifiedScore - challenge.TwitchUserScore);

                var challengeItem = new ChallengeItem() { Status = beat ? ChallengeStatus.Beat : ChallengeStatus.Lost, Key = challenge.ChallengeKey };
                challenges.Add(challengeItem);
                // The returned value is not used, so the submission does not block the result
                // handler.
                _versusApi.SubmitTwitchChallenge(challenge.Hash, challenge.Difficulty, challenge.Characteristic, challenge.GameMode, modifiedScore, rawScore, _maxModifiedScore, _maxRawScore,
                    _modifiers, fullCombo ? 1 : 0, cutCount, noteCount, challenges);
                // The challenger is removed from the beaten list so they are not also listed in
                // the friend beat gloat.
                friendsBeaten.RemoveAll(f => f.SteamId == challenge.SteamId);
                if (beat)
                {
                    Plugin.Log.Info($"Twitch Challenge: Beat {challenge.Username}'s challenge of {challenge}, by {damage}.");
                    gloatMessage.AppendLine(ColourizeText(challenge.Username ?? "", Plugin.cfg.BeatTextColour) + " has been defated by " + ScoreFormatter.Format(Math.Abs(damage)) + " points!");
                    string beatMessage = DynamicText.Parse(Plugin.strings["beat" + _modeKey], challenge);
                    _twitchChallenge.SendChatMessage(beatMessage);
                }
                else
                {
                    Plugin.Log.Info($"Twitch Challenge: Failed to beat {challenge.Username}'s challenge of {challenge}, by {Math.Abs(damage)}.");
                    gloatMessage.AppendLine("You failed " + ColourizeText(challenge.Username + "'s", Plugin.cfg.FailedTextColour) +
                                            " challenge by " + ScoreFormatter.Format(Math.Abs(damage)) + " points!");
                    string failMessage = DynamicText.Parse(Plugin.strings["lost" + _modeKey], challenge);
                    _twitchChallenge.SendChatMessage(failMessage);
                }
            }
            return gloatMessage;
        }

        /// <summary>
        /// Every matching queued challenge is removed from the queue before it is resolved, so each
        /// one is settled only once. Failed ones go into FailedChallenges so a restart can queue
        /// them again. The isTwitchChallenge parameter receives twitchChallengeActive. When that is
        /// true, the shared challenges list is submitted later by TwitchChallenge_ResolveChallenge
        /// instead of here. scoreSubmitted is true whenever anything matched.
        /// </summary>
        private string TwitchChallenge_ResolveAdditionalChallenges(LevelCompletionResults levelResults, int modifiedScore, int rawScore, bool isTwitchChallenge, ref List<ChallengeItem> challenges, out bool scoreSubmitted)
        {
            string gloatMessage = string.Empty;
            scoreSubmitted = false;
            Plugin.Log.Info($"Twitch Challenges: Resolving any possible challenges currently in list");
            // Matches queued challenges on hash, difficulty, characteristic and the mode recorded
            // at song start.
            var matchingChallenges = _twitchChallenge.Challenges.GetMatchingChallenges(_lastSong.Hash, _lastDifficulty, _lastCharacteristic, _lastGameMode);
            if (matchingChallenges.Count > 0)
            {
                Plugin.Log.Info($"There were {matchingChallenges.Count} twitch challenges that need to be resolved.");
                _twitchChallenge.RemoveChallenges(matchingChallenges);
                List<string> beat = new List<string>();
                List<string> lost = new List<string>();
                List<string> failed = new List<string>();
                foreach (var challenge in matchingChallenges)
                {
                    var challengeItem = new ChallengeItem() { Key = challenge.ChallengeKey };
                    // Every challenge on one run shares the same end state, so the Failed list
                    // never mixes with Beat or Lost.
                    if (levelResults.levelEndStateType == LevelEndStateType.Cleared)
                    {
                        challenge.NewScore = modifiedScore;
                        var beatTwitch = _lastGameMode == GameMode.Golf ? modifiedScore < challenge.TwitchUserScore : modifiedScore > challenge.TwitchUserScore;
                        challengeItem.Status = beatTwitch ? ChallengeStatus.Beat : ChallengeStatus.Lost;
                        if (beatTwitch)
                        {
                            beat.Add(challenge.Username);
                            if (Plugin.cfg.ShowAdditionalGloats && !Plugin.cfg.AdditionalGloatsSummary)
                            {
                                string beatMessage = DynamicText.Parse(Plugin.strings["beat" + _modeKey], challenge);
                                _twitchChallenge.SendChatMessage(beatMessage);
                            }
                        }
                        else
                        {
                            lost.Add(challenge.Username);
                            if (Plugin.cfg.ShowAdditionalGloats && !Plugin.cfg.AdditionalGloatsSummary)
                            {
                                string lostMessage = DynamicText.Parse(Plugin.strings["lost" + _modeKey], challenge);
                                _twitchChallenge.SendChatMessage(lostMessage);
                            }
                        }
                    }
                    else
                    {
                        challengeItem.Status = ChallengeStatus.Failed;
                        failed.Add(challenge.Username);
                        if (Plugin.cfg.ShowAdditionalGloats && !Plugin.cfg.AdditionalGloatsSummary)
                        {
                            string failedMessage = DynamicText.Parse(Plugin.strings["failed" + _modeKey], challenge);
                            _twitchChallenge.SendChatMessage(failedMessage);
                        }
                        // Failed challenges are kept so that the restart handler can put them back
                        // in the queue.
                        FailedChallenges.Add(challenge);
                    }
                    challenges.Add(challengeItem);
                }

                // One template is picked from the counts. Because failures never mix with beats or
                // losses and at least one challenge matched, one branch always applies. Example:
                // beat 2, lost 0 picks "summarybeat".
                if (Plugin.cfg.ShowAdditionalGloats && Plugin.cfg.AdditionalGloatsSummary)
                {
                    Plugin.Log.Info($"Showing summary gloat message");
                    var summary = new { beat = beat.Count, lost = lost.Count, fail = failed.Count };
                    string summaryMessage = string.Empty;
                    if (summary.fail > 0 && summary.beat == 0 && summary.lost == 0)
                    {
                        summaryMessage = DynamicText.Parse(Plugin.strings["summaryfailed" + _modeKey], summary);
                    }
                    else if (summary.beat > 0 && summary.lost > 0)
                    {
                        summaryMessage = DynamicText.Parse(Plugin.strings["summarybeatlost" + _modeKey], summary);
                    }
                    else if (summary.beat > 0 && summary.lost == 0)
                    {
                        summaryMessage = DynamicText.Parse(Plugin.strings["summarybeat" + _modeKey], summary);
                    }
                    else if (summary.beat == 0 && summary.lost > 0)
                    {
                        summaryMessage = DynamicText.Parse(Plugin.strings["summarylost" + _modeKey], summary);
                    }
                    _twitchChallenge.SendChatMessage(summaryMessage);
                }

                // Example: beat 2, lost 1 gives "You beat 2 challenges, but lost 1 challenge!".
                // Beat 1, lost 0 gives "You beat 1 challenge!".
                if (levelResults.levelEndStateType == LevelEndStateType.Cleared)
                {
                    if (beat.Count > 0)
                    {
                        gloatMessage = $"You beat {beat.Count} challenge{(beat.Count > 1 ? "s" : "")}";
                        if (lost.Count == 0)
                            gloatMessage += "!";
                    }
                    if (lost.Count > 0)
                    {
                        gloatMessage += string.IsNullOrEmpty(gloatMessage) ? "You lost " : ", but lost ";
                        gloatMessage += $"{lost.Count} challenge{(lost.Count > 1 ? "s" : "")}!";
                    }
                }
                else
                {
                    // Runs that did not clear are submitted with a modified score of 0.
                    modifiedScore = 0;
                }

                // With no active challenge, the items are submitted here. Otherwise the
                // current-challenge resolution submits them together with its own item.
                if (!isTwitchChallenge)
                {
                    var fullCombo = levelResults.fullCombo;
                    var goodCuts = levelResults.goodCutsCount;
                    _ = _versusApi.SubmitTwitchChallenge(_lastSong.Hash, _lastDifficulty, _lastCharacteristic, _lastGameMode, modifiedScore, rawScore, _maxModifiedScore, _maxRawScore,
                        _modifiers, fullCombo ? 1 : 0, goodCuts, _lastNoteCount, challenges);
                }

                scoreSubmitted = true;
            }

            return gloatMessage;
        }

        /// <summary>
        /// Records the current challenge as Failed, submits zero scores with -1 for combo, cuts and
        /// note count, and sends the failed chat message.
        /// </summary>
        private void TwitchChallenge_FailedSong(ref List<ChallengeItem> challenges)
        {
            if (_twitchChallenge.CurrentChallenge == null)
                return;

            var challenge = _twitchChallenge.CurrentChallenge;
            var challengeItem = new ChallengeItem() { Status = ChallengeStatus.Failed, Key = challenge.ChallengeKey };
            challenges.Add(challengeItem);
            _versusApi.SubmitTwitchChallenge(challenge.Hash, challenge.Difficulty, challenge.Characteristic, challenge.GameMode, 0, 0, _maxModifiedScore, _maxRawScore,
                _modifiers, -1, -1, -1, challenges);

            string failMessage = DynamicText.Parse(Plugin.strings["failed" + _modeKey], challenge);
            _twitchChallenge.SendChatMessage(failMessage);
        }

        /// <summary>
        /// A challenge counts as active whenever one is set as current, whatever level is being
        /// played.
        /// </summary>
        private bool TwitchChallenge_IsActive()
        {
            return _twitchChallenge.CurrentChallenge != null;
        }
        #endregion
        /// <summary>
        /// Ignores the song only for the friend chosen in the selector, at that friend's stored
        /// difficulty. The friend is remembered for preselection next time, and the button is
        /// disabled until the next results screen.
        /// </summary>
        private void IgnoreSongForFriend()
        {
            var friend = _displayedFriends[_selectedFriend];
            Plugin.Log.Info($"{friend.Name} is clearly superior, ignoring song. {_lastSong.Hash}");
            _lastFriendSelectedSteamId = friend.SteamId;

            _friendsData.GetFriendBySteamId(friend.SteamId).IgnoreSong(_lastSong, friend.Difficulty);
            _friendIgnoreSong.interactable = false;
        }

        /// <summary>
        /// Adds the song to the global ignore list, then disables the selector and both buttons,
        /// since no further choice applies to this song.
        /// </summary>
        void IgnoreSongGlobally()
        {
            Plugin.Log.Debug("Yep, not playing this song again.");

            IgnoredSongs.IgnoreSong(_lastSong);
            _ignoreSongGlobally.interactable = false;
            _friendListSetting.enabled = false;
            _friendIgnoreSong.interactable = false;
        }
    }
}
