/*
 * Immutable collection record: string name, type, path and shape, plus id and track count.
 */
namespace LanriDor.Contracts;

public record CollectionDto(
	int Id,
	string Name,
	string Type,
	string Path,
	int TrackCount,
	string Shape);
