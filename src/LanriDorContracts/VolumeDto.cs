/*
 * Immutable record pairing a volume number with its track count, compared by value.
 */
namespace LanriDor.Contracts;

public record VolumeDto(
	int Number,
	int TrackCount);
