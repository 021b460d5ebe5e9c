/*
 * Gives the player's views one object for reaching the library server: each method builds a
 * relative path, hands it to the injected IApiClient and returns or reshapes what comes back.
 * ConnectAsync and SignInAsync both end in ReadSettingsAsync, which sets IsAdmin and
 * CanFetchArtwork for callers to read afterwards. Playback, rating and job calls catch failures,
 * log them and return a neutral value, while listing, saving and streaming calls let errors reach
 * the caller. Pictures come back as Avalonia bitmaps decoded off the calling thread at a fixed or
 * given width.
 */
using System.Net.Http;
using LanriDor.Contracts;
using Serilog.Core;

namespace LanriDor.Player.Services;

/// <summary>
/// api does the HTTP work and holds the session; logger only receives Debug lines for failures that
/// are swallowed here.
/// </summary>
public class LibraryService(IApiClient api, Logger logger) : ILibraryService
{
    /// <summary>
    /// Widths are pixel widths handed to DecodeToWidth, which keeps the aspect ratio, so a 1000x500
    /// cover asked at CoverWidth comes back 512x256.
    /// </summary>
    public const int VolumeImageWidth = 96;
    /// <summary>
    /// Refers to CoverWidth declared below; const order does not matter, so this is 512.
    /// </summary>
    public const int VolumePanelWidth = CoverWidth;
    private const int CoverWidth = 512;
    private const int BackdropWidth = 1280;
    private const int TrackCoverWidth = 160;
    public const int ArtistImageWidth = 64;
    private const int AlbumCoverWidth = 64;

    public string Authorization => api.Authorization;

    // Read at connect and at sign-in: fanart.tv is configured on the server and
    // the signed-in account is an admin.
    public bool CanFetchArtwork { get; private set; }

    // Read at connect and at sign-in; false when the server could not be asked.
    public bool IsAdmin { get; private set; }

    public Uri StreamUri(int trackId) => api.StreamUri(trackId);

    public async Task<bool> ConnectAsync()
    {
        // When RestoreAsync fails the settings are not read, so IsAdmin and CanFetchArtwork keep
        // whatever they held before, false on a fresh instance.
        if (!await api.RestoreAsync())
        {
            return false;
        }
        await ReadSettingsAsync();
        return true;
    }

    public Task RequestCodeAsync(string destination, CancellationToken cancellation = default) =>
        api.RequestCodeAsync(destination, cancellation);

    public async Task<bool> SignInAsync(string destination, string code, CancellationToken cancellation = default)
    {
        if (!await api.SignInAsync(destination, code, cancellation))
        {
            return false;
        }
        // The settings are read before returning true, so a caller checking the flags after this
        // returns sees the new account's values.
        await ReadSettingsAsync();
        return true;
    }

    /// <summary>
    /// A failed session request counts as not admin, and a non-admin skips the artwork request, so
    /// CanFetchArtwork ends true only when both requests succeed and both answer yes.
    /// </summary>
    private async Task ReadSettingsAsync()
    {
        try
        {
            IsAdmin = (await api.GetAsync<SessionDto>("api/session")).IsAdmin;
        }
        catch (Exception error)
        {
            logger.Debug("Unable to ask who is signed in: " + error.Message);
            IsAdmin = false;
        }

        if (!IsAdmin)
        {
            CanFetchArtwork = false;
            return;
        }
        try
        {
            CanFetchArtwork = (await api.GetAsync<ArtworkSettingsDto>("api/artwork")).Available;
        }
        catch (Exception error)
        {
            logger.Debug("Unable to ask whether fanart.tv is configured: " + error.Message);
            CanFetchArtwork = false;
        }
    }

    // Where playback left off, per library. Null when there is nothing saved
    // or the server could not be asked.
    public async Task<PlaybackDto?> GetPlaybackAsync(int? collectionId = null)
    {
        try
        {
            // A null collectionId asks for the general position; 7 asks api/playback?collection=7.
            return await api.GetOrNothingAsync<PlaybackDto>(
                collectionId is null ? "api/playback" : $"api/playback?collection={collectionId}");
        }
        catch (Exception error)
        {
            logger.Debug("Unable to read where playback left off: " + error.Message);
            return null;
        }
    }

    // Fire and forget.
    public void SavePlayback(int trackId, double position) => Task.Run(async () =>
    {
        // The task from Task.Run is dropped, so the caller neither waits nor sees failures; this
        // catch keeps a failed save from going unobserved, and nothing here orders two saves made
        // close together.
        try
        {
            await api.SendNoContentAsync(HttpMethod.Put, "api/playback", new PlaybackEditDto(trackId, position));
        }
        catch (Exception error)
        {
            logger.Debug("Unable to save the playback position: " + error.Message);
        }
    });

    // What this account gave each track, keyed by track id - one call per collection.
    public async Task<Dictionary<int, int>> GetRatingsAsync(int collectionId)
    {
        try
        {
            List<RatingDto> ratings = await api.GetAsync<List<RatingDto>>($"api/ratings?collection={collectionId}");
            // ToDictionary throws on a repeated TrackId; that lands in the catch below, so
            // duplicates give an empty map rather than a partial one.
            return ratings.ToDictionary(rating => rating.TrackId, rating => rating.Stars);
        }
        catch (Exception error)
        {
            logger.Debug("Unable to read the ratings: " + error.Message);
            // To the caller a failure looks the same as a collection with no ratings.
            return new Dictionary<int, int>();
        }
    }

    // Fire and forget like SavePlayback.
    public void SaveRating(int trackId, int stars) => Task.Run(async () =>
    {
        try
        {
            // Same pattern as SavePlayback: the task is dropped and failures are only logged.
            await api.SendNoContentAsync(HttpMethod.Put, $"api/ratings/{trackId}", new RatingEditDto(stars));
        }
        catch (Exception error)
        {
            logger.Debug("Unable to save the rating: " + error.Message);
        }
    });

    /// <summary>
    /// This and the listing calls below have no catch, so whatever GetAsync throws reaches the
    /// caller.
    /// </summary>
    public Task<List<CollectionDto>> GetCollectionsAsync() =>
        api.GetAsync<List<CollectionDto>>("api/collections");

    public Task<List<VolumeDto>> GetVolumesAsync(int? collectionId = null) =>
        api.GetAsync<List<VolumeDto>>("api/volumes" + Scope(collectionId));

    public Task<List<ArtistDto>> GetArtistsAsync(int? collectionId = null) =>
        api.GetAsync<List<ArtistDto>>("api/artists" + Scope(collectionId));

    public Task<List<TrackDto>> GetVolumeTracksAsync(int volume, int? collectionId = null) =>
        api.GetAsync<List<TrackDto>>($"api/volumes/{volume}/tracks{Scope(collectionId)}");

    public Task<List<TrackDto>> GetArtistTracksAsync(int artistId, int? collectionId = null) =>
        api.GetAsync<List<TrackDto>>($"api/artists/{artistId}/tracks{Scope(collectionId)}");

    public Task<List<TrackDto>> GetCollectionTracksAsync(int collectionId) =>
        api.GetAsync<List<TrackDto>>($"api/collections/{collectionId}/tracks");

    public Task<Dictionary<int, TagDto>> GetCollectionTagsAsync(int collectionId) =>
        TagsAsync($"api/collections/{collectionId}/tags");

    public Task<List<AlbumDto>> GetCollectionAlbumsAsync(int collectionId) =>
        api.GetAsync<List<AlbumDto>>($"api/collections/{collectionId}/albums");

    public Task<List<AlbumDto>> GetArtistAlbumsAsync(int artistId, int? collectionId = null) =>
        api.GetAsync<List<AlbumDto>>($"api/artists/{artistId}/albums{Scope(collectionId)}");

    public Task<List<TrackDto>> GetAlbumTracksAsync(int albumId, int? collectionId = null) =>
        api.GetAsync<List<TrackDto>>($"api/albums/{albumId}/tracks{Scope(collectionId)}");

    public Task<Dictionary<int, TagDto>> GetAlbumTagsAsync(int albumId, int? collectionId = null) =>
        TagsAsync($"api/albums/{albumId}/tags{Scope(collectionId)}");

    /// <summary>
    /// Null leaves the path as it is; 4 appends ?collection=4. It starts with a question mark, so
    /// it has to be the only query on its path, as it is in each use here.
    /// </summary>
    private static string Scope(int? collectionId) => collectionId is null
        ? string.Empty
        : $"?collection={collectionId}";

    public Task<TagDto?> GetTrackTagsAsync(int id) =>
        api.GetOrNothingAsync<TagDto>($"api/tracks/{id}/tags");

    public Task<TrackDto?> GetTrackByIdAsync(int id) =>
        api.GetOrNothingAsync<TrackDto>($"api/tracks/{id}");

    public Task<Dictionary<int, TagDto>> GetVolumeTagsAsync(int volume, int? collectionId = null) =>
        TagsAsync($"api/volumes/{volume}/tags{Scope(collectionId)}");

    public Task<Dictionary<int, TagDto>> GetArtistTagsAsync(int artistId, int? collectionId = null) =>
        TagsAsync($"api/artists/{artistId}/tags{Scope(collectionId)}");

    private async Task<Dictionary<int, TagDto>> TagsAsync(string path)
    {
        List<TagDto> tags = await api.GetAsync<List<TagDto>>(path);
        // Keyed by tag Id; a repeated Id makes ToDictionary throw, and nothing here catches it.
        return tags.ToDictionary(tag => tag.Id);
    }

    // The volume pictures ship inside the player as assets.
    public Task<Avalonia.Media.Imaging.Bitmap?> GetVolumeImageAsync(int volume, int width) =>
        Task.Run(() =>
        {
            // The asset name comes from the volume number, so volume 3 loads LanriDor-3.png; a
            // missing asset lands in the catch.
            Uri uri = new($"avares://lanridor-player/Assets/LanriDor-{volume}.png");
            try
            {
                using Stream stream = Avalonia.Platform.AssetLoader.Open(uri);
                // Runs inside Task.Run, off the calling thread; an asset that opens but does not
                // decode is logged and returned as null the same way as a missing one.
                return Avalonia.Media.Imaging.Bitmap.DecodeToWidth(stream, width);
            }
            catch (Exception error)
            {
                logger.Debug($"No picture for volume {volume}: {error.Message}");
                return null!;
            }
        });

    // Null when there is none.
    public Task<Avalonia.Media.Imaging.Bitmap?> GetCoverAsync(int trackId) =>
        ImageAsync($"api/tracks/{trackId}/cover", CoverWidth);

    // The same cover at list size. Null when there is none.
    public Task<Avalonia.Media.Imaging.Bitmap?> GetTrackCoverAsync(int trackId) =>
        ImageAsync($"api/tracks/{trackId}/cover", TrackCoverWidth);

    /// <summary>
    /// Decoded at AlbumCoverWidth, 64 pixels, the same small size as artist images.
    /// </summary>
    public Task<Avalonia.Media.Imaging.Bitmap?> GetAlbumCoverAsync(int albumId) =>
        ImageAsync($"api/albums/{albumId}/cover", AlbumCoverWidth);

    // Null when the collection has none.
    public Task<Avalonia.Media.Imaging.Bitmap?> GetCollectionImageAsync(int collectionId, int width) =>
        ImageAsync($"api/collections/{collectionId}/image", width);

    public Task<Avalonia.Media.Imaging.Bitmap?> GetArtistImageAsync(int artistId) =>
        ImageAsync($"api/artists/{artistId}/image", ArtistImageWidth);

    public Task<Avalonia.Media.Imaging.Bitmap?> GetArtistPortraitAsync(int artistId, int width) =>
        ImageAsync($"api/artists/{artistId}/portrait", width);

    /// <summary>
    /// Backdrops are decoded at 1280 pixels, the widest fixed size here.
    /// </summary>
    public Task<Avalonia.Media.Imaging.Bitmap?> GetBackdropAsync(int artistId) =>
        ImageAsync($"api/artists/{artistId}/backdrop", BackdropWidth);

    private async Task<Avalonia.Media.Imaging.Bitmap?> ImageAsync(string path, int width)
    {
        byte[]? bytes = await api.GetBytesAsync(path);
        // Null and empty bodies both mean no picture and skip the decode; exceptions from
        // GetBytesAsync itself are not caught here.
        if (bytes is null || bytes.Length == 0)
        {
            return null;
        }
        // Decoding runs on the thread pool; a body that is not a readable image is logged with its
        // path and becomes null instead of failing the caller.
        return await Task.Run(() =>
        {
            try
            {
                using MemoryStream stream = new(bytes);
                return Avalonia.Media.Imaging.Bitmap.DecodeToWidth(stream, width);
            }
            catch (Exception error)
            {
                logger.Debug("Unable to decode what " + path + " sent: " + error.Message);
                return null!;
            }
        });
    }

    // A saved track may change its own cover, its album's and its artist's pictures,
    // so those cached pictures are forgotten.
    public async Task<TrackDto> SaveTrackAsync(int id, TrackEditDto edit)
    {
        // The album and artist ids come from the server's reply to the save, so the paths
        // forgotten below are the ones the saved track now points to.
        TrackDto changed = await api.SendAsync<TrackDto>(HttpMethod.Put, $"api/tracks/{id}", edit);
        api.ForgetArtwork(
            $"api/tracks/{id}/cover",
            $"api/albums/{changed.AlbumId}/cover",
            $"api/artists/{changed.ArtistId}/image",
            $"api/artists/{changed.ArtistId}/portrait",
            $"api/artists/{changed.ArtistId}/backdrop");
        return changed;
    }

    // How many files the delete moved.
    public async Task<int> DeleteTrackAsync(int id) =>
        (await api.SendAsync<DeleteResultDto>(HttpMethod.Delete, $"api/tracks/{id}", null)).Moved;

    /// <summary>
    /// Called with no paths, unlike the targeted call in SaveTrackAsync.
    /// </summary>
    public void ForgetArtwork() =>
        api.ForgetArtwork();

    /// <summary>
    /// Same path as FillAsync; this one is a plain GET for the plan, while FillAsync streams the
    /// fill itself.
    /// </summary>
    public Task<FillPlanDto> PlanFillAsync() =>
        api.GetAsync<FillPlanDto>("api/fill");

    public Task<RunResultDto> RunAsync(IProgress<RunProgressDto> progress, CancellationToken cancellation)
    {
        // Each streaming call hands the caller's progress sink and token to StreamAsync, typed by
        // that endpoint's progress item and final result.
        return api.StreamAsync<RunProgressDto, RunResultDto>("api/run", progress, cancellation);
    }

    public Task<FillResultDto> FillAsync(IProgress<FillProgressDto> progress, CancellationToken cancellation)
    {
        return api.StreamAsync<FillProgressDto, FillResultDto>("api/fill", progress, cancellation);
    }

    public Task<ScanResultDto> ScanAsync(IProgress<ScanProgressDto> progress, CancellationToken cancellation)
    {
        return api.StreamAsync<ScanProgressDto, ScanResultDto>("api/scan", progress, cancellation);
    }

    public Task<ListRepairResultDto> RepairListsAsync(IProgress<ListRepairProgressDto> progress, CancellationToken cancellation)
    {
        return api.StreamAsync<ListRepairProgressDto, ListRepairResultDto>("api/lists/repair", progress, cancellation);
    }

    public Task<AlbumRepairResultDto> RepairAlbumsAsync(IProgress<AlbumRepairProgressDto> progress, CancellationToken cancellation)
    {
        return api.StreamAsync<AlbumRepairProgressDto, AlbumRepairResultDto>("api/albums/repair", progress, cancellation);
    }

    public Task<ArtistArtResultDto> FetchArtistArtAsync(IProgress<ArtistArtProgressDto> progress, CancellationToken cancellation)
    {
        return api.StreamAsync<ArtistArtProgressDto, ArtistArtResultDto>("api/artwork/artists", progress, cancellation);
    }

    // What, if anything, is changing the library at the moment. Null also when
    // the server could not be asked.
    public async Task<JobDto?> GetJobAsync()
    {
        try
        {
            // As with playback, a failure here is logged and read as nothing running.
            return await api.GetOrNothingAsync<JobDto>("api/jobs");
        }
        catch (Exception error)
        {
            logger.Debug("Unable to ask what is running: " + error.Message);
            return null;
        }
    }

    public Task CancelJobAsync() => api.CancelJobAsync();

    /// <summary>
    /// A GET on api/attention lists the items; SweepAttentionAsync streams a sweep over the same
    /// path.
    /// </summary>
    public Task<AttentionListDto> GetAttentionAsync() => api.GetAsync<AttentionListDto>("api/attention");

    public Task<AttentionResultDto> SweepAttentionAsync(IProgress<AttentionProgressDto> progress, CancellationToken cancellation)
    {
        return api.StreamAsync<AttentionProgressDto, AttentionResultDto>("api/attention", progress, cancellation);
    }

    // Looks an album up by a track's artist and title. Null when nothing matched.
    public Task<AlbumMatchDto?> LookUpAlbumAsync(string artist, string title) =>
        api.GetOrNothingAsync<AlbumMatchDto>(
            "api/lookup/recording?artist=" + Uri.EscapeDataString(artist)
            + "&title=" + Uri.EscapeDataString(title));

    // The same lookup by the album's name. Null when nothing matched.
    public Task<AlbumMatchDto?> FindAlbumByNameAsync(string artist, string albumTitle) =>
        api.GetOrNothingAsync<AlbumMatchDto>(
            "api/lookup/album?artist=" + Uri.EscapeDataString(artist)
            + "&album=" + Uri.EscapeDataString(albumTitle));

    // An album's cover, fetched online; releaseGroupId is sent only when given.
    public Task<CoverDto> FetchAlbumCoverAsync(string releaseGroupId, string artist, string albumTitle)
    {
        // A null or empty releaseGroupId leaves the scope empty; "abc" adds &releaseGroupId=abc
        // after the album.
        string scope = string.IsNullOrEmpty(releaseGroupId) ? string.Empty
            : "&releaseGroupId=" + Uri.EscapeDataString(releaseGroupId);
        // EscapeDataString keeps names from breaking the query: AC/DC is sent as AC%2FDC and an
        // ampersand as %26.
        return api.GetAsync<CoverDto>(
            $"api/lookup/cover?artist={Uri.EscapeDataString(artist)}&album={Uri.EscapeDataString(albumTitle)}{scope}");
    }
}
