/*
 * Holds a Steam ID together with a chosen beatmap difficulty.
 */
namespace Versus.Models
{
  public class PlaylistFileDetails
  {
    public ulong SteamId
    {
      get;
      set;
    }

    public BeatmapDifficulty Difficulty
    {
      get;
      set;
    }
  }
}
