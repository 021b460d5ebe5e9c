using System;
using System.Collections.Concurrent;
using Serilog.Core;

namespace LanriDor.Player.Services;

/// <inheritdoc />
/// <remarks>
/// Held in memory for the player's run, keyed by the API path. Covers load in parallel, so the
/// entries sit in a concurrent map and each entry is replaced whole, never changed in place.
/// </remarks>
public class ArtworkCache(Logger logger, string baseAddress) : IArtworkCache
{
    private readonly ConcurrentDictionary<string, Entry> entries = new(StringComparer.Ordinal);

    /// <summary>Bytes (null for a picture the server does not hold), their tag, and until when they count as current.</summary>
    private sealed record Entry(byte[]? Bytes, string? ETag, DateTime FreshUntil, TimeSpan MaxAge);

    /// <inheritdoc />
    public CachedPicture Read(string path) =>
        entries.TryGetValue(path, out var entry)
            ? new CachedPicture(entry.Bytes, entry.ETag, DateTime.UtcNow < entry.FreshUntil, entry.Bytes is null)
            : null!;

    /// <inheritdoc />
    public void Write(string path, byte[] bytes, string etag, TimeSpan? maxAge)
    {
        // Without a max-age the copy is stale at once, so the next read asks the server again.
        var age = maxAge ?? TimeSpan.Zero;
        entries[path] = new Entry(bytes, etag, DateTime.UtcNow + age, age);
    }

    /// <inheritdoc />
    public void Touch(string path)
    {
        if (entries.TryGetValue(path, out var entry))
            entries[path] = entry with { FreshUntil = DateTime.UtcNow + entry.MaxAge };
    }

    /// <inheritdoc />
    public void Forget(string path) => entries.TryRemove(path, out _);

    /// <inheritdoc />
    public void Clear()
    {
        logger.Debug($"Forgetting the {entries.Count} pictures held from {baseAddress}.");
        entries.Clear();
    }
}
