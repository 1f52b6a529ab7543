/*
 * Connects the ChatCore Twitch service to the rest of the program: Init starts it and subscribes
 * to its events, incoming '!' messages become ChatMessage objects raised through TwitchMessage,
 * and Send posts to every joined channel. The service lives in static fields, so Self, Connected
 * and Send need Init to have run first.
 */
#region

using System;
using System.Linq;
using ChatCore;
using ChatCore.Interfaces;
using ChatCore.Models.Twitch;
using ChatCore.Services;
using ChatCore.Services.Twitch;
using Versus.Twitch.Enums;
using Logger = UnityEngine.Logger;

#endregion

namespace Versus
{
    public class ChatHandler : PersistentSingleton<ChatHandler>
    {
        private static ChatCoreInstance _chatCoreInstance;
        private bool initialized;
        private static TwitchService _twitchService;
        public static event EventHandler<ChatMessage> TwitchMessage;
        public static event EventHandler TwitchConnected;

        public static TwitchUser Self => _twitchService.LoggedInUser;

        /// <summary>
        /// The null-conditional keeps this false before Init and after Destroy; true needs a
        /// logged-in user and at least one joined channel.
        /// </summary>
        public static bool Connected =>
            _twitchService?.LoggedInUser != null && _twitchService.Channels.Count > 0;

        public void Awake()
        {
            DontDestroyOnLoad(gameObject);
        }

        public void Init()
        {
            // Without this guard a second call would create another ChatCore instance and
            // subscribe twice, raising each message twice.
            if (initialized) return;
            _chatCoreInstance = ChatCoreInstance.Create();
            _twitchService = _chatCoreInstance.RunTwitchServices();
            _twitchService.OnTextMessageReceived += _services_OnTextMessageReceived;
            _twitchService.OnLogin += _twitchService_OnLogin;
            initialized = true;
        }

        public void Destroy()
        {
            if (!initialized) return;
            _twitchService.OnTextMessageReceived -= _services_OnTextMessageReceived;
            _twitchService.OnLogin -= _twitchService_OnLogin;
            _chatCoreInstance.StopTwitchServices();
            // Clearing the statics makes Connected report false and lets a later Init start from
            // scratch.
            _twitchService = null;
            _chatCoreInstance = null;
            initialized = false;
        }

        private static void _twitchService_OnLogin(IChatService obj)
        {
            // The handler is static, so the singleton's instance is passed as the sender.
            TwitchConnected?.Invoke(instance, EventArgs.Empty);
        }

        private void _services_OnTextMessageReceived(IChatService chatService, IChatMessage msg)
        {
            // The cast of the sender to TwitchUser below relies on this check.
            if (!(chatService is TwitchService)) return;
            if (!msg.Message.StartsWith("!")) return;
            // TrimStart drops every leading '!' and Split uses single spaces, so "!challenge 1a2b
            // expert" gives command "challenge" with arguments "1a2b", "" and "expert"; a bare "!"
            // gives an empty command.
            var parts = msg.Message.TrimStart('!').Split(' ');
            var command = parts[0];
            var parameters = parts.Skip(1).ToArray();
            var parsed = new ChatMessage
            {
                Command = command,
                Arguments = parameters,
                User = new ChatUser((TwitchUser) msg.Sender),
                RawMessage = msg.Message
            };
            TwitchMessage?.Invoke(this, parsed);
        }


        public static void Send(string message, bool isCommand = false)
        {
            if (string.IsNullOrEmpty(message)) return;
            try
            {
                // For commands the leading '/' is removed and the channel is addressed by name;
                // exceptions are caught below and not passed to the caller.
                foreach (var channel in _twitchService.Channels)
                    if (isCommand)
                        _twitchService.SendCommand(message.TrimStart('/'), channel.Value.Name);
                    else
                        _twitchService.SendTextMessage(message, channel.Value);
            }
            catch (Exception)
            {
            }
        }
    }
}
