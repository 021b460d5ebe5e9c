using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Core;

namespace LanriDor;

/// <summary>Helpers for locating the JSON config files and building the Serilog pipeline.</summary>
public static class AppConfiguration
{
    /// <summary>Loads configuration from <c>appsettings.json</c>, the XDG config path, and
    /// environment variables. A missing user-settings file is skipped.</summary>
    public static IConfigurationRoot ReadConfiguration()
    {
        // Later sources override earlier ones key by key, so an environment variable beats the
        // user file, which beats the bundled file; reordering these calls changes which value
        // wins.
        return new ConfigurationBuilder()
            // Set base path to current directory to reliably find appsettings.json
            .SetBasePath(AppContext.BaseDirectory)
            // Load appsettings.json with lowest priority
            .AddJsonFile("appsettings.json", optional: false)
            // Load ~/.config/lanridor/settings.json | $XDG_CONFIG_HOME/lanridor/settings.json with second priority
            .AddJsonFile(UserSettingsPath(), optional: true, reloadOnChange: false)
            // Allow to override settings with environment variables.
            .AddEnvironmentVariables()
            .Build();
    }

    /// <summary>The XDG user-settings path: <c>$XDG_CONFIG_HOME/lanridor/settings.json</c>,
    /// falling back to <c>~/.config/lanridor/settings.json</c>.</summary>
    public static string UserSettingsPath()
    {
        var xdgConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // An empty XDG_CONFIG_HOME is treated like an unset one, so the path never ends up
        // relative to the working directory.
        if (string.IsNullOrEmpty(xdgConfigHome))
        {
            xdgConfigHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        }
        // Computed on every call, so a change to XDG_CONFIG_HOME after startup alters the result
        // of later calls.
        return Path.Combine(xdgConfigHome, "lanridor", "settings.json");
    }

    /// <summary>Builds the application logger from the configuration.</summary>
    public static Logger CreateLogger(IConfigurationRoot configuration)
    {
        // Sinks and minimum levels come only from configuration; if none are configured, the
        // logger writes nowhere.
        return new LoggerConfiguration()
            .ReadFrom.Configuration(configuration)
            .CreateLogger();
    }
}
