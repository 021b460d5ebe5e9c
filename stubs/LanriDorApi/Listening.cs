// Stand-in for the LanriDor API server: each listener's ratings and playback place, kept in memory.
using System.Collections.Concurrent;
using LanriDor.Contracts;

namespace LanriDor.ApiStandIn;

/// <summary>What each listener gave each track, and where they left off in each collection.</summary>
public sealed class Listening
{
    private readonly ConcurrentDictionary<(ListenerSettings Listener, int TrackId), int> ratings = new();
    private readonly ConcurrentDictionary<(ListenerSettings Listener, int CollectionId), PlaybackDto> places = new();

    public List<RatingDto> Ratings(ListenerSettings listener) =>
        ratings.Where(rating => rating.Key.Listener == listener)
            .Select(rating => new RatingDto(rating.Key.TrackId, rating.Value))
            .OrderBy(rating => rating.TrackId)
            .ToList();

    /// <summary>0 (<see cref="Stars.Unrated"/>) takes the rating away.</summary>
    public void Rate(ListenerSettings listener, int trackId, int stars)
    {
        if (stars == Stars.Unrated) ratings.TryRemove((listener, trackId), out _);
        else ratings[(listener, trackId)] = stars;
    }

    /// <summary>The latest place in the collection, or over all of them when none is given.</summary>
    public PlaybackDto? Place(ListenerSettings listener, int? collectionId) =>
        places.Where(place => place.Key.Listener == listener && (collectionId is null || place.Key.CollectionId == collectionId))
            .Select(place => place.Value)
            .MaxBy(place => place.UpdatedUtc);

    public void Keep(ListenerSettings listener, PlaybackDto place) => places[(listener, place.CollectionId)] = place;
}
