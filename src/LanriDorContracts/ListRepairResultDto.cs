namespace LanriDor.Contracts;

// Outcome of a list import repair.
public record ListRepairResultDto(
    int Dated,
    int Placed,
    int FromLastfm,
    int NotFound,
    int Failed,
    bool Cancelled);
