namespace LanriDor.Contracts;

// Progress and result records for the combined run job. RunResultDto
// can be carried inside progress to expose the partial results so far.
public record RunProgressDto(
    string Step,
    int Done,
    int Total,
    string Current,
    RunResultDto? Steps = null) : IJobProgress
{
    /// <summary>
    /// Maps the interface's Step to the positional Step explicitly, so code holding an IJobProgress
    /// reads this record's step name.
    /// </summary>
    string IJobProgress.Step => Step;
}

/// <summary>
/// Every member defaults to null or false, so a partial result can be built with only the finished
/// steps set.
/// </summary>
public record RunResultDto(
    ScanResultDto? Scan = null,
    FillResultDto? Fill = null,
    ListRepairResultDto? Lists = null,
    AlbumRepairResultDto? Albums = null,
    ArtistArtResultDto? Artists = null,
    bool Cancelled = false);

// Progress record for the fill-missing-metadata job.
public record FillProgressDto(int Done, int Total, string Current) : IJobProgress;

// Progress and result records for the library scan job.
public record ScanProgressDto(int Done, int Total, int Added, string Current) : IJobProgress;

public record ScanResultDto(int Added, int Skipped, int Failed, bool Cancelled);

public record ArtistArtProgressDto(int Done, int Total, string Current) : IJobProgress;
