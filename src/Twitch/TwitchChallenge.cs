using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using HMUI;
using IPA.Utilities;
using UnityEngine;
using UnityEngine.UI;
using Versus.Extensions;
using Versus.Misc;
using Versus.Twitch.Models;
using Versus.Twitch.UI.FlowCoordinators;
using Zenject;
using static Versus.Plugin;

namespace Versus.Twitch
{
    /// <summary>
    /// The Twitch side of the mod: the pending challenges, the one being played, chat in and out.
    /// Chat commands are passed to Commands on the main thread when ChatCore is present and Twitch
    /// challenges are on.
    /// </summary>
    public class TwitchChallenge : MonoBehaviour
    {
        [Inject]
        private Commands _commands;
        [Inject]
        private TwitchChallengeFlowCoordinator _challengeFlowCoordinator;
        [Inject]
        private SoloFreePlayFlowCoordinator _soloFreePlayFlowCoordinator;
        [Inject]
        private LevelSelectionNavigationController _levelSelectionNavigationController;

        private Button _challengesButton;

        public ChallengeList Challenges { get; private set; }
        public ChallengeModel CurrentChallenge { get; private set; }
        public CustomPreviewBeatmapLevel ChallengeLevel { get; private set; }
        public ConcurrentDictionary<string, Sprite> SongSprites { get; } = new ConcurrentDictionary<string, Sprite>();

        public event Action ChallengeAdded;

        public void Awake()
        {
            Challenges = ChallengeList.Load(ChallengeList.ListMode.Current);
        }

        public void Start()
        {
            if (ChatCorePresent && cfg.TwitchChallenges) StartChat();
            _challengesButton = _levelSelectionNavigationController.rectTransform.CreateUIButton("VersusChallengesButton", "PracticeButton", new Vector2(-50f, 41f), new Vector2(30f, 7f), OpenChallenges);
            UpdateChallengeUI();
        }

        /// <summary>
        /// The challenge screens open from level selection, through the flow coordinator their back
        /// button dismisses them with.
        /// </summary>
        private void OpenChallenges()
        {
            _soloFreePlayFlowCoordinator.InvokeMethod<object, SoloFreePlayFlowCoordinator>("PresentFlowCoordinator", _challengeFlowCoordinator, null, ViewController.AnimationDirection.Horizontal, false, false);
        }

        public void OnDestroy()
        {
            if (ChatCorePresent) StopChat();
        }

        // The two methods below touch ChatCore types, so they run only when ChatCore is present.
        private void StartChat()
        {
            ChatHandler.instance.Init();
            ChatHandler.TwitchMessage -= ChatHandler_TwitchMessage;
            ChatHandler.TwitchMessage += ChatHandler_TwitchMessage;
        }

        private void StopChat()
        {
            ChatHandler.TwitchMessage -= ChatHandler_TwitchMessage;
        }

        private void ChatHandler_TwitchMessage(object sender, ChatMessage message)
        {
            if (!_commands.ValidCommands.Contains(message.Command.ToLowerInvariant())) return;
            Dispatcher.RunOnMainThread(() => _commands.Parse(message.User, message.Command, message.Arguments));
        }

        public void SendChatMessage(string message)
        {
            if (cfg.TwitchChallenges && ChatCorePresent) Send(message);
        }

        private static void Send(string message) => ChatHandler.Send(message);

        public void RefreshChallengeOpenButton() => _challengeFlowCoordinator.RefreshChallengeOpenButton();

        public void AddChallenge(ChallengeModel challenge)
        {
            Challenges.Add(challenge);
            ChallengeAdded?.Invoke();
            UpdateChallengeUI();
        }

        public void RemoveChallenges(ChallengeModel challenge)
        {
            Challenges.Remove(challenge);
            UpdateChallengeUI();
        }

        public void RemoveChallenges(List<ChallengeModel> challenges)
        {
            Challenges.Remove(challenges);
            UpdateChallengeUI();
        }

        public void SetChallenge(ChallengeModel challenge, CustomPreviewBeatmapLevel level)
        {
            CurrentChallenge = challenge;
            ChallengeLevel = level;
        }

        /// <summary>
        /// Puts the current challenge back at the end of the list; none is current afterwards.
        /// </summary>
        public void ReAddChallenge()
        {
            if (CurrentChallenge != null) AddChallenge(CurrentChallenge);
            ResetChallenge();
        }

        public void ResetChallenge()
        {
            CurrentChallenge = null;
            ChallengeLevel = null;
        }

        /// <summary>
        /// The level-selection button shows the number of pending challenges, while Twitch challenges
        /// are on.
        /// </summary>
        public void UpdateChallengeUI()
        {
            if (_challengesButton == null) return;
            _challengesButton.gameObject.SetActive(ChatCorePresent && cfg.TwitchChallenges);
            _challengesButton.SetButtonText($"Challenges ({Challenges.Count})");
        }
    }
}
