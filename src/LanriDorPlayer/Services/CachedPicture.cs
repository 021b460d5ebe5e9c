namespace LanriDor.Player.Services;

/// <summary>
/// What the artwork cache knows about one picture: its bytes, tag for
/// revalidation, whether it is still taken to be current, and — a negative
/// entry — that the server holds no picture for the path at all.
/// </summary>
public record CachedPicture(byte[]? Bytes, string? ETag, bool Fresh, bool Missing);
