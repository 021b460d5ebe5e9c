/*
 * Pairs a track id with a star count; nothing here checks the range of Stars.
 */
namespace LanriDor.Contracts;

public record RatingDto(int TrackId, int Stars);
