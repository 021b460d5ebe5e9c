namespace LanriDor.Contracts;

/// <summary>
/// Represents a tag on a track, recorded with a free-form credit
/// (e.g. "Lead Vocals", "Producer", "Writer").
/// </summary>
/// <param name="Id">Unique tag ID.</param>
/// <param name="Duration">Track duration in seconds (floating point).</param>
/// <param name="Year">Year the track was recorded/released.</param>
/// <param name="Comment">Freetext credit, e.g. "Lead Vocals".</param>
public record TagDto(
    int Id,
    double Duration,
    int Year,
    string Comment);
