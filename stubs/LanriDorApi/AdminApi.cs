// Stand-in for the LanriDor API server: the paths only an administrator may use.
using LanriDor.Contracts;
using LanriDor.Models;

namespace LanriDor.ApiStandIn;

/// <summary>
/// Curating tracks, the jobs, the attention list and the lookups. The lookups stand in for online
/// metadata and cover services by answering from the library's own tags, with Source "Library".
/// </summary>
public static class AdminApi
{
    private const string Source = "Library";

    public static void Map(RouteGroupBuilder admin)
    {
        MapCurating(admin);

        admin.MapPost("run", (Jobs jobs, LibraryJobs work) => jobs.Start<RunProgressDto, RunResultDto>("Run", work.RunAsync));
        admin.MapPost("attention", (Jobs jobs, LibraryJobs work) =>
            jobs.Start<AttentionProgressDto, AttentionResultDto>("Attention sweep", work.SweepAsync));
        admin.MapGet("attention", (LibraryJobs work) => work.Attention);
        admin.MapGet("jobs", (Jobs jobs) => jobs.Running is { } job ? Results.Ok(job.Describe()) : Results.NoContent());
        admin.MapPost("jobs/cancel", (Jobs jobs) =>
        {
            jobs.Cancel();
            return Results.NoContent();
        });

        MapLookups(admin);
    }

    private static void MapCurating(RouteGroupBuilder admin)
    {
        admin.MapPut("tracks/{id:int}", (int id, TrackEditDto edit, Library library) =>
        {
            if (library.Find(id) is not { } track)
                return LibraryApi.NoTrack(id);
            if (!File.Exists(track.Path))
                return Results.Problem(detail: $"{track.FileName} is missing on disk.", statusCode: StatusCodes.Status404NotFound);
            if (string.IsNullOrWhiteSpace(edit.Title) || string.IsNullOrWhiteSpace(edit.Artist))
                return Results.Problem(detail: "A track needs a title and an artist.", statusCode: StatusCodes.Status400BadRequest);
            if (edit.Artwork is { Length: > 0 } artwork && !Pictures.IsJpegOrPng(artwork))
                return Results.Problem(detail: "Only a JPEG or a PNG goes into an mp3 tag.", statusCode: StatusCodes.Status400BadRequest);
            try
            {
                return Results.Ok(library.Write(track, edit).ToDto());
            }
            catch (Exception error) when (Library.Unreadable(error))
            {
                return Results.Problem(detail: $"Unable to write the tags of {track.FileName}: {error.Message}");
            }
        });

        // The first spare track that fits takes the place a track of a volume leaves.
        admin.MapDelete("tracks/{id:int}", (int id, Library library) =>
        {
            if (library.Find(id) is not { } track)
                return LibraryApi.NoTrack(id);
            try
            {
                File.Delete(track.Path);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                return Results.Problem(detail: $"Unable to delete {track.FileName}: {error.Message}");
            }
            library.Forget(id);
            var moved = track.Collection.Shape == CollectionShapes.Volumes && track.Volume is >= 1 and <= LanriDorVolume.VolumeCount
                && library.Spares(track.Collection, track.Volume).Any(spare => library.MoveUp(spare, track.Volume, track.Number));
            return Results.Ok(new DeleteResultDto(moved ? 1 : 0));
        });
    }

    private static void MapLookups(RouteGroupBuilder admin)
    {
        admin.MapGet("artwork", (StandInSettings settings) => new ArtworkSettingsDto(settings.CoverLookups));

        // The album of a track with this artist and title; 204 when the library has none.
        admin.MapGet("lookup/recording", (string? artist, string? title, Library library) =>
        {
            if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(title))
                return Results.Problem(detail: "Give an artist and a title.", statusCode: StatusCodes.Status400BadRequest);
            return library.Tracks(track => Same(track.Artist, artist) && Same(track.Title, title) && track.Album.Length > 0)
                .FirstOrDefault() is { } found
                ? Results.Ok(Match(library.Albums(track => track.AlbumId == found.AlbumId).Single()))
                : Results.NoContent();
        });

        admin.MapGet("lookup/album", (string? artist, string? album, Library library) =>
        {
            if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(album))
                return Results.Problem(detail: "Give an artist and an album.", statusCode: StatusCodes.Status400BadRequest);
            return Named(library, artist, album) is { } found ? Results.Ok(Match(found)) : Results.NoContent();
        });

        // By the id a match gave (the album id as text), else by artist and album name.
        admin.MapGet("lookup/cover", (string? artist, string? album, string? releaseGroupId, Library library, StandInSettings settings) =>
        {
            if (!settings.CoverLookups)
                return new CoverDto(null, "Cover lookups are switched off in the stand-in's settings.", null);
            var found = (int.TryParse(releaseGroupId, out var albumId)
                    ? library.Albums(track => track.AlbumId == albumId).FirstOrDefault()
                    : null)
                ?? Named(library, artist, album);
            if (found is null)
                return new CoverDto(null, $"The library holds no album \"{album}\" by {artist}.", null);
            return library.AlbumPicture(found.Id) is { } picture
                ? new CoverDto(picture, null, Source)
                : new CoverDto(null, $"No track of \"{found.Title}\" carries a picture.", null);
        });
    }

    private static AlbumDto? Named(Library library, string? artist, string? album) =>
        library.Albums(track => Same(track.Artist, artist) && Same(track.Album, album)).FirstOrDefault();

    private static AlbumMatchDto Match(AlbumDto album) =>
        new(album.Title, album.Id.ToString(), album.ArtistId.ToString(), Source, album.Year);

    private static bool Same(string? one, string? other) =>
        one is not null && other is not null && one.Trim().Equals(other.Trim(), StringComparison.OrdinalIgnoreCase);
}
