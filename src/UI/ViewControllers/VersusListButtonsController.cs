/*
 * Adds a header panel with pack details and a download action to the level pack detail view, and
 * downloads a versus pack's missing songs. Initialize parses the bsml layout into the detail view
 * and binds the UI fields, so SetData, Hide and the download path only work after it. A download
 * run takes the pack's missing songs one at a time, showing each song's name, its cached or
 * fetched cover and a running count in a modal. The run stops on cancel or on the first failure.
 * Unless no versus pack is selected, every run ends by hiding the modal and asking SongCore to
 * refresh its songs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BeatSaberMarkupLanguage;
using BeatSaberMarkupLanguage.Attributes;
using HMUI;
using IPA.Utilities.Async;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Versus.DataAccess;
using Versus.Extensions;
using Versus.Misc;
using Versus.Models;
using Versus.PlaylistHandling.Models;
using Versus.VersusRepo;
using Zenject;
using Object = UnityEngine.Object;

namespace Versus.UI.ViewControllers
{
    public class VersusListButtonsController : IInitializable
    {
        [UIComponent("bg")]
        private readonly Transform bgTransform;
        [UIComponent("friend")]
        private readonly TextMeshProUGUI _friend;
        [UIComponent("diffMode")]
        private readonly TextMeshProUGUI _diffMode;
        [UIComponent("info")]
        private readonly TextMeshProUGUI _info;
        [UIComponent("message")]
        private readonly TextMeshProUGUI _message;
        [UIComponent("download")]
        private readonly Button _downloadButton;
        [UIComponent("download-modal")]
        private readonly ModalView _downloadModal;
        [UIComponent("coverImage")]
        private RawImage _coverImage;
        [UIComponent("songName")]
        private readonly TextMeshProUGUI _songName;
        [UIComponent("songSubName")]
        private readonly TextMeshProUGUI _songSubName;

        /// <summary>
        /// Source of the token passed to each download; it is replaced at the start of every run
        /// and cancelled by the modal's cancel button.
        /// </summary>
        private CancellationTokenSource _tokenSource;

        /// <summary>
        /// Covers fetched from the API, keyed by song key and shared by all instances; this class
        /// only adds entries and never removes them.
        /// </summary>
        internal static ConcurrentDictionary<int, Texture2D> SongCoverCache = new ConcurrentDictionary<int, Texture2D>();

        private readonly LevelPackDetailViewController _levelPackDetailViewController;
        private readonly LevelCollectionViewController _levelCollectionViewController;
        private readonly AnnotatedBeatmapLevelCollectionsViewController _annotatedBeatmapLevelCollectionsViewController;
        private readonly LevelFilteringNavigationController _levelFilteringNavigationController;
        private readonly MainUIAdditions _mainUiAdditions;
        private readonly SongDownloader _songDownloader;
        private readonly VersusApi _versusApi;
        private readonly VersusListManager _versusListManager;

        public VersusListButtonsController(
            LevelPackDetailViewController levelPackDetailViewController,
            LevelCollectionViewController levelCollectionViewController,
            AnnotatedBeatmapLevelCollectionsViewController annotatedBeatmapLevelCollectionsViewController,
            LevelFilteringNavigationController levelFilteringNavigationController,
            MainUIAdditions mainUiAdditions,
            SongDownloader songDownloader,
            VersusApi versusApi,
            VersusListManager versusListManager
            )
        {
            _levelPackDetailViewController = levelPackDetailViewController;
            _levelCollectionViewController = levelCollectionViewController;
            _annotatedBeatmapLevelCollectionsViewController = annotatedBeatmapLevelCollectionsViewController;
            _levelFilteringNavigationController = levelFilteringNavigationController;
            _mainUiAdditions = mainUiAdditions;
            _songDownloader = songDownloader;
            _versusApi = versusApi;
            _versusListManager = versusListManager;

            _tokenSource = new CancellationTokenSource();
        }

        private void _mainUiAdditions_HeaderSelected(object sender, PlaylistDetails playlistDetails)
        {
            if (playlistDetails == null)
            {
                bgTransform.gameObject.SetActive(false);
                return;
            }

            bgTransform.gameObject.SetActive(true);
            _friend.SetText(playlistDetails.LevelPack.FriendName);
            _diffMode.SetText($"{(playlistDetails.LevelPack.IsNew ? "New " : "")}{playlistDetails.LevelPack.GameMode.ToString()} on {playlistDetails.LevelPack.Difficulty}");
            _info.SetText($"Missing <color=\"red\">{playlistDetails.LevelPack.MissingHashes.Count}</color> song(s)");
            _downloadButton.interactable = playlistDetails.LevelPack.MissingHashes.Count > 0;
        }

        public void Initialize()
        {
            // Parses the embedded bsml view into the Detail child of the pack detail view, binding
            // the UIComponent fields and UIAction methods on this object; the fields stay null
            // until this runs.
            BSMLParser.instance.Parse(BeatSaberMarkupLanguage.Utilities.GetResourceContent(System.Reflection.Assembly.GetExecutingAssembly(), "Versus.Views.VersusListButtons.bsml"), _levelPackDetailViewController.transform.Find("Detail").gameObject, this);
            // The panel stays hidden until SetData shows a pack.
            bgTransform.gameObject.SetActive(false);
        }

        #region BSML

        [UIAction("download-click")]
        internal async Task OnDownload() => await DownloadVersusListAsync();

        [UIAction("cancel-button-click")]
        internal void CancelButtonClick()
        {
            // The running loop sees the cancel through an exception from DownloadSong or through
            // the check after each download.
            _tokenSource.Cancel();
            _downloadButton.interactable = false;
        }

        #endregion

        internal async Task DownloadVersusListAsync()
        {
            // Only a VersusLevelPack carries MissingHashes, so any other selection does nothing,
            // not even the final refresh.
            if (!(_annotatedBeatmapLevelCollectionsViewController.selectedAnnotatedBeatmapLevelCollection is VersusLevelPack selectedPack)) return;

            List<BeatSaberPlaylistSongItem> missingSongs = selectedPack.MissingHashes;

            _message.text = $"0/<color=\"red\">{missingSongs.Count}</color> songs downloaded";
            _downloadModal.Show(true);
            // A fresh source for each run, so a cancel from an earlier run does not stop this one
            // at once.
            _tokenSource.Dispose();
            _tokenSource = new CancellationTokenSource();
            for (int i = 0; i < missingSongs.Count; i++)
            {
                var song = missingSongs[i];
                // The cover is hidden at the top of each pass and shown again only once the new
                // texture is assigned.
                _coverImage.enabled = false;
                // Installed songs are skipped without updating the counter; because the counter
                // uses i + 1, if item 0 is installed and item 1 downloads, it reads 2/N.
                if (SongCore.Loader.GetLevelByHash(song.Hash) != null) continue;
                _songName.SetText(song.SongName ?? "" );
                _songSubName.gameObject.SetActive(!string.IsNullOrEmpty(song.SongSubName));
                _songSubName.SetText(song.SongSubName ?? "" );
                Texture2D coverTexture;
                // Cover bytes are fetched only on a cache miss; if the API returns null,
                // coverTexture stays null, nothing is cached and a later run asks again.
                if (!SongCoverCache.TryGetValue(song.SongKey, out coverTexture))
                {
                    var coverBytes = await _versusApi.GetSongCover(song.SongKey);
                    if (coverBytes != null)
                    {
                        // The 2x2 size is a placeholder; LoadImage resizes the texture to the
                        // decoded image.
                        var tex = new Texture2D(2, 2);
                        tex.LoadImage(coverBytes);
                        SongCoverCache.TryAdd(song.SongKey, tex);
                        coverTexture = tex;
                        coverTexture.wrapMode = TextureWrapMode.Repeat;
                    }
                    
                }
                
                _coverImage.texture = coverTexture;
                _coverImage.rectTransform.sizeDelta = new Vector2(8, 0);
                _coverImage.enabled = true;

                try
                {
                    // Songs download one after another in list order, each with the current run's
                    // token.
                    await _songDownloader.DownloadSong(missingSongs[i], _tokenSource.Token);
                    _message.text = $"{(i + 1)}/<color=\"red\">{missingSongs.Count}</color> songs downloaded";
                }
                catch (Exception e)
                {
                    // Any exception ends the whole run; a cancellation is just not logged as
                    // critical.
                    if(e is TaskCanceledException == false) Plugin.Log.Critical("Failed to download Song!");
                    break;
                }

                // Checked after a successful download, so a cancel stops the run before the next
                // song starts.
                if (_tokenSource.IsCancellationRequested)
                {
                    Plugin.Log.Info("Aborting download");
                    break;
                }
            }
            // Reached on completion, failure or cancel; the refresh lets newly downloaded levels
            // load.
            _downloadModal.Hide(true);
            SongCore.Loader.Instance.RefreshSongs(false);
        }

        /// <summary>
        /// Clears the header texts and disables downloading; SetData calls this for a null
        /// playlist.
        /// </summary>
        internal void Hide()
        {
            bgTransform.gameObject.SetActive(false);
            _friend.SetText("");
            _diffMode.SetText("");
            _info.SetText("");
            _downloadButton.interactable = false;
        }

        /// <summary>
        /// Shows the selected pack's header. For example, a new pack reads "New &lt;mode&gt; on
        /// &lt;difficulty&gt;". The missing count is shown in red, and download is enabled only
        /// when at least one song is missing.
        /// </summary>
        internal void SetData(PlaylistDetails playlistDetails)
        {
            if (playlistDetails == null)
            {
                Hide();
                return;
            }

            bgTransform.gameObject.SetActive(true);
            _friend.SetText(playlistDetails.LevelPack.FriendName);
            _diffMode.SetText($"{(playlistDetails.LevelPack.IsNew ? "New " : "")}{playlistDetails.LevelPack.GameMode.ToString()} on {playlistDetails.LevelPack.Difficulty}");
            _info.SetText($"Missing <color=\"red\">{playlistDetails.LevelPack.MissingHashes.Count}</color> song(s)");
            _downloadButton.interactable = playlistDetails.LevelPack.MissingHashes.Count > 0;
        }
    }
}
