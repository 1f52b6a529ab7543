/*
 * Plain data holder pairing a Steam id, a username and an Oculus id, with no logic.
 */
using System.Net.Http;
using Steamworks;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oculus.Platform;

namespace Versus.Misc
{
    public class SteamOculusResult
    {
        public ulong SteamId { get; set; }
        public string Username { get; set; }
        public ulong OculusId { get; set; }
    }
}
