// Stand-in for the LanriDor API server: covers and pictures, with the caching headers the player keeps them by.
using System.Security.Cryptography;
using Microsoft.Net.Http.Headers;

namespace LanriDor.ApiStandIn;

/// <summary>
/// Pictures that the real server fetches from an online art service are image files in the
/// library folder here (a .jpg, .jpeg or .png, the name's case ignored):
/// <list type="bullet">
/// <item><c>&lt;collection folder&gt;/collection.jpg</c> — the collection's image;</item>
/// <item><c>&lt;collection folder&gt;/artists/&lt;artist name&gt;/image.jpg</c>, <c>portrait.jpg</c>
/// and <c>backdrop.jpg</c> — an artist's, looked for in each collection's folder in turn. Characters a
/// file name cannot hold (<c>\ / : * ? " &lt; &gt; |</c>) are written <c>_</c> in the artist's folder name.</item>
/// </list>
/// </summary>
public static class Pictures
{
    private static readonly string[] Extensions = [".jpg", ".jpeg", ".png"];

    /// <summary>
    /// The picture with a quoted hash of its bytes as ETag and the settings' max-age; 304 when
    /// If-None-Match holds that ETag; 404 (with the max-age, so the miss is kept too) for none.
    /// </summary>
    public static IResult Answer(HttpContext context, byte[]? picture, StandInSettings settings)
    {
        context.Response.Headers.CacheControl = $"max-age={settings.CacheSeconds}";
        if (picture is not { Length: > 0 }) return Results.NotFound();
        var etag = new EntityTagHeaderValue($"\"{Convert.ToHexStringLower(SHA256.HashData(picture), 0, 16)}\"");
        // The file result answers a matching If-None-Match with 304 itself.
        return Results.Bytes(picture, MimeType(picture), entityTag: etag);
    }

    public static string MimeType(byte[] picture) =>
        picture is [0x89, 0x50, 0x4E, 0x47, ..] ? "image/png"
        : picture is [0xFF, 0xD8, ..] ? "image/jpeg"
        : "application/octet-stream";

    public static bool IsJpegOrPng(byte[] picture) => MimeType(picture) != "application/octet-stream";

    public static byte[]? Collection(CollectionSettings collection) => Read(collection.FullPath, "collection");

    /// <summary><paramref name="kind"/> is image, portrait or backdrop.</summary>
    public static byte[]? Artist(StandInSettings settings, string artist, string kind)
    {
        var folderName = string.Concat(artist.Select(c => "\\/:*?\"<>|".Contains(c) ? '_' : c));
        foreach (var collection in settings.Collections)
        {
            var artists = Path.Combine(collection.FullPath, "artists");
            if (!Directory.Exists(artists)) continue;
            var folder = Directory.EnumerateDirectories(artists)
                .FirstOrDefault(one => Path.GetFileName(one).Equals(folderName, StringComparison.OrdinalIgnoreCase));
            if (folder is not null && Read(folder, kind) is { } picture) return picture;
        }
        return null;
    }

    private static byte[]? Read(string folder, string name)
    {
        if (!Directory.Exists(folder)) return null;
        var file = Directory.EnumerateFiles(folder)
            .Where(path => Path.GetFileNameWithoutExtension(path).Equals(name, StringComparison.OrdinalIgnoreCase)
                           && Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            .Order(StringComparer.Ordinal)
            .FirstOrDefault();
        return file is null ? null : File.ReadAllBytes(file);
    }
}
