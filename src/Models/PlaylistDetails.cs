/*
 * Groups a friend, a game mode, a difficulty and a level pack into one settable object with no
 * behavior of its own.
 */
using Versus.DataAccess;
using Versus.Enums;
using Versus.PlaylistHandling.Models;

namespace Versus.Models
{
    public class PlaylistDetails
    {
        public FriendDetails Friend { get; set; }
        public GameMode Mode { get; set; }
        public BeatmapDifficulty Difficulty { get; set; }
        public VersusLevelPack LevelPack { get; set; }

        public PlaylistDetails() { }
    }
}
