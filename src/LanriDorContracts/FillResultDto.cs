/*
 * Immutable record of two integer counts plus a Cancelled flag, compared by value.
 */
namespace LanriDor.Contracts;

public record FillResultDto(int Moved, int Failed, bool Cancelled);
