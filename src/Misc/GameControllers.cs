/*
 * Finds the first loaded SoloFreePlayFlowCoordinator through Resources.FindObjectsOfTypeAll and
 * caches it in a public static field. First() throws if none is loaded.
 */
using System.Linq;
using UnityEngine;

namespace Versus.Misc
{
    internal static class GameControllers
    {
        public static SoloFreePlayFlowCoordinator _soloFreePlayFlowCoordinator;
        public static SoloFreePlayFlowCoordinator SoloFreePlayFlowCoordinator
        {
            get
            {
                // Unity's overloaded == treats a destroyed object as null, so a destroyed cached
                // coordinator also triggers a fresh lookup.
                if (_soloFreePlayFlowCoordinator == null)
                {
                    _soloFreePlayFlowCoordinator = Resources.FindObjectsOfTypeAll<SoloFreePlayFlowCoordinator>().First();
                }

                return _soloFreePlayFlowCoordinator;
            }
        }
    }
}
