using System;
using System.Globalization;

namespace LanriDor.Models;

/// <summary>The LanriDor catalogue is split into volumes of 100 tracks each: volume 1 is
/// tracks 1‒100, volume 2 is 101‒200, and so on.</summary>
public static class LanriDorVolume
{
    /// <summary>The number of tracks a volume holds.</summary>
    public const int TrackCount = 100;

    /// <summary>The total number of volumes.</summary>
    public const int VolumeCount = 100;

    /// <summary>The volume a track number belongs to, counting from 1. A track number below 1 is no
    /// track at all and belongs to no volume.</summary>
    public static int Of(int trackNumber) => trackNumber < 1 ? 0 : (trackNumber - 1) / TrackCount + 1;

    /// <summary>Whether an album title starts with <c>LanriDor</c> or <c>RockHaven</c>,
    /// ignoring case and leading white space.</summary>
    public static bool IsVolumeTitle(string? title) =>
        title?.TrimStart() is { } trimmed &&
        (trimmed.StartsWith("LanriDor", StringComparison.OrdinalIgnoreCase) ||
         trimmed.StartsWith("RockHaven", StringComparison.OrdinalIgnoreCase));

    /// <summary>The album title a volume is compiled under: <c>LanriDor Vol. 001</c>. The number is
    /// zero-padded to at least three digits.</summary>
    public static string Title(int volume) => $"LanriDor Vol. {volume:000}";

    /// <summary>The volume a title names: <c>7</c> for <c>LanriDor Vol. 007</c> or
    /// <c>RockHaven Vol. 7</c>. Anything that is not a volume title names no volume and yields 0.</summary>
    public static int Number(string? title)
    {
        // Null or empty names no volume, so 0, matching Of for tracks below 1.
        if (string.IsNullOrEmpty(title))
        {
            return 0;
        }
        // The prefix spelling differs between the catalogue files; only the "Vol." separator is fixed.
        var volumeDesignator = title.LastIndexOf("Vol.", StringComparison.OrdinalIgnoreCase);
        if (volumeDesignator < 0)
        {
            return 0;
        }
        // LastIndexOf picks the final "Vol.", so "LanriDor Vol. Vol. 4" has prefix "LanriDor
        // Vol." and yields 0.
        var prefix = title[..volumeDesignator].TrimEnd();
        // Only an exact prefix matches, so "LanriDorly Vol. 3" and a bare "Vol. 3" yield 0.
        // NumberStyles.None rejects signs, separators and inner spaces; "Vol. -2" and "Vol. 1,000"
        // yield 0, and a number beyond int range fails the parse and also yields 0.
        return (prefix.Equals("LanriDor", StringComparison.OrdinalIgnoreCase) ||
                prefix.Equals("RockHaven", StringComparison.OrdinalIgnoreCase)) &&
               int.TryParse(title[(volumeDesignator + "Vol.".Length)..].Trim(), NumberStyles.None,
                   CultureInfo.InvariantCulture, out var number)
            ? number
            : 0;
    }
}
