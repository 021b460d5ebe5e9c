using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog.Core;

namespace LanriDor.Player.Services;

/// <summary>What the player remembers about itself on this desktop.</summary>
public sealed class PlayerState
{
    /// <summary>The handle of the theme in use.</summary>
    [JsonPropertyName("theme")]
    public string? Theme { get; set; }

    /// <summary>The fewest stars a track needs, when filtering by them.</summary>
    [JsonPropertyName("minimumStars")]
    public int? MinimumStars { get; set; }
}

/// <inheritdoc />
public class PlayerStateStore : IPlayerStateStore
{
    private readonly Logger logger;
    private readonly string statePath;

    public PlayerStateStore(Logger logger)
    {
        this.logger = logger;

        string? configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // An empty XDG_CONFIG_HOME counts as unset, falling back to ~/.config as the XDG base
        // directory rules ask.
        if (string.IsNullOrEmpty(configHome))
        {
            configHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        }

        statePath = Path.Combine(configHome, "lanridor", "player.json");
        // Read once here; changes made to the file while the player runs are overwritten by the
        // next Update.
        Current = Read();
    }

    /// <inheritdoc />
    public PlayerState Current { get; private set; }

    /// <inheritdoc />
    public void Update(Action<PlayerState> change)
    {
        ArgumentNullException.ThrowIfNull(change);

        // The change lands in memory first, so a failed write keeps it for this run and loses it
        // on the next.
        change(Current);
        Write();
    }

    /// <remarks>
    /// Whatever will not read back is the same as where the player has never been
    /// before; nothing about a broken settings file is worth shaping the player around.
    /// </remarks>
    private PlayerState Read()
    {
        try
        {
            if (File.Exists(statePath))
            {
                var state = JsonSerializer.Deserialize<PlayerState>(File.ReadAllText(statePath));
                // A file holding just null deserializes to null and falls through to the defaults.
                if (state is not null) return state;
            }
        }
        catch (Exception e)
        {
            logger.Debug($"Unable to read {statePath}: {e.Message}");
        }
        return new PlayerState();
    }

    /// <remarks>
    /// Unlike the session, which is equally small and equally only a nicety to keep,
    /// this one says where it could not write, because a theme chosen every morning
    /// is not something the player can quietly forget.
    /// </remarks>
    private void Write()
    {
        try
        {
            // Created on every write, since the first save may find no directory yet.
            Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
            File.WriteAllText(statePath, JsonSerializer.Serialize(Current));
        }
        catch (Exception e)
        {
            logger.Error($"Unable to save the player's settings to {statePath}: {e.Message}");
        }
    }
}
