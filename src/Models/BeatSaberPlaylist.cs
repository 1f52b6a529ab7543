/*
 * Describes a playlist of songs for one versus name, Steam id, game mode and difficulty, and reads
 * and writes it as a .vslist JSON file under Plugin.PlaylistPath. The full constructor fills in
 * the title, author, version and image. Save, DeleteIfExists and DeletePlaylists each build the
 * file name from SteamId, GameMode, Difficulty and New in the same way, so changing the pattern in
 * one place leaves files the others cannot find.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using Versus.Enums;
using Versus.Models;
using static Newtonsoft.Json.NullValueHandling;

namespace Versus.Models
{
    public class BeatSaberPlaylist
    {
        public string PlaylistTitle { get; set; }
        public string PlaylistAuthor { get; set; }
        public string Image { get; set; }
        public int Version { get; set; }
        public string VersusName { get; set; }
        public ulong SteamId { get; set; }
        public BeatmapDifficulty Difficulty { get; set; }
        public bool New { get; set; }
        public GameMode GameMode { get; set; }
        public List<BeatSaberPlaylistSongItem> Songs { get; set; } = new List<BeatSaberPlaylistSongItem>();

        public BeatSaberPlaylist() { }
        public BeatSaberPlaylist(string versusName, ulong steamId, string icon, GameMode gameMode, BeatmapDifficulty difficulty, bool isNew = false)
        {
            this.VersusName = versusName;
            this.SteamId = steamId;
            this.Difficulty = difficulty;
            this.New = isNew;
            this.GameMode = gameMode;
            Version = 3;
            // For example, versusName "A", Standard, Expert and isNew true give "A - Standard
            // Expert new songs to beat".
            PlaylistTitle = $"{versusName} - {gameMode} {difficulty.ToString()} {(isNew ? "new " : "")}songs to beat";
            PlaylistAuthor = "Versus Playlist";
            Image = icon;
        }

        public void Save()
        {
            // Standard mode is left out of the name, so SteamId 123, Standard, new gives
            // "123.{difficulty}.new.vslist"; other modes add ".{mode}" after the id.
            var file = Path.Combine(Plugin.PlaylistPath, $"{SteamId}{(GameMode == GameMode.Standard ? "" : $".{GameMode}")}.{Difficulty}{(this.New ? ".new" : "")}.vslist");
            // Camel-case names and skipped nulls shape the file; LoadPlaylist reads it back with
            // default settings, which match property names without regard to case.
            var playlistString = JsonConvert.SerializeObject(this, new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                NullValueHandling = Ignore
            });
            File.WriteAllText(file, playlistString); 
        }

        public void DeleteIfExists()
        {
            var file = Path.Combine(Plugin.PlaylistPath, $"{SteamId}{(GameMode == GameMode.Standard ? "" : $".{GameMode}")}.{Difficulty}{(this.New ? ".new" : "")}.vslist");
            if (File.Exists(file))
                File.Delete(file);
        }

        /// <summary>
        /// Removes both the regular and the .new file for one id, mode and difficulty without
        /// needing an instance, and skips any file that is missing.
        /// </summary>
        public static void DeletePlaylists(ulong steamId, GameMode mode, BeatmapDifficulty difficulty)
        {
            var fileNames = new List<string>();
            fileNames.Add(Path.Combine(Plugin.PlaylistPath, $"{steamId}{(mode == GameMode.Standard ? "" : $".{mode}")}.{difficulty}.vslist"));
            fileNames.Add(Path.Combine(Plugin.PlaylistPath, $"{steamId}{(mode == GameMode.Standard ? "" : $".{mode}")}.{difficulty}.new.vslist"));

            foreach (var fileName in fileNames)
                if(File.Exists(fileName))
                    File.Delete(fileName);
        }

        public static BeatSaberPlaylist LoadPlaylist(string filename)
        {
            // There is no existence check and no error handler here, so a missing file or bad JSON
            // throws.
            return JsonConvert.DeserializeObject<BeatSaberPlaylist>(File.ReadAllText(filename));
        }
    }
}
