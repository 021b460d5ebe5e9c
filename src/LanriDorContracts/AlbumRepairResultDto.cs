namespace LanriDor.Contracts;

// Outcome of an album file repair.
public record AlbumRepairResultDto(
    int Albums,
    int Promoted,
    int Covered,
    int Dated,
    int FromLastfm,
    int NotFound,
    int Failed,
    bool Cancelled);
