using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using LanriDor.Contracts;
using Serilog;
using Serilog.Core;

namespace LanriDor.Player.Services;

/// <summary>The player's link to the API server.</summary>
///
/// <remarks>
/// One <see cref="HttpClient"/>, kept for the player's lifetime — it holds the
/// connection pool.
///
/// The token is the one issued by the API's sign-in flow; it is kept in the
/// session store so a later run can take it up again.
/// </remarks>
public class ApiClient : IApiClient, IDisposable
{
    private readonly HttpClient client;
    private readonly IArtworkCache artwork;
    private readonly Logger logger;
    private readonly ISessionStore sessions;
    private string? token;

    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive reads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(1);

    public ApiClient(Microsoft.Extensions.Configuration.IConfigurationRoot configuration,
                     ISessionStore sessions, Logger logger)
    {
        this.logger = logger;
        this.sessions = sessions;

        var server = configuration["PlayerSettings:ServerUrl"];
        if (string.IsNullOrWhiteSpace(server))
            throw new ApiException("No server address is set. Put one under PlayerSettings:ServerUrl in appsettings.json.");

        client = new HttpClient
        {
            BaseAddress = new Uri(server.TrimEnd('/') + "/"),
            Timeout = Timeout
        };
        artwork = new ArtworkCache(logger, client.BaseAddress.ToString());
    }

    /// <summary>The header for the queries that need it, or null before sign-in.</summary>
    public string? Authorization => token is null ? null : "Bearer " + token;

    public Uri StreamUri(int trackId) => new(client.BaseAddress!, $"api/tracks/{trackId}/stream");

    /// <summary>
    /// Takes up a stored session, checking it with the API before answering.
    /// </summary>
    ///
    /// <returns>
    /// True when the server still accepts the token. False when there is nothing
    /// to take up, or when the server no longer takes the session as signed in —
    /// the caller falls back to the emailed code.
    /// </returns>
    ///
    /// <remarks>
    /// A query that fails is thrown: sending the listener to be welcomed again
    /// would not help while the API is unreached.
    /// </remarks>
    public async Task<bool> RestoreAsync()
    {
        var stored = sessions.Load();
        if (string.IsNullOrEmpty(stored)) return false;

        // The token is set before the check so that GET api/session carries it.
        Hold(stored);
        try
        {
            var session = await GetAsync<SessionDto>("api/session");
            if (session.Authenticated)
            {
                logger.Information($"Took up the stored session at {client.BaseAddress} as {session.DisplayName}.");
                return true;
            }
        }
        catch (Exception exception)
        {
            logger.Debug("Unable to take up the stored session: " + Cause(exception));
            throw new ApiException($"{client.BaseAddress} could not be reached: {Cause(exception)}");
        }

        logger.Information("The stored session is no longer good; a new code is needed.");
        Forget();
        return false;
    }

    /// <summary>
    /// Asks the API to email a sign-in code.
    /// </summary>
    public async Task RequestCodeAsync(string destination, CancellationToken cancellation = default)
    {
        try
        {
            var answer = await client.PostAsJsonAsync("api/session/code", new RequestCodeDto(destination), Json, cancellation);
            answer.EnsureSuccessStatusCode();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw new ApiException($"{client.BaseAddress} could not be reached: {Cause(exception)}");
        }
    }

    /// <summary>
    /// Trades the emailed code for a session token, and keeps it for every query
    /// from here on. Returns false when the address and the code do not meet.
    /// </summary>
    public async Task<bool> SignInAsync(string destination, string code, CancellationToken cancellation = default)
    {
        HttpResponseMessage answer;
        try
        {
            answer = await client.PostAsJsonAsync("api/session/token", new CodeDto(destination, code), Json, cancellation);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw new ApiException($"{client.BaseAddress} could not be reached: {Cause(exception)}");
        }

        // The response is disposed on every path, including the false return.
        using (answer)
        {
            // Unauthorized means the address and code do not match. It is checked before
            // EnsureSuccessStatusCode so it returns false instead of throwing.
            if (answer.StatusCode == System.Net.HttpStatusCode.Unauthorized) return false;
            answer.EnsureSuccessStatusCode();
            var issued = await answer.Content.ReadFromJsonAsync<TokenDto>(Json, cancellation)
                         ?? throw new ApiException("The server answered the sign-in with nothing.");
            Hold(issued.Token);
            // The token is kept only after the server issued it, so a failed sign-in leaves the
            // stored session as it was.
            sessions.Save(issued.Token);
            logger.Information($"Signed in to {client.BaseAddress}; the token is good until {issued.Expires:u}.");
            return true;
        }
    }

    /// <summary>Forgets the token and the stored session.</summary>
    public void SignOut() => Forget();

    private void Hold(string issued)
    {
        token = issued;
        // Default headers go on every request from this client, including the artwork and
        // event-stream requests that bypass the private SendAsync.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    private void Forget()
    {
        token = null;
        client.DefaultRequestHeaders.Authorization = null;
        sessions.Clear();
    }

    // --- query shapes -----------------------------------------------------
    //
    // Paths are relative ("api/browse/artists") and resolve against the base
    // address above.

    public async Task<T> GetAsync<T>(string path, CancellationToken cancellation = default)
    {
        using var answer = await SendAsync(HttpMethod.Get, path, null, cancellation);
        return await ReadAsync<T>(answer, path);
    }

    /// <summary>
    /// GETs a path that may answer with nothing at all. A request that fails
    /// outright still throws.
    /// </summary>
    public async Task<T?> GetOrNothingAsync<T>(string path, CancellationToken cancellation = default) where T : class
    {
        using var answer = await SendAsync(HttpMethod.Get, path, null, cancellation);
        // 204 is checked before ReadAsync, which would otherwise try to parse an empty body as
        // JSON.
        if (answer.StatusCode == System.Net.HttpStatusCode.NoContent) return null;
        return await ReadAsync<T>(answer, path);
    }

    /// <summary>Drops stored copies of changed art; none given drops the lot.</summary>
    public void ForgetArtwork(params string[] paths)
    {
        // An empty array, including a call with no arguments, clears the whole cache.
        if (paths.Length == 0)
        {
            artwork.Clear();
            return;
        }
        foreach (var path in paths) artwork.Forget(path);
    }

    /// <summary>
    /// Raw bytes under a path — cover art, which is not a JSON shape —
    /// answered from the cache when the stored copy is still fresh or the
    /// server keeps it unchanged, and null when the server holds none.
    /// A failed request falls back to the stored copy, and other errors come
    /// back empty rather than thrown: a picture that does not load must not
    /// disturb the display.
    /// </summary>
    public async Task<byte[]?> GetBytesAsync(string path, CancellationToken cancellation = default)
    {
        var cached = artwork.Read(path);
        // A fresh entry answers without any request. A fresh negative entry answers null.
        if (cached is { Fresh: true })
            return cached.Missing ? null : cached.Bytes;

        HttpResponseMessage answer;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, path);
            var etag = cached?.ETag;
            if (etag is { Length: > 0 })
                request.Headers.TryAddWithoutValidation("If-None-Match", etag);
            answer = await client.SendAsync(request, cancellation);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.Debug("Unable to fetch " + path + ": " + Cause(exception));
            // On a failed request the stale copy is returned, or null when nothing is stored.
            return cached?.Bytes;
        }

        using (answer)
        {
            // A 304 is used only when a copy is held. Touch marks that copy current again. Without
            // a copy, a 304 is not a success status, so it is logged and null is returned.
            if (answer.StatusCode == System.Net.HttpStatusCode.NotModified && cached is not null)
            {
                artwork.Touch(path);
                return cached.Bytes;
            }
            if (answer.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // The miss is stored as a negative entry, with the server's max-age when one was
                // given.
                artwork.Write(path, null, null, answer.Headers.CacheControl?.MaxAge);
                return null;
            }
            if (!answer.IsSuccessStatusCode)
            {
                logger.Debug($"{path} answered {(int)answer.StatusCode}.");
                // Other failures return null and leave the cache untouched.
                return null;
            }
            var bytes = await answer.Content.ReadAsByteArrayAsync(cancellation);
            // EntityTagHeaderValue.ToString keeps the quotes and any W/ prefix, so the tag can be
            // sent back as-is in If-None-Match.
            artwork.Write(path, bytes, answer.Headers.ETag?.ToString(), answer.Headers.CacheControl?.MaxAge);
            return bytes;
        }
    }

    /// <summary>A query that takes a body and answers with JSON.</summary>
    public async Task<T> SendAsync<T>(HttpMethod method, string path, object? body,
                                      CancellationToken cancellation = default)
    {
        using var answer = await SendAsync(method, path, body, cancellation);
        return await ReadAsync<T>(answer, path);
    }

    /// <summary>A query that takes a body and answers with nothing.</summary>
    public async Task SendNoContentAsync(HttpMethod method, string path, object? body,
                                         CancellationToken cancellation = default)
    {
        using var answer = await SendAsync(method, path, body, cancellation);
        if (!answer.IsSuccessStatusCode)
            throw new ApiException(await ProblemAsync(answer, path));
    }

    /// <summary>
    /// Asks the server to stop the job it last started — POST api/jobs/cancel.
    /// The server's answer is not read.
    /// </summary>
    public async Task CancelJobAsync()
    {
        (await SendAsync(HttpMethod.Post, "api/jobs/cancel", null)).Dispose();
    }

    /// <summary>
    /// A query whose answer is a stream of events: each
    /// <c>progress</c> event goes to <paramref name="progress"/>, and the
    /// <c>result</c> event's payload is the answer. An <c>error</c> event
    /// throws the server's message.
    /// </summary>
    public async Task<TResult> StreamAsync<TProgress, TResult>(string path, IProgress<TProgress> progress,
                                                               CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path);
        // ResponseHeadersRead returns once the headers arrive, so events can be read as the server
        // sends them instead of after the whole body is buffered.
        using var answer = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        if (!answer.IsSuccessStatusCode)
            throw new ApiException(await ProblemAsync(answer, path));

        using var body = await answer.Content.ReadAsStreamAsync(cancellation);
        using var lines = new StreamReader(body);
        // The event type carries over to every data line until the next "event: " line. Data lines
        // before any event line match no case and are skipped.
        string? type = null;
        for (string? line; (line = await lines.ReadLineAsync(cancellation)) is not null;)
        {
            if (line.StartsWith("event: ", StringComparison.Ordinal))
            {
                type = line["event: ".Length..];
                continue;
            }
            if (!line.StartsWith("data: ", StringComparison.Ordinal)) continue;
            var data = line["data: ".Length..];
            switch (type)
            {
                // A payload that deserializes to null matches no case, so the loop reads on. This
                // holds for a null result as well.
                case "progress" when JsonSerializer.Deserialize<TProgress>(data, Json) is { } notice:
                    progress.Report(notice);
                    break;
                case "result" when JsonSerializer.Deserialize<TResult>(data, Json) is { } outcome:
                    return outcome;
                case "error":
                    var problem = JsonSerializer.Deserialize<ProblemDto>(data, Json);
                    throw new ApiException(problem?.Message ?? "The job failed.");
            }
        }
        // The stream ended with neither a result nor an error.
        throw new ApiException("The server stopped reporting before the job finished.");
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body,
                                                      CancellationToken cancellation = default)
    {
        using var request = new HttpRequestMessage(method, path);
        // With no body, no Content is set, so GETs carry none.
        if (body is not null)
            request.Content = JsonContent.Create(body, options: Json);
        try
        {
            // The response belongs to the caller, who must dispose it. The request is disposed
            // once the send returns.
            return await client.SendAsync(request, cancellation);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw new ApiException($"{path} could not be reached: {Cause(exception)}");
        }
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage answer, string path)
    {
        using (answer)
        {
            if (!answer.IsSuccessStatusCode)
                throw new ApiException(await ProblemAsync(answer, path));

            return await answer.Content.ReadFromJsonAsync<T>(Json)
                   ?? throw new ApiException($"{path} answered with nothing.");
        }
    }

    private static async Task<string> ProblemAsync(HttpResponseMessage answer, string path)
    {
        // The server's own words when it gave them — RFC 9457 Problem Details.
        try
        {
            var problem = await answer.Content.ReadFromJsonAsync<ProblemDto>(Json);
            // Detail is preferred over Message when the server gives both.
            if (!string.IsNullOrEmpty(problem?.Detail)) return problem.Detail!;
            if (!string.IsNullOrEmpty(problem?.Message)) return problem.Message!;
        }
        catch (Exception)
        {
            // Not JSON; fall through to the status line.
        }
        return answer.StatusCode == System.Net.HttpStatusCode.Unauthorized
            ? "The server no longer accepts this session — restart the player."
            : $"{path} answered {(int)answer.StatusCode} {answer.ReasonPhrase}.";
    }

    private static string Cause(Exception exception)
    {
        // This takes the innermost message, such as the socket error under an
        // HttpRequestException, which is the part that names the cause.
        var leaf = exception;
        while (leaf.InnerException is not null) leaf = leaf.InnerException;
        return leaf.Message;
    }

    /// <summary>The slice of <c>ProblemDetails</c> the player reads.</summary>
    private sealed record ProblemDto(string? Detail, string? Message);

    public void Dispose()
    {
        client.Dispose();
        GC.SuppressFinalize(this);
    }
}
