/*
 * Outcome of an artist art run: six counters and a cancellation flag.
 */
namespace LanriDor.Contracts;

public record ArtistArtResultDto(
    int Artists,
    int Files,
    int WithoutId,
    int NotFound,
    int Failed,
    bool Cancelled);
