/*
 * Handles Twitch chat commands for Versus challenges by turning chat input into routed method
 * calls. Initialize builds a route table from this class's own methods, and Parse joins a command
 * and its arguments into a slash path, routes it, and invokes the matched method with the chat
 * user first and the route values after. Moderator commands open or close challenges, ignore the
 * current song or clear the queue; anyone can list challenges or see the current one. The
 * /challenge variants check settings, limits, the song key, difficulty and mode, ask VersusApi for
 * a score comparison, then queue a ChallengeModel in TwitchChallenge and mirror it to SRM. Every
 * reply goes through TwitchChallenge.SendChatMessage using templates from Plugin.strings.
 */
using HMUI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Versus.DataAccess;
using Versus.Enums;
using Versus.Misc;
using Versus.Models;
using Versus.Twitch.Enums;
using Versus.Twitch.Models;
using Versus.VersusRepo;
using Zenject;

namespace Versus.Twitch
{
    public class Commands : IInitializable
    {
        /// <summary>
        /// Stays null until Initialize runs, and Parse dereferences it, so Parse must not be called
        /// before Initialize.
        /// </summary>
        private RouteTable Routes;

        /// <summary>
        /// Zenject fills these fields after construction, so the empty constructor cannot use them;
        /// Initialize is called by Zenject once injection is done.
        /// </summary>
        [Inject]
        private VersusApi _versusApi;

        [Inject]
        private TwitchChallenge _twitchChallenge;

        [Inject]
        private Settings _settings;

        public Commands()
        {
        }

        /// <summary>
        /// Filled by Initialize with each route's first template segment, lowercased and without
        /// duplicates.
        /// </summary>
        public List<string> ValidCommands { get; private set; } = new List<string>();

        #region Commands

        /// <summary>
        /// Both templates route to the same method, and only moderators and above may use them.
        /// </summary>
        [Command("/vs/open", MinLevel = UserLevel.Moderator)]
        [Command("/vs/accept", MinLevel = UserLevel.Moderator)]
        public void ChallengeAccepting(ChatUser twitchUser)
        {
            // The announcement is sent only when the config reports challenges closed, but the
            // flag is still set and the button refreshed on every call.
            if (!Plugin.cfg.ChallengesOpen)
            {
                var message = Plugin.strings["open"].Parse();
                _twitchChallenge.SendChatMessage(message);
            }

            _settings.ChallengesOpen = true;
            _twitchChallenge.RefreshChallengeOpenButton();
        }

        [Command("/vs/close", MinLevel = UserLevel.Moderator)]
        [Command("/vs/refuse", MinLevel = UserLevel.Moderator)]
        public void ChallengeRefusing(ChatUser twitchUser)
        {
            // Mirrors ChallengeAccepting: the announcement is sent only when the config reports
            // challenges open.
            if (Plugin.cfg.ChallengesOpen)
            {
                var message = Plugin.strings["closed"].Parse();
                _twitchChallenge.SendChatMessage(message);
            }

            _settings.ChallengesOpen = false;
            _twitchChallenge.RefreshChallengeOpenButton();
        }

        [Command("/vs/list")]
        public void ListChallenges(ChatUser twitchUser)
        {
            var challenges = _twitchChallenge.Challenges.All();
            // An empty queue gets a fixed reply and nothing else.
            if (challenges.Count == 0)
            {
                _twitchChallenge.SendChatMessage("No pending challenges.");
                return;
            }
            // Limit to 15 in case we manage to have more in the list on a busy day
            var challengeList = challenges.Take(15).ToList();

            // With 18 pending challenges, the first 15 are joined as "name (key, user)" and the
            // text ends with ", ... and 3 more songs."
            var listStr = new StringBuilder();
            listStr.Append(string.Join(", ",
                challengeList.Select(c => $"{c.SongName} ({c.SongKey}, {c.Username})")));
            if (challenges.Count - challengeList.Count > 0)
                listStr.Append($", ... and {challenges.Count - challengeList.Count} more songs.");

            _twitchChallenge.SendChatMessage(listStr.ToString());
        }

        [Command("/vs/current")]
        public void CurrentChallenge(ChatUser twitchUser)
        {
            // With no current challenge, the nocurrentchallenge template is sent instead.
            if (_twitchChallenge.CurrentChallenge == null)
            {
                var noInfoMessage = Plugin.strings["nocurrentchallenge"].Parse();
                _twitchChallenge.SendChatMessage(noInfoMessage);
                return;
            }

            var message = Plugin.strings["showcurrentchallenge"].Parse(_twitchChallenge.CurrentChallenge);
            _twitchChallenge.SendChatMessage(message);
        }

        [Command("/vs/ban", MinLevel = UserLevel.Moderator)]
        [Command("/vs/block", MinLevel = UserLevel.Moderator)]
        [Command("/vs/ignore", MinLevel = UserLevel.Moderator)]
        public void BanCurrentChallenge(ChatUser twitchUser)
        {
            // Only the current challenge can be ignored; with none set, the command does nothing
            // and sends no reply.
            var challenge = _twitchChallenge.CurrentChallenge;
            if (!(challenge is null))
            {
                var songInfo = new SongInfo()
                { Hash = challenge.Hash, SongName = challenge.SongName, SongAuthor = challenge.Author };
                // A song already on the ignore list is not added again, and the alreadyignored
                // reply is sent instead.
                if (!IgnoredSongs.IsIgnored(songInfo))
                {
                    IgnoredSongs.IgnoreSong(songInfo);
                    var message = Plugin.strings["ignorechallenge"].Parse(twitchUser, challenge);
                    _twitchChallenge.SendChatMessage(message);
                }
                else
                {
                    var message = Plugin.strings["alreadyignored"].Parse(twitchUser, challenge);
                    _twitchChallenge.SendChatMessage(message);
                }
            }
        }

        [Command("/vs/clear", MinLevel = UserLevel.Moderator)]
        public void ClearChallenges(ChatUser twitchUser)
        {
            var challenges = _twitchChallenge.Challenges.All();
            _twitchChallenge.Challenges.Clear();

            // Each pending challenge is also dequeued from SRM, but only when integration is
            // enabled and SRM is loaded.
            if (_settings.SRMIntegration && Plugin.SongRequestManagerPresent)
                foreach (var challenge in challenges)
                    SongRequestManagerHelper.Dequeue(challenge);
        }

        [Command("/challenge")]
        public void ChallengeInfo(ChatUser twitchUser)
        {
            var message = string.Empty;

            // A bare /challenge replies with the refusing template while challenges are closed,
            // and with the help template otherwise.
            if (!_settings.ChallengesOpen)
            {
                message = Plugin.strings["refusing"].Parse(twitchUser);
                _twitchChallenge.SendChatMessage(message);
                return;
            }

            message = Plugin.strings["help"].Parse(twitchUser);
            _twitchChallenge.SendChatMessage(message);
        }

        [Command("/challenge/{songKey}")]
        public void Challenge(ChatUser twitchUser, string songKey)
        {
            Plugin.Log.Info("Challenge of " + songKey);
            // Passes null for both difficulty and mode; the full overload treats null and empty
            // alike because it tests with IsNullOrEmpty.
            Challenge(twitchUser, songKey, null, null);
        }

        [Command("/challenge/{songKey}/{param}")]
        public void Challenge(ChatUser twitchUser, string songKey, string param)
        {
            // An empty extra segment ends the command silently.
            if (string.IsNullOrEmpty(param)) return;

            // The difficulty and mode keys share no name, even ignoring case, so at most one flag
            // is true; "/challenge/1a3f/e+" gives difficulty "e+" and an empty mode.
            var isDifficulty = ValidDifficulties.Keys.Any(s => s.Equals(param, StringComparison.OrdinalIgnoreCase));
            var isGameMode = ValidGameModes.Keys.Any(s => s.Equals(param, StringComparison.OrdinalIgnoreCase));

            if (isDifficulty || isGameMode)
            {
                var difficulty = isDifficulty ? param : string.Empty;
                var gameMode = isGameMode ? param : string.Empty;

                Challenge(twitchUser, songKey, difficulty, gameMode);
                return;
            }

            // A segment that is neither a difficulty nor a mode is echoed back in the
            // invaliddiffmode reply.
            var message = Plugin.strings["invaliddiffmode"].Parse(twitchUser, new { param });
            _twitchChallenge.SendChatMessage(message);
        }

        [Command("/challenge/{songKey}/{difficulty}/{gameMode}")]
        public async void Challenge(ChatUser chatUser, string songKey, string difficulty, string gameMode)
        {
            var twitchName = chatUser.DisplayName;
            // The numeric id is used both for the API comparison and for counting this user's
            // queued challenges.
            var twitchId = Convert.ToInt32(chatUser.Id);

            // Checks run in order: open state, SRM blacklist and limits, per-user limit, key,
            // difficulty, mode, mode config, required mods, then the API call. Each failure
            // replies once and returns.
            if (!_settings.ChallengesOpen)
            {
                var message = Plugin.strings["refusing"].Parse(chatUser);
                _twitchChallenge.SendChatMessage(message);
                Plugin.Log.Debug("Challenges are currently not open");

                return;
            }

            // SRM Blacklist check
            if (Plugin.SongRequestManagerPresent && _settings.SRMIntegration)
            {
                // The blacklist is consulted only when SRMUseBlacklist is on.
                if (_settings.SRMUseBlacklist && SongRequestManagerHelper.Blacklisted(songKey))
                {
                    var message = Plugin.strings["srmblacklisted"].Parse(chatUser, new { songKey });
                    _twitchChallenge.SendChatMessage(message);
                    Plugin.Log.Debug("Song " + songKey + " is currently blacklisted by SRM");

                    return;
                }

                if (_settings.SRMUseLimits)
                {
                    // Any non-empty string from CanRequest is sent to chat exactly as returned and
                    // stops the request.
                    var limitResponse = SongRequestManagerHelper.CanRequest(chatUser);
                    if (!string.IsNullOrEmpty(limitResponse))
                    {
                        _twitchChallenge.SendChatMessage(limitResponse);
                        Plugin.Log.Debug("User " + chatUser.UserName + " currently at SRM limits for requests");

                        return;
                    }
                }
            }

            //sub priviledge
            var challengeLimit = _settings.UserChallengeLimit;

            // With user 1, sub 3, mod 2 and VIP bonus 1, a subscribing VIP moderator gets
            // max(1,3)=3, then max(3,2)=3, then 3+1=4.
            if (chatUser.IsSubscriber)                            //if sub and higher limit, use sub value
                challengeLimit = Math.Max(challengeLimit, _settings.SubChallengeLimit);

            if (chatUser.IsModerator)                             //if mod and higher limit, use mod value
                challengeLimit = Math.Max(challengeLimit, _settings.ModChallengeLimit);

            if (chatUser.IsVip)                                    //if vip, add a bonus
                challengeLimit += _settings.VipBonusChallenges;

            // Only applies to non streamer
            if (!chatUser.IsBroadcaster)
            {
                // A limit of 0 means this user may not challenge at all, and the notallowed
                // template is sent.
                if (challengeLimit == 0)
                {
                    var message = Plugin.strings["notallowed"].Parse(chatUser);
                    _twitchChallenge.SendChatMessage(message);
                    Plugin.Log.Debug("User " + chatUser.UserName + " not allowed to request, limits are at 0");
                    return;
                }

                // The limit counts challenges already queued for this user id, so a limit of 4
                // rejects the fifth.
                if (_twitchChallenge.Challenges.GetChallengeCountFor(twitchId) >= challengeLimit)
                {
                    var message = Plugin.strings["limitreached"].Parse(chatUser, new { limit = challengeLimit });
                    _twitchChallenge.SendChatMessage(message);
                    Plugin.Log.Debug("User " + chatUser.UserName + " has reached challenge limit");
                    return;
                }
            }

            // The whole key must be 1 to 6 hex characters, in either case.
            if (!SongKeyMatch.IsMatch(songKey)) //length
            {
                // Keys such as "1a3g" or "0x1a" fail the anchored pattern. Six hex digits top out
                // at 0xFFFFFF, which is 16777215 and fits in an int.
                var message = Plugin.strings["invalidsongkey"].Parse(chatUser);
                _twitchChallenge.SendChatMessage(message);
                Plugin.Log.Debug("Song " + songKey + " is invalid");
                return;
            }

            // HexNumber takes no "0x" prefix. "1a3f" parses to 6719.
            if (!int.TryParse(songKey, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var songKeyValue)) //format
            {
                var message = Plugin.strings["invalidsongkey"].Parse(chatUser);
                _twitchChallenge.SendChatMessage(message);
                Plugin.Log.Debug("Song " + songKey + " is invalid");
                return;
            }

            // An empty difficulty is allowed and skips this check.
            if (!string.IsNullOrEmpty(difficulty) //has difficulty param
                && !ValidDifficulties.Keys.Any(s => s.Equals(difficulty, StringComparison.OrdinalIgnoreCase))) //and it's wrong
            {
                var message = Plugin.strings["invaliddifficulty"].Parse(chatUser, new { validdifficulties = String.Join(", ", ValidDifficulties.Keys) });
                _twitchChallenge.SendChatMessage(message);
                Plugin.Log.Debug("Difficulty " + difficulty + " is invalid");
                return;
            }

            // Null is passed to the API as no particular difficulty.
            BeatmapDifficulty? diffValue = null; //aka Any
            if (!string.IsNullOrEmpty(difficulty))
            {
                // First cannot fail here because the Any check above passed; the match ignores
                // case, so "e+" gives ExpertPlus.
                var entry = ValidDifficulties.First(s => s.Key.Equals(difficulty, StringComparison.OrdinalIgnoreCase));
                diffValue = entry.Value;
            }

            if (!string.IsNullOrEmpty(gameMode) //has game mode param
                && !ValidGameModes.Keys.Any(s => s.Equals(gameMode, StringComparison.OrdinalIgnoreCase))) //and it's wrong
            {
                var message = Plugin.strings["invalidgamemode"].Parse(chatUser, new { validgamemodes = string.Join(", ", ValidGameModes.Keys) });
                _twitchChallenge.SendChatMessage(message);
                Plugin.Log.Debug("Game mode " + gameMode + " is invalid");
                return;
            }

            // ValidGameModes has no Standard key, so Standard is only reached by leaving the mode
            // out.
            var gameModeValue = GameMode.Standard;
            if (!string.IsNullOrEmpty(gameMode))
            {
                var entry = ValidGameModes.First(s => s.Key.Equals(gameMode, StringComparison.OrdinalIgnoreCase));
                gameModeValue = entry.Value;
            }

            // The config key is built from the mode name, such as "ChallengeGolf"; Standard needs
            // "ChallengeStandard" to be true as well.
            if (!Plugin.cfg.Get<bool>("Challenge" + gameModeValue.ToString()))
            {
                var message = Plugin.strings["modedisabled"].Parse(chatUser, new { mode = gameModeValue.ToString() });
                _twitchChallenge.SendChatMessage(message);
                Plugin.Log.Debug("Challenges for " + gameMode + " are disabled");
                return;
            }

            // Claws and Maul challenges also need their mods loaded, and each has its own reply
            // when the mod is missing.
            if (gameModeValue == GameMode.Claws && !Plugin.ClawsPresent)
            {
                var message = Plugin.strings["noclawsmod"].Parse(chatUser);
                _twitchChallenge.SendChatMessage(message);
                Plugin.Log.Debug("Claws mod is not present");
                return;
            }

            if (gameModeValue == GameMode.Maul && !Plugin.AlternativePlayPresent)
            {
                var message = Plugin.strings["nomaulmod"].Parse(chatUser);
                _twitchChallenge.SendChatMessage(message);
                Plugin.Log.Debug("Alternative play mod is not present");
                return;
            }

            // For "/challenge/1a3f/E+" this sends key value 6719, ExpertPlus and Standard.
            var twitchResponse = await _versusApi.CompareTwitch(twitchId, twitchName, songKeyValue, diffValue, gameModeValue);
            // A null response is only logged; the user gets no chat reply.
            if (twitchResponse == null)
            {
                Plugin.Log.Error("Unable to do twitch comparison.");
                return;
            }

            // Standard uses the base template names, while other modes append the lowercase mode
            // name, so Golf turns "alreadyissued" into "alreadyissuedgolf".
            var modeKey = gameModeValue == GameMode.Standard ? string.Empty : gameModeValue.ToString().ToLowerInvariant();
            // Checks on a valid response run in order: ignored hash, same as current, already
            // queued, user already ahead, length limits, then availability. Only the last case
            // queues the challenge.
            if (twitchResponse.Valid)
            {
                // not over time limits etc
                var challengeModel = new ChallengeModel(chatUser, twitchResponse);

                // The ignore lookup uses only the hash from the response.
                if (IgnoredSongs.IsIgnored(new SongInfo() { Hash = challengeModel.Hash }))
                {
                    var message = Plugin.strings["songignored"].Parse(chatUser, challengeModel);
                    _twitchChallenge.SendChatMessage(message);
                }
                else if (_twitchChallenge.CurrentChallenge == challengeModel)
                {
                    var message = Plugin.strings["currentchallenge" + modeKey].Parse(challengeModel);
                    _twitchChallenge.SendChatMessage(message);
                }
                else if (_twitchChallenge.Challenges.Contains(challengeModel))
                {
                    var message = Plugin.strings["alreadyissued" + modeKey].Parse(chatUser, challengeModel);
                    _twitchChallenge.SendChatMessage(message);
                }
                else if (twitchResponse.UserScore != 0 && //has a score
                         ((gameModeValue == GameMode.Golf)
                                 ? twitchResponse.UserScore < twitchResponse.TwitchUserScore //if golf, is user lower
                                 : twitchResponse.UserScore >= twitchResponse.TwitchUserScore))//if not golf, is user higher or eq
                {
                    // A UserScore of 0 counts as no score. In Golf lower wins, so 40 against 45
                    // counts as already beating; in other modes a tie, such as 900000 against
                    // 900000, counts too.
                    var message = Plugin.strings["alreadybeating" + modeKey].Parse(chatUser, challengeModel);
                    _twitchChallenge.SendChatMessage(message);
                }
                else
                {
                    // checks if chosen song is shorter or longer than the specified song length limits
                    if (twitchResponse.SongInfo.Length > 0)
                    {
                        // Song length is in seconds and the limits are in minutes; with a 2-minute
                        // minimum, a 95-second song is refused with the length shown as "1m35s".
                        if (Plugin.cfg.ChallengeMinLength > 0 && twitchResponse.SongInfo.Length < _settings.ChallengeMinLength * 60) // convert to seconds
                        {
                            var message = Plugin.strings["minlength"].Parse(chatUser, challengeModel, new { min = _settings.ChallengeMinLength, length = FormatTimeFromSeconds(twitchResponse.SongInfo.Length) });
                            _twitchChallenge.SendChatMessage(message);
                            return;
                        }
                        else if (Plugin.cfg.ChallengeMaxLength > 0 && twitchResponse.SongInfo.Length > Plugin.cfg.ChallengeMaxLength * 60) // convert to seconds
                        {
                            // With a 5-minute maximum, anything over 300 seconds is refused. A
                            // length of 0 skips both limit checks.
                            var message = Plugin.strings["maxlength"].Parse(chatUser, challengeModel, new { max = _settings.ChallengeMaxLength, length = FormatTimeFromSeconds(twitchResponse.SongInfo.Length) });
                            _twitchChallenge.SendChatMessage(message);
                            return;
                        }
                    }

                    //whether the beatmap is actually available for the current game mode and version
                    if (twitchResponse.SongInfo.IsAvailable)
                    {
                        // The reply depends on whether the user has a score, but both paths queue
                        // the challenge.
                        if (twitchResponse.UserScore == 0)
                        {
                            var message = Plugin.strings["issuednotplayed" + modeKey].Parse(chatUser, challengeModel);
                            _twitchChallenge.SendChatMessage(message);
                        }
                        else
                        {
                            var message = Plugin.strings["issuedplayed" + modeKey].Parse(chatUser, challengeModel);
                            _twitchChallenge.SendChatMessage(message);
                        }

                        // The challenge is queued after the reply and is then mirrored to SRM when
                        // integration is on and SRM is loaded.
                        _twitchChallenge.AddChallenge(challengeModel);
                        if (_settings.SRMIntegration && Plugin.SongRequestManagerPresent)
                            SongRequestManagerHelper.Enqueue(chatUser, songKey, challengeModel);
                    }
                    else
                    {
                        // Unavailable maps are reported and not queued.
                        var message = Plugin.strings["notavailable"].Parse(chatUser, challengeModel);
                        _twitchChallenge.SendChatMessage(message);
                    }
                }
            }
            else
            {
                // An invalid response with no error value, or with an error not listed below,
                // sends no reply.
                if (twitchResponse.Error.HasValue)
                {
                    switch (twitchResponse.Error.Value)
                    {
                        case UserValidationError.StreamerNotLinked:
                            // Both not-linked replies are suppressed when ShowLinkMessage is off.
                            if (!_settings.ShowLinkMessage)
                                break;
                            var streamerNotLinkedMessage = Plugin.strings["streamernotlinked"].Parse(chatUser);
                            _twitchChallenge.SendChatMessage(streamerNotLinkedMessage);
                            break;

                        case UserValidationError.UserNotLinked:
                            if (!_settings.ShowLinkMessage)
                                break;
                            var notLinkedMessage = Plugin.strings["notlinked"].Parse(chatUser);
                            _twitchChallenge.SendChatMessage(notLinkedMessage);
                            break;

                        case UserValidationError.InvalidSong:
                            var invalidSongMessage = Plugin.strings["invalidsong"].Parse(chatUser, new { songKey });
                            _twitchChallenge.SendChatMessage(invalidSongMessage);
                            break;

                        case UserValidationError.UserHasNotPlayed:
                            // This template gets the response's SongInfo rather than a
                            // ChallengeModel.
                            var notPlayedMessage = Plugin.strings["usernotplayed" + modeKey].Parse(chatUser, twitchResponse.SongInfo);
                            _twitchChallenge.SendChatMessage(notPlayedMessage);
                            break;

                        case UserValidationError.MultipleSongs:
                            // Every candidate's key and name are listed, and the first song's name
                            // serves as the example in the reply.
                            var keys = string.Join(",", twitchResponse.Songs.Select(s => s.SongKey));
                            var names = string.Join(",", twitchResponse.Songs.Select(s => s.SongName + " (" + s.SongKey + ")"));
                            var example = twitchResponse.Songs.First().SongName;
                            var multipleSongsMessage = Plugin.strings["multiplesongs"].Parse(chatUser, new { validSongKeys = keys, validSongs = names, songName = example });
                            _twitchChallenge.SendChatMessage(multipleSongsMessage);
                            break;
                    }
                }
            }
        }

        internal static string FormatTimeFromSeconds(int seconds)
        {
            // For 3725 seconds: 1 hour with 125 left over, 2 minutes and 5 seconds, so "1h02m05s";
            // 95 seconds gives "1m35s".
            var hours = seconds / 3600;
            var remainingTime = seconds % 3600;
            var mins = remainingTime / 60;
            var secs = remainingTime % 60;

            return hours > 0
                ? $"{hours}h{mins:D2}m{secs:D2}s"
                : $"{mins}m{secs:D2}s";
        }

        #endregion Commands

        public void Initialize()
        {
            // GetMethods returns the public methods, instance and static, and RouteTable.Create
            // builds the routes from them.
            Routes = RouteTable.Create(GetType().GetMethods());

            Plugin.Log.Debug($"Found {Routes.Routes.Count()} command routes.");
            foreach (var route in Routes.Routes)
            {
                // The first segment is lowercased before the check, so commands differing only by
                // case are stored once.
                var command = route.Template.Segments[0].Value;
                if (!(ValidCommands.Contains(command.ToLowerInvariant())))
                    ValidCommands.Add(command.ToLowerInvariant());
            }
        }

        internal class Command
        {
            public string Name { get; set; }
            public MethodInfo Method { get; set; }
            public List<CommandParameter> Parameters { get; set; } = new List<CommandParameter>();
        }

        internal class CommandParameter
        {
            public string Name { get; set; }
            public Type Type { get; set; }
            public int Position { get; set; }
            public bool HasDefaultValue { get; set; }
            public object DefaultValue { get; set; }
        }

        public void Parse(ChatUser chatUser, string command, string[] args)
        {
            Plugin.Log.Debug("Command: " + command + "; Args: " + string.Join(",", args));
            // Command "challenge" with args ["1a3f","E+"] becomes "/challenge/1a3f/E+"; with no
            // args it stays "/challenge".
            var line = "/" + command;
            if (args.Any()) //we have parameters
            {
                line += "/";
                line += string.Join("/", args);
            }

            Plugin.Log.Debug(line ?? "");
            var routeContext = new RouteContext(line, chatUser); //bright idea
            Routes.Route(routeContext);

            // When no route matches, nothing is invoked and no reply is sent.
            if (routeContext.Method != null)
            {
                Plugin.Log.Debug("Found command route: " + routeContext.Method.Name);
                // The chat user is always the first argument and the route values follow in their
                // given order, so every command method must take a ChatUser first.
                var @params = new List<object> { chatUser };
                if (routeContext.Parameters != null)
                    @params.AddRange(from p in routeContext.Parameters
                                     select p.Value);

                routeContext.Method.Invoke(this, @params.ToArray());
            }
        }

        #region Private variables

        /// <summary>
        /// Keys come from enum names such as "ExpertPlus" plus short aliases. Lookups scan the keys
        /// with OrdinalIgnoreCase, not the dictionary's own comparer.
        /// </summary>
        private readonly Dictionary<string, BeatmapDifficulty> ValidDifficulties = new Dictionary<string, BeatmapDifficulty>
        {
            { BeatmapDifficulty.Easy.ToString(), BeatmapDifficulty.Easy },
            { BeatmapDifficulty.Normal.ToString(), BeatmapDifficulty.Normal },
            { "N", BeatmapDifficulty.Normal },
            { BeatmapDifficulty.Hard.ToString(), BeatmapDifficulty.Hard },
            { "H", BeatmapDifficulty.Hard },
            { BeatmapDifficulty.Expert.ToString(), BeatmapDifficulty.Expert },
            { "E", BeatmapDifficulty.Expert },
            { BeatmapDifficulty.ExpertPlus.ToString(), BeatmapDifficulty.ExpertPlus },
            { "Expert+", BeatmapDifficulty.ExpertPlus },
            { "E+", BeatmapDifficulty.ExpertPlus }
        };

        /// <summary>
        /// Standard is not listed; it is the mode used when none is given.
        /// </summary>
        private readonly Dictionary<string, GameMode> ValidGameModes = new Dictionary<string, GameMode>
        {
            { GameMode.Claws.ToString(), GameMode.Claws },
            { "C", GameMode.Claws },
            { GameMode.Maul.ToString(), GameMode.Maul },
            { "M", GameMode.Maul },
            { GameMode.Golf.ToString(), GameMode.Golf },
            { "G", GameMode.Golf },
        };

        /*1-6 digit hex number*/
        private readonly Regex SongKeyMatch = new Regex(@"^[0-9a-f]{1,6}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        #endregion Private variables
    }
}
