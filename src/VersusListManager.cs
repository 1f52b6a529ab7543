/*
 * Builds level packs from the .vslist playlist files in Plugin.PlaylistPath once SongCore has
 * loaded custom songs, and keeps them in the static VersusPacks list. Each playlist song is
 * resolved by hash against the loaded songs. Songs that are not installed are carried in the pack
 * as missing items rather than dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SongCore;
using Versus.Models;
using Versus.PlaylistHandling.Models;
using Versus.UI;
using Zenject;

namespace Versus
{
    public class VersusListManager : IInitializable, IDisposable
    {
        /// <summary>
        /// Static and shared by every reader; Reload clears and refills it in place.
        /// </summary>
        internal static List<IBeatmapLevelPack> VersusPacks = new List<IBeatmapLevelPack>();

        private readonly AnnotatedBeatmapLevelCollectionsViewController _annotatedBeatmapLevelCollectionsViewController;
        private readonly SelectLevelCategoryViewController _selectLevelCategoryViewController;
        private readonly LevelFilteringNavigationController _levelFilteringNavigationController;
        private readonly LevelCollectionViewController _levelCollectionViewController;
        private readonly LevelPackDetailViewController _levelPackDetailViewController;
        private readonly MainUIAdditions _mainUiAdditions;

        public VersusListManager(AnnotatedBeatmapLevelCollectionsViewController annotatedBeatmapLevelCollectionsViewController, SelectLevelCategoryViewController selectLevelCategoryViewController,
            LevelFilteringNavigationController levelFilteringNavigationController, LevelCollectionViewController levelCollectionViewController, LevelPackDetailViewController levelPackDetailViewController,
            MainUIAdditions mainUiAdditions)
        {
            _annotatedBeatmapLevelCollectionsViewController = annotatedBeatmapLevelCollectionsViewController;
            _selectLevelCategoryViewController = selectLevelCategoryViewController;
            _levelFilteringNavigationController = levelFilteringNavigationController;
            _levelCollectionViewController = levelCollectionViewController;
            _levelPackDetailViewController = levelPackDetailViewController;
            _mainUiAdditions = mainUiAdditions;
        }

        public void Initialize()
        {
            Loader.SongsLoadedEvent += Loader_SongsLoadedEvent;
            // If songs were loaded before this subscription, the handler is called directly with a
            // null sender, so Reload runs in either order.
            if (Loader.AreSongsLoaded) Loader_SongsLoadedEvent(null, Loader.CustomLevels);
        }

        private void Loader_SongsLoadedEvent(Loader arg1, ConcurrentDictionary<string, CustomPreviewBeatmapLevel> arg2)
        {
            // The handler unsubscribes on its first call, so only the first song-load event
            // rebuilds the list through this path.
            Loader.SongsLoadedEvent -= Loader_SongsLoadedEvent;
            Reload();
        }

        public void Dispose() { }

        internal static void Reload()
        {
            Plugin.Log.Info("Reloading Versus List");
            VersusPacks.Clear();

            // Directory.GetFiles throws if PlaylistPath does not exist. Each file is loaded in
            // turn, and an exception from one file stops the rest of the reload.
            foreach (var fileName in Directory.GetFiles(Plugin.PlaylistPath, "*.vslist").ToList())
            {
                Plugin.Log.Debug("Loading " + fileName);
                var playlist = BeatSaberPlaylist.LoadPlaylist(fileName);

                Plugin.Log.Debug($"Checking {playlist.Songs.Count} custom songs");
                var songs = new List<CustomPreviewBeatmapLevel>();
                var missingSongs = new List<BeatSaberPlaylistSongItem>();
                foreach (var song in playlist.Songs)
                {
                    var level = Loader.GetLevelByHash(song.Hash);
                    if (level != null)
                        songs.Add(level);
                    else
                        missingSongs.Add(song);
                }

                Plugin.Log.Debug($"Creating collection with {songs.Count} custom maps");
                var customLevels = new CustomBeatmapLevelCollection(songs.ToArray());
                Plugin.Log.Info($"Loaded VersusList {playlist.PlaylistTitle}, found {songs.Count} custom maps, missing {missingSongs.Count} custom maps.");

                Plugin.Log.Debug($"Creating level pack: custom_levelpack_{playlist.SteamId}_{playlist.GameMode}_{playlist.Difficulty}");
                // The id combines SteamId, GameMode and Difficulty; for example 42, "Standard" and
                // "Expert" give "custom_levelpack_42_Standard_Expert". Two playlists with the same
                // three values produce the same id, and both packs are still added.
                var packId = $"custom_levelpack_{playlist.SteamId}_{playlist.GameMode}_{playlist.Difficulty}";
                // PlaylistTitle fills both title arguments, and the pack image is decoded from the
                // playlist's Base64 image string.
                var versusLevelPack = new VersusLevelPack(playlist.VersusName, playlist.SteamId, playlist.New, playlist.GameMode, playlist.Difficulty, missingSongs, packId, playlist.PlaylistTitle, playlist.PlaylistTitle, Base64Sprites.Base64ToSprite(playlist.Image), customLevels);
                VersusPacks.Add(versusLevelPack);
            }
        }
    }
}
