using System;

namespace LanriDor.Player.Services;

/// <summary>
/// The artwork cache the rest of the player reads pictures through, keyed by the API path each picture answers,
/// keeping the entity tag the server put on those bytes.
/// </summary>
public interface IArtworkCache
{
    /// <summary>The cached bytes and validator for a path.</summary>
    CachedPicture Read(string path);

    /// <summary>Write a path's bytes, recording <paramref name="etag"/> as their validator.</summary>
    void Write(string path, byte[] bytes, string etag, TimeSpan? maxAge);

    /// <summary>Stamp "now" on a path's entry without changing what it holds.</summary>
    void Touch(string path);

    /// <summary>Remove a path's entry, both bytes and validator.</summary>
    void Forget(string path);

    /// <summary>
    /// Removes every path's entry, bytes and validator alike, so no later read is answered from
    /// what was cached before.
    /// </summary>
    void Clear();
}
