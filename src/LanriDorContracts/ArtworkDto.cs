namespace LanriDor.Contracts;

// Source is where the image came from, when there are several to choose.
public record CoverDto(byte[]? Image, string? Problem, string? Source);

/// <summary>
/// Whether artwork can be had at all, so a view can leave the option out.
/// </summary>
public record ArtworkSettingsDto(bool Available);
