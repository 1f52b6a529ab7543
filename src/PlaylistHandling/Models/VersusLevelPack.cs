/*
 * Level pack for one friend's Versus list. The id, names, cover and level collection go straight
 * to the CustomBeatmapLevelPack base constructor. The pack also carries the friend's name and
 * Steam id, a new flag, the game mode and difficulty, and a list of playlist songs passed in as
 * missing.
 */
using System.Collections.Generic;
using Versus.Enums;
using Versus.Models;
using Versus.Twitch.Models;
using UnityEngine;
using static HMUI.ViewController;

namespace Versus.PlaylistHandling.Models
{
    public class VersusLevelPack : CustomBeatmapLevelPack, IPlaylist, IAnnotatedBeatmapLevelCollection
    {
        public ulong SteamId { get; set; }
        public string FriendName { get; set; }
        public bool IsNew { get; set; }
        public GameMode GameMode { get; set; }
        public BeatmapDifficulty Difficulty { get; set; }
        /// <summary>
        /// Holds the caller's list itself, not a copy, so later changes to that list show here.
        /// </summary>
        public List<BeatSaberPlaylistSongItem> MissingHashes { get; set; }

        public VersusLevelPack(string friendName, 
                               ulong steamId, 
                               bool isNew, 
                               GameMode gameMode, 
                               BeatmapDifficulty diff, 
                               List<BeatSaberPlaylistSongItem> missing, 
                               string packId, 
                               string packName, 
                               string packShortName,
                               Sprite coverImage, 
                               CustomBeatmapLevelCollection levelCollection) : base(packId, packName, packShortName, coverImage, levelCollection)
        {
            FriendName = friendName;
            SteamId = steamId;
            IsNew = isNew;
            GameMode = gameMode;
            Difficulty = diff;
            MissingHashes = missing;
        }
    }
}
