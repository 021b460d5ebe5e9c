/*
 * Immutable track record; disc, collection id and both MusicBrainz ids may be null.
 */
namespace LanriDor.Contracts;

public record TrackDto(
	int Id,
	int Number,
	short? Disc,
	int Volume,
	int? CollectionId,
	string Title,
	int ArtistId,
	string Artist,
	string? ArtistMusicBrainzId,
	int AlbumId,
	string Album,
	string? AlbumMusicBrainzId,
	string FileName,
	bool OnDisk);
