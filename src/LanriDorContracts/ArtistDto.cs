/*
 * Immutable artist record with id, name and track count, compared by value.
 */
namespace LanriDor.Contracts;

public record ArtistDto(
	int Id,
	string Name,
	int TrackCount);
