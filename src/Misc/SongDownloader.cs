/*
 * Fetches song zips and unpacks them into the game's custom levels folder. DownloadSong drives the
 * flow: it tries CheckLocalCache, falls back to DownloadFromBeatSaver, extracts the bytes with
 * ExtractZipAsync into the folder GetSongPath names, then raises songDownloaded. The constructor
 * builds one BeatSaver client per instance, identified by this assembly's name and version. A rate
 * limit response is retried after waiting, while cancellation and other errors end the attempt
 * with a log entry instead of throwing.
 */
using BeatSaverSharp;
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Versus.Extensions;
using Versus.Models;
using Versus.Twitch.Models;
using Zenject;

namespace Versus.Misc
{
    public class SongDownloader : IInitializable
    {
        private readonly Settings _settings;
        private readonly BeatSaver _beatSaver;

        /// <summary>
        /// Raised with the song after ExtractZipAsync returns; that await uses
        /// ConfigureAwait(false), so handlers may run on a thread-pool thread.
        /// </summary>
        public event Action<BeatSaberPlaylistSongItem>? songDownloaded;

        public SongDownloader(Settings settings)
        {
            _settings = settings;
            _beatSaver = new BeatSaver(new HttpOptions(
                typeof(SongDownloader).Assembly.GetName().Name,
                typeof(SongDownloader).Assembly.GetName().Version));
        }

        public void Initialize()
        {
        }

        /// <summary>
        /// Looks for "{key}_{hash}.zip" in the configured cache folder, so key abc and hash def
        /// give abc_def.zip, and returns the whole file. A blank LocalFileCache setting or a
        /// missing file yields null, so the caller falls through to BeatSaver.
        /// </summary>
        public async Task<byte[]?> CheckLocalCache(string songKey, string songHash, CancellationToken token)
        {
            if (string.IsNullOrEmpty(_settings.LocalFileCache) == false)
            {
                var path = Path.Combine(_settings.LocalFileCache, $"{songKey}_{songHash}.zip");

                if (File.Exists(path))
                {
                    Plugin.Log.Info($"Found {songKey} locally, using zip.");
                    using (var stream = File.Open(path, FileMode.Open))
                    {
                        var zip = new byte[stream.Length];
                        await stream.ReadAsync(zip, 0, (int)stream.Length, token);
                        return zip;
                    }
                }
            }

            return null!;
        }

        /// <summary>
        /// Returns null when BeatSaver has no map for the key, which makes DownloadSong stop
        /// without retrying. The same token and progress feed both the lookup and the zip download.
        /// </summary>
        public async Task<byte[]> DownloadFromBeatSaver(string songKey, CancellationToken token, IProgress<double>? progress = null)
        {
            Plugin.Log.Debug("Downloading song " + songKey);
            var options = new StandardRequestOptions
            {
                Token = token,
                Progress = progress
            };
            var beatmap = await _beatSaver.Key(songKey, options);

            if (beatmap == null)
            {
                Plugin.Log.Info("BeatSaver: " + songKey + " no longer exists.");
                return null!;
            }

            return await beatmap.ZipBytes(options: options);
        }

        public async Task DownloadSong(BeatSaberPlaylistSongItem song, CancellationToken token, IProgress<double>? progress = null, bool direct = false)
        {
            bool downloaded = false;

            // Repeats only after a rate limit; success sets downloaded, and every other path
            // breaks out.
            do
            {
                try
                {
                    // The ?? means BeatSaver is only contacted when the cache returned null.
                    var zip = await CheckLocalCache(song.Key, song.Hash, token) ?? await DownloadFromBeatSaver(song.Key, token, progress);

                    if (zip == null)
                        break;

                    downloaded = true;
                    var songPath = GetSongPath(song);
                    Plugin.Log.Debug($"Zip downloaded for {song.Key}!");
                    await ExtractZipAsync(zip, songPath).ConfigureAwait(false);

                    songDownloaded?.Invoke(song);
                }
                catch (BeatSaverSharp.Exceptions.RateLimitExceededException ex)
                {
                    // Milliseconds until the reported reset time. If that moment has already
                    // passed, continue goes straight to the loop test and retries at once without
                    // waiting.
                    var waitTime = (ex.RateLimit.Reset - DateTime.Now).TotalMilliseconds;
                    if (waitTime < 0)
                    {
                        continue;
                    }

                    Plugin.Log.Warn($"BeatSaver rate limit exceeded, waiting {waitTime}ms before next");
                    try
                    {
                        // Cancelling the token during this wait ends the download instead of
                        // retrying.
                        await Task.Delay((int)waitTime, token); //Wait for BeatSaver rate limit to be over (If we make too many requests, we will get a 429)
                    }
                    catch (TaskCanceledException)
                    {
                        Plugin.Log.Warn("Song Download Aborted.");
                        break;
                    }
                }
                catch (TaskCanceledException)
                {
                    Plugin.Log.Warn("Song Download Aborted.");
                    break;
                }
                catch (Exception ex)
                {
                    Plugin.Log.Critical("Failed to download Song!");
                    Plugin.Log.Critical(ex);
                    break;
                }
            } while (downloaded == false);
        }

        /// <summary>
        /// Creates the custom levels directory if it is absent, then names the folder "key (name -
        /// author)" run through SanitizePath; key 1f, song Foo and author Bar give "1f (Foo - Bar)"
        /// before sanitizing.
        /// </summary>
        internal string GetSongPath(ChallengeModel song)
        {
            string customsPath = CustomLevelPathHelper.customLevelsDirectoryPath;
            if (!Directory.Exists(customsPath))
            {
                Directory.CreateDirectory(customsPath);
            }

            var dirName = (song.SongKey + " (" + song.SongName + " - " + song.Author + ")").SanitizePath();
            return Path.GetFullPath(Path.Combine(customsPath, dirName));
        }

        /// <summary>
        /// Same naming as the ChallengeModel overload, but reads Key and LevelAuthorName from a
        /// playlist item.
        /// </summary>
        internal string GetSongPath(BeatSaberPlaylistSongItem song)
        {
            string customsPath = CustomLevelPathHelper.customLevelsDirectoryPath;
            if (!Directory.Exists(customsPath))
            {
                Directory.CreateDirectory(customsPath);
            }

            var dirName = (song.Key + " (" + song.SongName + " - " + song.LevelAuthorName + ")").SanitizePath();
            return Path.GetFullPath(Path.Combine(customsPath, dirName));
        }

        /// <summary>
        /// Without overwrite, an existing target folder is left alone and the first free numbered
        /// sibling is used: if "X" and "X (1)" exist, files go to "X (2)". Entries are written on a
        /// thread-pool task, and any exception is logged here and not rethrown.
        /// </summary>
        internal async Task ExtractZipAsync(byte[] zip, string songPath, bool overwrite = false)
        {
            ZipArchive archive;
            
            var zipStream = new MemoryStream(zip);

            try
            {
                Plugin.Log.Debug("Extracting to " + songPath);
                archive = new ZipArchive(zipStream, ZipArchiveMode.Read);
                if (!overwrite && Directory.Exists(songPath))
                {
                    int suffix = 1;
                    while (Directory.Exists(songPath + $" ({suffix})"))
                    {
                        suffix++;
                    }
                    songPath += $" ({suffix})";
                }
                if (!Directory.Exists(songPath))
                {
                    Directory.CreateDirectory(songPath);
                }
                await Task.Run(delegate
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // entry.Name drops any folder part, so files in subfolders land flat in
                        // songPath, and a folder entry, whose Name is empty, is skipped. When two
                        // share a name, the later one is skipped unless overwrite is set.
                        if (string.IsNullOrEmpty(entry.Name)) continue;
                        string path = Path.Combine(songPath, entry.Name);
                        // With overwrite false, an existing file keeps its content.
                        if (overwrite || !File.Exists(path))
                        {
                            entry.ExtractToFile(path, overwrite);
                        }
                    }
                    return;
                }).ConfigureAwait(false);
                archive.Dispose();
            }
            catch (Exception e)
            {
                Plugin.Log.Critical($"Unable to extract ZIP! Exception: {e}");
                return;
            }
            zipStream.Close();
        }
    }
}
