/*
 * Immutable record holding a single integer count, Moved, compared by value.
 */
namespace LanriDor.Contracts;

public record DeleteResultDto(int Moved);
