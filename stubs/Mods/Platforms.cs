// Stand-ins for Steamworks.NET and the Oculus Platform SDK: the signed-in user, and Steam friends,
// as the host's settings give them. No sign-in service is reached.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
    }

    [Flags] public enum EFriendFlags { k_EFriendFlagNone = 0, k_EFriendFlagImmediate = 4, k_EFriendFlagAll = 0xFFFF }

    /// <summary>The account the host signs in.</summary>
    public static class SteamAccount
    {
        public static ulong Id;
        public static string Name = "";
        public static readonly List<(ulong id, string name)> Friends = new List<(ulong, string)>();
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => new CSteamID(SteamAccount.Id);
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => SteamAccount.Name;
        public static int GetFriendCount(EFriendFlags flags) => SteamAccount.Friends.Count;
        public static CSteamID GetFriendByIndex(int index, EFriendFlags flags) => new CSteamID(SteamAccount.Friends[index].id);
        public static string GetFriendPersonaName(CSteamID id) => SteamAccount.Friends.Find(f => f.id == id.m_SteamID).name ?? "";
        /// <summary>Every avatar is a blank placeholder picture; the handle is 1.</summary>
        public static int GetLargeFriendAvatar(CSteamID id) => SteamAccount.Friends.Exists(f => f.id == id.m_SteamID) ? 1 : 0;
    }

    public static class SteamUtils
    {
        public static bool GetImageSize(int image, out uint width, out uint height) { width = height = image == 1 ? 32u : 0u; return image == 1; }
        public static bool GetImageRGBA(int image, byte[] dest, int destBufferSize)
        {
            if (image != 1) return false;
            for (int i = 0; i < destBufferSize; i++) dest[i] = (byte)(i % 4 == 3 ? 255 : 128);
            return true;
        }
    }
}

namespace Oculus.Platform.Models
{
    public class User
    {
        public ulong ID { get; internal set; }
        public string OculusID { get; internal set; }
    }
}

namespace Oculus.Platform
{
    public static class Core
    {
        public static bool Initialized;
        public static bool IsInitialized() => Initialized;
    }

    /// <summary>The signed-in Oculus user, as the host sets it.</summary>
    public static class OculusAccount
    {
        public static ulong Id;
        public static string Name = "";
    }

    public class Message<T>
    {
        public delegate void Callback(Message<T> message);
        public bool IsError { get; internal set; }
        public T Data { get; internal set; }
    }

    public class Request<T>
    {
        private readonly Func<Message<T>> _answer;
        internal Request(Func<Message<T>> answer) { _answer = answer; }
        public Request<T> OnComplete(Message<T>.Callback callback)
        {
            Task.Run(() => callback(_answer()));
            return this;
        }
    }

    public static class Users
    {
        public static Request<Models.User> GetLoggedInUser() => new Request<Models.User>(() =>
            new Message<Models.User> { IsError = OculusAccount.Id == 0, Data = new Models.User { ID = OculusAccount.Id, OculusID = OculusAccount.Name } });
    }
}
