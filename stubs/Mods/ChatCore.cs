// Stand-in for the ChatCore mod (Twitch chat): lines the host types arrive as Twitch messages, and
// what the plugin sends is printed as "[twitch] <text>".
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ChatCore.Interfaces
{
    public interface IChatUser { string Id { get; } string UserName { get; } string DisplayName { get; } }
    public interface IChatChannel { string Name { get; } }
    public interface IChatMessage { string Message { get; } IChatUser Sender { get; } IChatChannel Channel { get; } }
    public interface IChatService { }
}

namespace ChatCore.Models
{
    public class ChatChannel : Interfaces.IChatChannel { public string Name { get; set; } }
}

namespace ChatCore.Models.Twitch
{
    public class TwitchUser : Interfaces.IChatUser
    {
        [JsonProperty] public string Id { get; private set; }
        [JsonProperty] public string UserName { get; private set; }
        [JsonProperty] public string DisplayName { get; private set; }
        [JsonProperty] public bool IsBroadcaster { get; private set; }
        [JsonProperty] public bool IsModerator { get; private set; }
        [JsonProperty] public bool IsSubscriber { get; private set; }
        [JsonProperty] public bool IsVip { get; private set; }
        public TwitchUser(string json) { JsonConvert.PopulateObject(json, this); }
    }

    public class TwitchMessage : Interfaces.IChatMessage
    {
        public string Message { get; set; }
        public Interfaces.IChatUser Sender { get; set; }
        public Interfaces.IChatChannel Channel { get; set; }
    }
}

namespace ChatCore.Services
{
    public class ChatServiceBase { }
}

namespace ChatCore.Services.Twitch
{
    using ChatCore.Interfaces;
    using ChatCore.Models.Twitch;

    public class TwitchService : ChatServiceBase, IChatService
    {
        public event Action<IChatService, IChatMessage> OnTextMessageReceived;
        public event Action<IChatService> OnLogin;
        private readonly Dictionary<string, IChatChannel> _channels = new Dictionary<string, IChatChannel>();
        public TwitchUser LoggedInUser { get; private set; }
        public IReadOnlyDictionary<string, IChatChannel> Channels => _channels;
        public static Action<string> Output = s => Console.WriteLine(s);

        /// <summary>Logs the streamer in and joins their channel.</summary>
        public void Login(TwitchUser self)
        {
            LoggedInUser = self;
            _channels[self.UserName] = new Models.ChatChannel { Name = self.UserName };
            OnLogin?.Invoke(this);
        }
        public void Logout() { LoggedInUser = null; _channels.Clear(); }

        public void Receive(TwitchUser sender, string text) =>
            OnTextMessageReceived?.Invoke(this, new TwitchMessage { Message = text, Sender = sender, Channel = _channels.Count > 0 ? new List<IChatChannel>(_channels.Values)[0] : null });

        /// <summary>
        /// The channel argument is ignored and nothing reaches Twitch: the text only goes to
        /// Output, while ChatCore sends it to that channel's chat.
        /// </summary>
        public void SendTextMessage(string message, IChatChannel channel) => Output($"[twitch] {message}");
        public void SendCommand(string command, string channel) => Output($"[twitch] /{command}");
    }
}

namespace ChatCore
{
    public class ChatCoreInstance
    {
        public static ChatCoreInstance Instance { get; private set; }
        /// <summary>The streamer's account the host logs in when the services start.</summary>
        public static Models.Twitch.TwitchUser Streamer;
        public Services.Twitch.TwitchService Twitch { get; } = new Services.Twitch.TwitchService();
        public static ChatCoreInstance Create() => Instance ??= new ChatCoreInstance();
        public Services.Twitch.TwitchService RunTwitchServices()
        {
            if (Streamer != null && Twitch.LoggedInUser == null) Twitch.Login(Streamer);
            return Twitch;
        }
        public void StopTwitchServices() => Twitch.Logout();
    }
}
