/*
 * Holds API and mod versions parsed from strings with SemVer. IsCurrent is true when the running
 * plugin version is at least modVersion. The one-argument SetVersion leaves apiVersion unchanged.
 */
using SemVer;
using Versus.Models;
using Zenject;

namespace Versus.Misc
{
    public class VersionCheck : IInitializable
    {
        public Version apiVersion;
        public Version modVersion;
        public bool IsCurrent => Plugin.Version >= modVersion;

        public void Initialize()
        {
        }

        internal void SetVersion(string current, string api)
        {
            apiVersion = new Version(api);
            modVersion = new Version(current);
        }
        internal void SetVersion(string current)
        {
            modVersion = new Version(current);
        }
    }
}
