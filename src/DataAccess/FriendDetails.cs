/*
 * Holds one friend's data, which Newtonsoft.Json serializes: flags, a name, a Steam id, settings
 * by mode and difficulty, and a list of ignored songs for each difficulty. The avatar members
 * build the image path from DataPath and SteamId, so an avatar is found by id and needs no
 * serialized field. Base64Avatar, AvatarToSprite and AvatarToTexture each read that file again on
 * every call. The ignore methods keep Ignored free of empty lists: a list is created on the first
 * add, and its key is removed when the last song goes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using Versus.Enums;
using Versus.Models;
using Versus.UI;
using Versus.UI.ViewControllers;

namespace Versus.DataAccess
{
    public class FriendDetails
    {
        public bool Favourite { get; set; }
        public bool Hide { get; set; }
        public bool Exists { get; set; }
        public bool Twitch { get; set; }
        public string Name { get; set; }
        public ulong SteamId { get; set; }
        public int Threshold { get; set; }

        /// <summary>
        /// Keyed first by game mode and then by difficulty, and a new instance starts with an empty
        /// map rather than null.
        /// </summary>
        public Dictionary<GameMode, 
            Dictionary<BeatmapDifficulty, DifficultySetting>> ModeSettings { get; set; } = 
                new Dictionary<GameMode, Dictionary<BeatmapDifficulty, DifficultySetting>>();

        [Obsolete("Legacy, please update and change to ModeSettings")]
        public Dictionary<BeatmapDifficulty, DifficultySetting> Difficulties { get; set; } = new Dictionary<BeatmapDifficulty, DifficultySetting>();
        /// <summary>
        /// Ignored songs for each difficulty; UnignoreSong removes a key once its list becomes
        /// empty.
        /// </summary>
        public Dictionary<BeatmapDifficulty, List<SongInfo>> Ignored { get; set; } = new Dictionary<BeatmapDifficulty, List<SongInfo>>();

        /// <summary>
        /// Left out of JSON because it is derived from SteamId; a SteamId of 123 gives the file
        /// 123.jpg inside DataPath.
        /// </summary>
        [JsonIgnore]
        public string AvatarImg
        {
            get
            {
                return Path.Combine(Plugin.DataPath, $"{SteamId}.jpg");
            }
        }

        [JsonIgnore]
        public bool HasAvatar
        {
            // Checks the file system on every read, and each avatar method below checks it before
            // touching the file.
            get { return System.IO.File.Exists(AvatarImg); }
        }

        public string Base64Avatar()
        {
            // A SteamId of 42 uses the embedded mod icon and never reads a file; otherwise an
            // existing file's bytes become a data URI, and with neither the result is an empty
            // string.
            if (SteamId == 42)
            {
                return "data:image/jpg;base64," + UI.Base64Sprites.Texture2DToBase64(UI.Base64Sprites.VersusModIcon);
            }
            else if (HasAvatar)
            {
                var imageArray = File.ReadAllBytes(AvatarImg);
                return "data:image/jpg;base64," + Convert.ToBase64String(imageArray);
            }
            return string.Empty;
        }

        public Sprite AvatarToSprite()
        {
            Sprite sprite = null;

            if (HasAvatar)
            {
                try
                {
                    var data = File.ReadAllBytes(AvatarImg);

                    // Reads two big-endian 16-bit values at byte offsets 18-19 and 22-23 as width
                    // and height, so bytes 0x01 then 0x00 give 256; a file shorter than 24 bytes
                    // throws here and ends in the catch.
                    int width = (data[18] << 8) | data[19];
                    int height = (data[22] << 8) | data[23];

                    Texture2D texture = new Texture2D(width, height, TextureFormat.ARGB32, false, true)
                    {
                        hideFlags = HideFlags.HideAndDontSave,
                        filterMode = FilterMode.Trilinear
                    };
                    // LoadImage decodes the bytes and resizes the texture to the decoded image, so
                    // the sprite rectangle is taken from the texture afterwards rather than from
                    // the computed width and height.
                    ImageConversion.LoadImage(texture, data);
                    // Covers the whole texture, with the pivot at the centre because Vector2.one /
                    // 2 is (0.5, 0.5).
                    sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.one / 2);
                }
                catch
                (Exception)
                {
                    Console.WriteLine("Exception loading texture from base64 data.");

                    // Any failure yields null instead of passing the exception on to the caller.
                    sprite = null;
                }
            }

            return sprite;
        }

        public Texture2D AvatarToTexture()
        {
            if (HasAvatar)
            {
                try
                {
                    // Same size read and decode as AvatarToSprite but returns the texture; a
                    // missing file or any exception gives null.
                    var data = File.ReadAllBytes(AvatarImg);
                    int width = (data[18] << 8) | data[19];
                    int height = (data[22] << 8) | data[23];

                    Texture2D texture = new Texture2D(width, height, TextureFormat.ARGB32, false, true)
                    {
                        hideFlags = HideFlags.HideAndDontSave,
                        filterMode = FilterMode.Trilinear
                    };
                    ImageConversion.LoadImage(texture, data);
                    return texture;
                }
                catch (Exception)
                {
                    Console.WriteLine("Exception loading texture from base64 data.");
                }
            }
            return null;
        }

        public void IgnoreSong(SongInfo songInfo, BeatmapDifficulty difficulty)
        {
            if (songInfo == null) return;

            if (Ignored.ContainsKey(difficulty))
            {
                // Duplicates are found by Hash with case ignored, so adding the same song again
                // under this difficulty stores it only once.
                if (!Ignored[difficulty].Any(s => String.Equals(s.Hash, songInfo.Hash, StringComparison.OrdinalIgnoreCase)))
                {
                    Ignored[difficulty].Add(songInfo);
                }
            }
            else
            {
                // The first ignored song for a difficulty creates that difficulty's list.
                Ignored[difficulty] = new List<SongInfo>() { songInfo };
            }
        }

        public void UnignoreSong(SongInfo songInfo, BeatmapDifficulty difficulty)
        {
            if (songInfo == null) return;

            if (Ignored.ContainsKey(difficulty) && songInfo != null)
            {
                // Removal uses the list's default equality for SongInfo, not the hash comparison
                // that IgnoreSong uses.
                Ignored[difficulty].Remove(songInfo);
                if (Ignored[difficulty].Count == 0)
                {
                    // Dropping the emptied key keeps each stored list non-empty.
                    Ignored.Remove(difficulty);
                }
            }
        }

        public bool IsSongIgnored(SongInfo song, BeatmapDifficulty difficulty)
        {
            // Also matches with List.Contains, and is false when the difficulty has no entry.
            return Ignored.ContainsKey(difficulty) && Ignored[difficulty].Contains(song);
        }

        public List<SongInfo> IgnoredSongsForDifficulty(BeatmapDifficulty difficulty)
        {
            // When a list is stored, that same list is returned, so changing it changes Ignored;
            // the empty list for a missing key is new and is not stored.
            if (!Ignored.ContainsKey(difficulty)) return new List<SongInfo>();
            return Ignored[difficulty];
        }
    }
}
