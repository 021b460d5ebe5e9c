/*
 * Immutable album record carrying its artist's id and name, year and track count.
 */
namespace LanriDor.Contracts;

public record AlbumDto(
	int Id,
	string Title,
	int ArtistId,
	string Artist,
	int Year,
	int TrackCount);
