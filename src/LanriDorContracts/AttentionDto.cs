namespace LanriDor.Contracts;

// No cover, and nothing about it that a search lets you fix by hand, so the next sweep can.
public record AttentionTrackDto(
    int TrackId,
    string Title,
    string Artist,
    string Album,
    int Number,
    int Volume,
    int? CollectionId,
    bool NoCover,
    bool SamplerAlbum);

// The register and when it was last settled, which is the freshness of the sweep behind it
// rather than of the ask.
public record AttentionListDto(
    DateTimeOffset? SweptUtc,
    AttentionTrackDto[] Tracks);

/// <summary>
/// Progress of the sweep while it runs: Done out of Total, with Current as the item at hand.
/// </summary>
public record AttentionProgressDto(int Done, int Total, string Current) : IJobProgress;

// What the sweep found, so a view can say why a tidy library has nothing in it.
public record AttentionResultDto(int Tracks, int NoCover, int SamplerAlbum, bool Cancelled);

/// <summary>
/// One suggested album match, with Source saying where the suggestion came from.
/// </summary>
public record AlbumMatchDto(
    string Title,
    string ReleaseGroupId,
    string ArtistId,
    string Source,
    int Year);
