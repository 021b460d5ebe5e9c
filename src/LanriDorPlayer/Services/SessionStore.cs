using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog.Core;

namespace LanriDor.Player.Services;

/// <inheritdoc />
/// <remarks>
/// The file holds nothing but the token, so losing it means signing in again and
/// nothing else; what is here is kept no more tightly than that implies, which is
/// to say the user's own and nobody else's.
/// </remarks>
public class SessionStore : ISessionStore
{
    private Logger logger;
    private readonly string path;

    public SessionStore(Logger logger)
    {
        this.logger = logger;
        this.path = BuildPath();
    }

    private static string BuildPath()
    {
        string? configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // Same folder as PlayerStateStore, so both files sit under lanridor in the user's config
        // directory.
        if (string.IsNullOrEmpty(configHome))
        {
            configHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        }

        return Path.Combine(configHome, "lanridor", "session.json");
    }

    /// <inheritdoc />
    public string? Load()
    {
        try
        {
            if (File.Exists(path))
            {
                var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path));
                // A missing or empty token reads as no session, the same as no file.
                if (stored is not null && stored.Token is { Length: > 0 }) return stored.Token;
            }
        }
        catch (Exception e)
        {
            logger.Debug($"Unable to read {path}: {e.Message}");
        }
        return null;
    }

    /// <inheritdoc />
    public void Save(string token)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(new Stored { Token = token }));
            // Owner read and write only; the call is unsupported on Windows, hence the check.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception e)
        {
            logger.Debug($"Unable to save the session to {path}: {e.Message}");
        }
    }

    /// <inheritdoc />
    public void Clear()
    {
        try
        {
            // Deleting a file that is not there does not throw, so clearing twice is harmless.
            File.Delete(path);
        }
        catch (Exception e)
        {
            logger.Debug($"Unable to clear {path}: {e.Message}");
        }
    }

    private sealed class Stored
    {
        [JsonPropertyName("token")]
        public string Token { get; set; } = string.Empty;
    }
}
