/*
 * Holds two version strings, one for the API and one for the mod.
 */
namespace Versus.VersusRepo.Models
{
    public class VersionInfo
    {
        public string Api { get; set; }
        public string Mod { get; set; }
    }
}
