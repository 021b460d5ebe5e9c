// Stand-in for the LanriDor API server: sign-in by a code, printed to the console instead of sent.
using System.Security.Cryptography;
using LanriDor.Contracts;

namespace LanriDor.ApiStandIn;

/// <summary>
/// Six-digit codes for the listeners in the settings, and the bearer tokens they are traded for.
/// Everything is kept in memory, so a restart signs everyone out.
/// </summary>
public sealed class SignIn(StandInSettings settings, ILogger<SignIn> logger)
{
    private readonly object gate = new();
    private readonly Dictionary<string, (string Code, ListenerSettings Listener, DateTimeOffset Expires)> codes = [];
    private readonly Dictionary<string, (ListenerSettings Listener, DateTimeOffset Expires)> tokens = new(StringComparer.Ordinal);

    /// <summary>The last code this stand-in made, for a test to sign in with.</summary>
    public string? LastCode { get; private set; }

    /// <summary>
    /// Makes a code for the listener the address belongs to and prints it. An address nobody has
    /// gets no code, and the caller is told nothing different.
    /// </summary>
    public void RequestCode(string destination)
    {
        var key = Key(destination);
        var listener = settings.Listeners.FirstOrDefault(one => key.Length > 0 && (Key(one.Email) == key || Key(one.Phone) == key));
        if (listener is null)
        {
            logger.LogInformation("A code was asked for {Destination}, which belongs to no listener; none was made.", destination);
            return;
        }

        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        lock (gate)
            codes[key] = (code, listener, DateTimeOffset.UtcNow.AddMinutes(settings.CodeMinutes));
        LastCode = code;
        Console.WriteLine($"Sign-in code for {listener.DisplayName} <{destination.Trim()}>: {code}");
    }

    /// <summary>A token for a code that matches its address and has not expired; null otherwise.</summary>
    public TokenDto? Trade(string destination, string code)
    {
        var key = Key(destination);
        lock (gate)
        {
            if (!codes.TryGetValue(key, out var issued) || issued.Code != code?.Trim() || issued.Expires < DateTimeOffset.UtcNow)
                return null;
            codes.Remove(key);
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            var expires = DateTimeOffset.UtcNow.AddDays(settings.TokenDays);
            tokens[token] = (issued.Listener, expires);
            logger.LogInformation("{Listener} signed in.", issued.Listener.DisplayName);
            return new TokenDto(token, expires);
        }
    }

    /// <summary>Whose good token an <c>Authorization: Bearer …</c> header carries; null for none.</summary>
    public ListenerSettings? Listener(string? authorization)
    {
        const string scheme = "Bearer ";
        if (authorization is null || !authorization.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            return null;
        lock (gate)
            return tokens.TryGetValue(authorization[scheme.Length..].Trim(), out var held) && held.Expires > DateTimeOffset.UtcNow
                ? held.Listener
                : null;
    }

    /// <summary>
    /// An e-mail address compares without case; a phone number by its digits and a leading plus,
    /// so "+1 555 0100" and "+15550100" are the same.
    /// </summary>
    private static string Key(string? destination)
    {
        var trimmed = destination?.Trim() ?? string.Empty;
        return trimmed.Contains('@')
            ? trimmed.ToLowerInvariant()
            : string.Concat(trimmed.Where((c, i) => char.IsAsciiDigit(c) || (c == '+' && i == 0)));
    }
}
