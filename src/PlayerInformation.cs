/*
 * Detects whether the game is running on Steam or Oculus from the command line, the XR platform
 * SDK, the loaded XR device name and the presence of the Steam API DLL, then fetches the user
 * through the matching helper. The platform flag is set before the first await, so a caller sees
 * IsSteam or IsOculus as soon as GetUserInformation returns. Username and ids arrive later, and
 * PlayerReady announces them.
 */
using System;
using System.IO;
using IPA.Utilities;
using Newtonsoft.Json.Linq;
using UnityEngine.XR;
using Versus.DataAccess;
using Versus.Misc;
using Versus.VersusRepo;
using Zenject;

namespace Versus
{
    public class PlayerInformation : IInitializable
    {
        public event Action PlayerReady;
        /// <summary>
        /// Lets a consumer that starts after the lookup has finished see that it is done, since it
        /// will have missed the PlayerReady event.
        /// </summary>
        public bool PlayerIsReady;
        public ulong SteamId { get; set; }
        public string Username { get; set; }
        public ulong OculusId { get; set; }
        public bool IsSteam { get; set; }
        public bool IsOculus { get; set; }
        public bool TwitchIsLinked { get; set; }

        /// <summary>
        /// Both flags stay false until GetUserInformation picks a branch, so this reads true before
        /// that point.
        /// </summary>
        public bool UnknownPlatform => !IsSteam && !IsOculus;
        /// <summary>
        /// True only for an Oculus player whose lookup returned a non-zero Steam id.
        /// </summary>
        public bool IsSteamLinked => IsOculus && SteamId != 0;

        [Inject]
        private IVRPlatformHelper _vrPlatformHelper;
        [Inject]
        private VersusApi _versusApi;
        [Inject]
        private FriendsData _friendsData;

        public void Initialize() { }

        /// <summary>
        /// This is async void, so the caller regains control at the first await and cannot observe
        /// the result or any exception; completion is signalled only through PlayerReady.
        /// </summary>
        public async void GetUserInformation()
        {
            System.Collections.Generic.List<InputDevice> devices = new System.Collections.Generic.List<InputDevice>();
            InputDevices.GetDevices(devices);
            Plugin.Log.Debug($"Environment.CommandLine: {Environment.CommandLine}");
            foreach (InputDevice device in devices)
            {
                Plugin.Log.Debug($"UnityEngine.XR.InputDevice: '{device.name}', role '{device.characteristics}'");
            }
            Plugin.Log.Debug($"UnityEngine.XR.XRSettings.loadedDeviceName: {XRSettings.loadedDeviceName}");
            Plugin.Log.Debug($"UnityEngine.XR.XRDevice.isPresent: {XRDevice.isPresent}");
            Plugin.Log.Debug($"UnityEngine.XR.XRDevice.refreshRate: {XRDevice.refreshRate}");
            Plugin.Log.Debug($"VRPlatformHelper.instance.vrPlatformSDK: {_vrPlatformHelper.vrPlatformSDK}");
            Plugin.Log.Debug($"VRPlatformHelper.instance.currentXRDeviceModel: {_vrPlatformHelper.currentXRDeviceModel}");

            bool hasSteamDll = File.Exists(Path.Combine(UnityGame.InstallPath, "Beat Saber_Data\\Plugins\\x86_64\\steam_api64.dll"));
            bool hasVrMode = Environment.CommandLine.IndexOf("-vrmode oculus", StringComparison.OrdinalIgnoreCase) >= 0;
            bool inSteamApps = Environment.CommandLine.IndexOf("steamapps", StringComparison.OrdinalIgnoreCase) >= 0;
            VRPlatformSDK vrPlatformSdk = _vrPlatformHelper.vrPlatformSDK;

            Plugin.Log.Debug($"hasSteamDll: {hasSteamDll}");
            Plugin.Log.Debug($"hasVRMode: {hasVrMode}");
            Plugin.Log.Debug($"inSteamApps: {inSteamApps}");

            // The branches are checked in order: the command-line hints or the OpenVR SDK select
            // Steam first, and any Oculus signal or a missing Steam DLL selects Oculus next.
            // Anything else falls back to Steam, so the one case that reaches the final branch is
            // a Steam DLL with no matching hint.
            SteamOculusResult playerInfo = null;
            if (hasVrMode || inSteamApps || vrPlatformSdk == VRPlatformSDK.OpenVR)
            {
                IsSteam = true;
                playerInfo = await SteamHelper.GetSteamUser(_versusApi, _friendsData);
            }
            else if (vrPlatformSdk == VRPlatformSDK.Oculus || XRSettings.loadedDeviceName.IndexOf("oculus", StringComparison.OrdinalIgnoreCase) >= 0 || !hasSteamDll)
            {
                IsOculus = true;
                playerInfo = await OculusHelper.GetOculusUser(_versusApi, _friendsData);
            }
            else
            {
                IsSteam = true;
                playerInfo = await SteamHelper.GetSteamUser(_versusApi, _friendsData);
            }

            // If the helper returns null, the platform flag stays set but PlayerIsReady stays
            // false and PlayerReady never fires, so waiting subscribers get no callback.
            if (playerInfo == null) return;
            Username = playerInfo.Username;
            SteamId = playerInfo.SteamId;
            OculusId = playerInfo.OculusId;
            PlayerIsReady = true;
            PlayerReady?.Invoke();
        }
    }
}
