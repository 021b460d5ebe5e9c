namespace LanriDor.Contracts;

/// <summary>
/// A user's saved playback position for a specific track + collection combination.
/// </summary>
/// <param name="TrackId">Track the position belongs to.</param>
/// <param name="CollectionId">Collection context.</param>
/// <param name="Position">Position in seconds.</param>
/// <param name="UpdatedUtc">When this position was last saved.</param>
public record PlaybackDto(
    int TrackId,
    int CollectionId,
    double Position,
    DateTimeOffset UpdatedUtc);


/// <param name="Position">Position in seconds.</param>
public record PlaybackEditDto(
    int TrackId,
    double Position);
