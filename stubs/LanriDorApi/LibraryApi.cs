// Stand-in for the LanriDor API server: the paths every signed-in listener may use.
using LanriDor.Contracts;

namespace LanriDor.ApiStandIn;

/// <summary>
/// Browsing, covers and pictures, the stream, ratings and the playback place. Lists of tracks are
/// ordered by number, then title; <c>?collection=</c> narrows a list to one collection.
/// </summary>
public static class LibraryApi
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("collections", (Library library) => library.Collections());
        api.MapGet("volumes", (int? collection, Library library) => library.Volumes(collection));
        api.MapGet("artists", (int? collection, Library library) => library.Artists(collection));

        api.MapGet("volumes/{number:int}/tracks", (int number, int? collection, Library library) =>
            Dtos(library.Tracks(track => track.Volume == number && Library.In(track, collection))));
        api.MapGet("volumes/{number:int}/tags", (int number, int? collection, Library library) =>
            Tags(library.Tracks(track => track.Volume == number && Library.In(track, collection))));

        api.MapGet("artists/{id:int}/tracks", (int id, int? collection, Library library) =>
            Dtos(library.Tracks(track => track.ArtistId == id && Library.In(track, collection))));
        api.MapGet("artists/{id:int}/tags", (int id, int? collection, Library library) =>
            Tags(library.Tracks(track => track.ArtistId == id && Library.In(track, collection))));
        api.MapGet("artists/{id:int}/albums", (int id, int? collection, Library library) =>
            library.Albums(track => track.ArtistId == id && Library.In(track, collection)));

        api.MapGet("albums/{id:int}/tracks", (int id, int? collection, Library library) =>
            Dtos(library.Tracks(track => track.AlbumId == id && Library.In(track, collection))));
        api.MapGet("albums/{id:int}/tags", (int id, int? collection, Library library) =>
            Tags(library.Tracks(track => track.AlbumId == id && Library.In(track, collection))));

        api.MapGet("collections/{id:int}/tracks", (int id, Library library, StandInSettings settings) =>
            Known(settings, id) ? Results.Ok(Dtos(library.Tracks(track => track.Collection.Id == id))) : NoCollection(id));
        api.MapGet("collections/{id:int}/tags", (int id, Library library, StandInSettings settings) =>
            Known(settings, id) ? Results.Ok(Tags(library.Tracks(track => track.Collection.Id == id))) : NoCollection(id));
        api.MapGet("collections/{id:int}/albums", (int id, Library library, StandInSettings settings) =>
            Known(settings, id) ? Results.Ok(library.Albums(track => track.Collection.Id == id)) : NoCollection(id));

        // 204 when the track is not (or no longer) in the library.
        api.MapGet("tracks/{id:int}", (int id, Library library) =>
            library.Find(id) is { } track ? Results.Ok(track.ToDto()) : Results.NoContent());
        api.MapGet("tracks/{id:int}/tags", (int id, Library library) =>
            library.Find(id) is { } track ? Results.Ok(track.ToTags()) : Results.NoContent());

        api.MapGet("tracks/{id:int}/stream", (int id, Library library) =>
            library.Find(id) is { } track && File.Exists(track.Path)
                ? Results.File(track.Path, "audio/mpeg", enableRangeProcessing: true)
                : Results.Problem(detail: $"Track {id} has no file here.", statusCode: StatusCodes.Status404NotFound));

        MapPictures(api);
        MapListening(api);
    }

    private static void MapPictures(RouteGroupBuilder api)
    {
        api.MapGet("tracks/{id:int}/cover", (int id, HttpContext context, Library library, StandInSettings settings) =>
            Pictures.Answer(context, library.Find(id) is { } track ? Library.Picture(track.Path) : null, settings));
        api.MapGet("albums/{id:int}/cover", (int id, HttpContext context, Library library, StandInSettings settings) =>
            Pictures.Answer(context, library.AlbumPicture(id), settings));
        api.MapGet("collections/{id:int}/image", (int id, HttpContext context, StandInSettings settings) =>
            Pictures.Answer(context, settings.Collections.FirstOrDefault(one => one.Id == id) is { } collection
                ? Pictures.Collection(collection)
                : null, settings));

        foreach (var kind in new[] { "image", "portrait", "backdrop" })
        {
            api.MapGet($"artists/{{id:int}}/{kind}", (int id, HttpContext context, Library library, StandInSettings settings) =>
                Pictures.Answer(context, library.Tracks(track => track.ArtistId == id).FirstOrDefault() is { } track
                    ? Pictures.Artist(settings, track.Artist, kind)
                    : null, settings));
        }
    }

    private static void MapListening(RouteGroupBuilder api)
    {
        api.MapGet("ratings", (int? collection, HttpContext context, Library library, Listening listening) =>
            listening.Ratings(context.Listener())
                .Where(rating => collection is null || library.Find(rating.TrackId)?.Collection.Id == collection)
                .ToList());

        api.MapPut("ratings/{id:int}", (int id, RatingEditDto edit, HttpContext context, Library library, Listening listening) =>
        {
            if (edit.Stars is < Stars.Unrated or > Stars.Maximum)
                return Results.Problem(detail: $"Stars run from {Stars.Unrated} (none) to {Stars.Maximum}.", statusCode: StatusCodes.Status400BadRequest);
            if (library.Find(id) is null)
                return NoTrack(id);
            listening.Rate(context.Listener(), id, edit.Stars);
            return Results.NoContent();
        });

        // The latest place over all collections, or in the one asked for; 204 for none.
        api.MapGet("playback", (int? collection, HttpContext context, Listening listening) =>
            listening.Place(context.Listener(), collection) is { } place ? Results.Ok(place) : Results.NoContent());

        api.MapPut("playback", (PlaybackEditDto edit, HttpContext context, Library library, Listening listening) =>
        {
            if (library.Find(edit.TrackId) is not { } track)
                return NoTrack(edit.TrackId);
            listening.Keep(context.Listener(), new PlaybackDto(track.Id, track.Collection.Id, Math.Max(0, edit.Position), DateTimeOffset.UtcNow));
            return Results.NoContent();
        });
    }

    private static List<TrackDto> Dtos(List<Track> tracks) => tracks.Select(track => track.ToDto()).ToList();

    private static List<TagDto> Tags(List<Track> tracks) => tracks.Select(track => track.ToTags()).ToList();

    private static bool Known(StandInSettings settings, int collectionId) => settings.Collections.Any(one => one.Id == collectionId);

    private static IResult NoCollection(int id) =>
        Results.Problem(detail: $"There is no collection {id}.", statusCode: StatusCodes.Status404NotFound);

    internal static IResult NoTrack(int id) =>
        Results.Problem(detail: $"There is no track {id}.", statusCode: StatusCodes.Status404NotFound);
}
