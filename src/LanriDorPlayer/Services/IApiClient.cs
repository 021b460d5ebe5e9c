using System.Net.Http;

namespace LanriDor.Player.Services;

/// <summary>The surface the rest of the player reaches the LanriDor API through.</summary>
public interface IApiClient
{
    Uri StreamUri(int trackId);
    /// <summary>
    /// The header value for requests made outside this client, such as playback of the stream URI.
    /// </summary>
    string Authorization { get; }

    Task<bool> RestoreAsync();
    Task RequestCodeAsync(string destination, CancellationToken cancellation = default);
    Task<bool> SignInAsync(string destination, string code, CancellationToken cancellation = default);
    void SignOut();

    Task<T> GetAsync<T>(string path, CancellationToken cancellation = default);
    /// <summary>
    /// Returns null instead of throwing, so callers must handle having no value.
    /// </summary>
    Task<T?> GetOrNothingAsync<T>(string path, CancellationToken cancellation = default) where T : class;
    Task<byte[]> GetBytesAsync(string path, CancellationToken cancellation = default);
    /// <summary>
    /// Drops the cache entry for each given path (as returned by <see cref="GetBytesAsync"/>),
    /// so a later request goes to the network rather than being answered from memory.
    /// </summary>
    void ForgetArtwork(params string[] paths);
    Task<T> SendAsync<T>(HttpMethod method, string path, object? body,
        CancellationToken cancellation = default);
    Task SendNoContentAsync(HttpMethod method, string path, object? body,
        CancellationToken cancellation = default);
    /// <summary>
    /// Progress reports arrive while the returned task is pending; cancelling stops the wait for
    /// the result.
    /// </summary>
    Task<TResult> StreamAsync<TProgress, TResult>(string path, IProgress<TProgress> progress,
        CancellationToken cancellation);
    /// <summary>
    /// Takes no job id, so it acts on whichever job the server is running now.
    /// </summary>
    Task CancelJobAsync();
}
