/*
 * Bundles editable track fields; record equality compares the Artwork array by reference, not by
 * its bytes.
 */
namespace LanriDor.Contracts;

public record TrackEditDto(
    string Title,
    string Artist,
    string Album,
    int Year,
    string Comment,
    string ArtistMusicBrainzId,
    string AlbumMusicBrainzId,
    byte[] Artwork);
