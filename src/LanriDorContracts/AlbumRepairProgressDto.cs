namespace LanriDor.Contracts;

// Progress of an AlbumRepair run.
public record AlbumRepairProgressDto(int Done, int Total, string? Current) : IJobProgress;
