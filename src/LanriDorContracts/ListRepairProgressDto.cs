namespace LanriDor.Contracts;

// Progress of a ListRepair run.
public record ListRepairProgressDto(int Done, int Total, string? Current) : IJobProgress;
