/*
 * Pairs a token string with its expiry, kept as a DateTimeOffset so the offset is preserved.
 */
namespace LanriDor.Contracts;

public record TokenDto(string Token, DateTimeOffset Expires);
