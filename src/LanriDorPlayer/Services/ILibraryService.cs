/*
 * Declares the asynchronous calls the player makes for sign-in, saved playback position and
 * ratings, library listings and tag maps, artwork as nullable Avalonia bitmaps, track edits and
 * deletion, and jobs that report through IProgress. Most listing and tag calls take a collection
 * id that defaults to null, while the collection-level calls require one.
 */
using System.Collections.Generic;
using Avalonia.Media.Imaging;
using LanriDor.Contracts;

namespace LanriDor.Player.Services;

/// <summary>
/// Everything LanriDor.Player asks of the LanriDor API, behind one interface so the
/// view models can be driven without an HTTP host to talk to.
/// </summary>
public interface ILibraryService
{
    Task<bool> ConnectAsync();
    /// <summary>
    /// A code is requested for a destination, and SignInAsync then takes that same destination
    /// together with the code; both calls accept a cancellation token that defaults to none.
    /// </summary>
    Task RequestCodeAsync(string destination, CancellationToken cancellation = default);
    Task<bool> SignInAsync(string destination, string code, CancellationToken cancellation = default);

    Task<PlaybackDto?> GetPlaybackAsync(int? collectionId = null);
    /// <summary>
    /// SavePlayback and SaveRating return void rather than a Task, so callers cannot await them or
    /// see a failure through a result.
    /// </summary>
    void SavePlayback(int trackId, double position);
    Task<Dictionary<int, int>> GetRatingsAsync(int collectionId);
    void SaveRating(int trackId, int stars);
    /// <summary>
    /// StreamUri gives a per-track address and Authorization a string, while IPlaybackService.Play
    /// takes a url string and an optional authorization as separate arguments.
    /// </summary>
    Uri StreamUri(int trackId);
    string Authorization { get; }
    bool CanFetchArtwork { get; }
    bool IsAdmin { get; }

    Task<List<CollectionDto>> GetCollectionsAsync();
    Task<List<VolumeDto>> GetVolumesAsync(int? collectionId = null);
    Task<List<ArtistDto>> GetArtistsAsync(int? collectionId = null);
    Task<List<TrackDto>> GetVolumeTracksAsync(int volume, int? collectionId = null);
    Task<List<TrackDto>> GetArtistTracksAsync(int artistId, int? collectionId = null);
    /// <summary>
    /// Unlike the volume, artist and album listings, the collection-level calls here require a
    /// collection id.
    /// </summary>
    Task<List<TrackDto>> GetCollectionTracksAsync(int collectionId);
    Task<Dictionary<int, TagDto>> GetCollectionTagsAsync(int collectionId);
    Task<List<AlbumDto>> GetCollectionAlbumsAsync(int collectionId);
    Task<List<AlbumDto>> GetArtistAlbumsAsync(int artistId, int? collectionId = null);
    Task<List<TrackDto>> GetAlbumTracksAsync(int albumId, int? collectionId = null);
    Task<Dictionary<int, TagDto>> GetAlbumTagsAsync(int albumId, int? collectionId = null);
    Task<TrackDto?> GetTrackByIdAsync(int id);
    Task<TagDto> GetTrackTagsAsync(int id);
    Task<Dictionary<int, TagDto>> GetVolumeTagsAsync(int volume, int? collectionId = null);
    Task<Dictionary<int, TagDto>> GetArtistTagsAsync(int artistId, int? collectionId = null);
    /// <summary>
    /// Artwork calls may return null instead of a bitmap, and the volume, collection and portrait
    /// calls also take a requested width.
    /// </summary>
    Task<Bitmap?> GetVolumeImageAsync(int volume, int width);
    Task<Bitmap?> GetCoverAsync(int trackId);
    Task<Bitmap?> GetTrackCoverAsync(int trackId);
    Task<Bitmap?> GetAlbumCoverAsync(int albumId);
    Task<Bitmap?> GetCollectionImageAsync(int collectionId, int width);

    Task<Bitmap?> GetArtistImageAsync(int artistId);
    Task<Bitmap?> GetArtistPortraitAsync(int artistId, int width);
    Task<Bitmap?> GetBackdropAsync(int artistId);

    Task<TrackDto?> SaveTrackAsync(int id, TrackEditDto edit);
    /// <summary>
    /// Takes no paths, unlike IApiClient.ForgetArtwork, which drops the cache entries for the paths
    /// it is given.
    /// </summary>
    void ForgetArtwork();
    Task<int> DeleteTrackAsync(int id);
    Task<FillPlanDto> PlanFillAsync();
    /// <summary>
    /// Each job call takes a progress sink typed to its own progress DTO and a cancellation token
    /// with no default, and returns its own result DTO.
    /// </summary>
    Task<RunResultDto> RunAsync(IProgress<RunProgressDto> progress, CancellationToken cancellation);
    Task<FillResultDto> FillAsync(IProgress<FillProgressDto> progress, CancellationToken cancellation);
    Task<ScanResultDto> ScanAsync(IProgress<ScanProgressDto> progress, CancellationToken cancellation);
    Task<ListRepairResultDto> RepairListsAsync(IProgress<ListRepairProgressDto> progress, CancellationToken cancellation);
    Task<AlbumRepairResultDto> RepairAlbumsAsync(IProgress<AlbumRepairProgressDto> progress, CancellationToken cancellation);
    Task<ArtistArtResultDto> FetchArtistArtAsync(IProgress<ArtistArtProgressDto> progress, CancellationToken cancellation);
    /// <summary>
    /// GetJobAsync may return null, and CancelJobAsync takes no job id.
    /// </summary>
    Task<JobDto?> GetJobAsync();
    Task CancelJobAsync();
    Task<AttentionListDto> GetAttentionAsync();
    Task<AttentionResultDto> SweepAttentionAsync(IProgress<AttentionProgressDto> progress, CancellationToken cancellation);

    /// <summary>Looks up a possible album match for an artist and title.</summary>
    Task<AlbumMatchDto?> LookUpAlbumAsync(string artist, string title);

    /// <summary>Searches for an album by an artist and an album title.</summary>
    Task<AlbumMatchDto?> FindAlbumByNameAsync(string artist, string albumTitle);

    /// <summary>
    /// Fetches cover art for an album by its release-group ID, with the artist and album title alongside.
    /// </summary>
    Task<CoverDto> FetchAlbumCoverAsync(string releaseGroupId, string artist, string albumTitle);
}
