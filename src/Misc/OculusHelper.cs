using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Oculus.Platform;
using Oculus.Platform.Models;
using Versus.DataAccess;
using Versus.VersusRepo;
using static Versus.Plugin;

namespace Versus.Misc
{
    public static class OculusHelper
    {
        /// <summary>
        /// Returns null when the service could not be initialised for this user. Friends and the
        /// Twitch link status are loaded only when a linked Steam id above zero comes back.
        /// </summary>
        internal static async Task<SteamOculusResult> GetOculusUser(VersusApi versusApi, FriendsData friendsData)
        {
            Stopwatch totalTime = Stopwatch.StartNew();
            Log.Info("Getting oculus user information");

            // Wait for Oculus to return us the correct value
            await Task.Run(async () =>
              {
                  while (!Core.IsInitialized()) await Task.Delay(25);
                  return;
              });
            Log.Info($"Oculus platform initialized. ({totalTime.Elapsed.TotalMilliseconds}ms)");

            // Restart our timer
            totalTime.Restart();

            // We have initialized, so now fetch information
            SteamOculusResult oculusResult = new SteamOculusResult();
            bool haveOculusData = false;
            bool haveOculusReply = false;
            // The user arrives through a callback, so the reply flag is polled below until the
            // callback has run. haveOculusData is set only when the reply is not an error.
            Users.GetLoggedInUser().OnComplete((msg) =>
            {
                if (!msg.IsError)
                {
                    oculusResult.OculusId = msg.Data.ID;
                    oculusResult.Username = msg.Data.OculusID;
                    haveOculusData = true;
                }
                haveOculusReply = true;
            });

            // Wait for results
            await Task.Run(async () =>
              {
                  while (!haveOculusReply) await Task.Delay(25);
                  return;
              });
            if (!haveOculusData)
            {
                Log.Info("Unable to get the oculus user.");
                return null;
            }
            totalTime.Stop();
            Log.Info($"Oculus user obtained. ({totalTime.Elapsed.TotalMilliseconds}ms)");
            Log.Info($"Oculus user: {oculusResult.Username} ({oculusResult.OculusId})");

            oculusResult.SteamId = await versusApi.InitOculus(oculusResult.Username, oculusResult.OculusId);
            if (!versusApi.IsInit)
            {
                Log.Info("Unable to initialize VersusApi for oculus user.");
                return null;
            }
            else
            {
                Log.Info("VersusApi initialized for oculus user.");
            }

            // A Steam id of zero or less means no linked Steam account, so friend data is not
            // loaded for this user.
            if (oculusResult.SteamId > 0)
            {
                Log.Info("Oculus user has linked steam account");
                await versusApi.GetTwitchLinkStatus();

                // This call will initialize our friendsData model
                await friendsData.OculusLoadFriends();
                Log.Info("Friend data loaded and ready");
            }
            else
            {
                Log.Info("Oculus user has not linked steam account yet");
            }

            Log.Info("Oculus player ready");

            return oculusResult;
        }
    }
}
