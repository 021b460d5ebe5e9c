/*
 * Holds just a star count, with no track id, unlike RatingDto.
 */
namespace LanriDor.Contracts;

public record RatingEditDto(int Stars);
