/*
 * Chooses between a light and a dark theme variant and applies it to the running Avalonia
 * application. The constructor takes Current from the stored player state. If no theme is stored
 * there, it asks the Linux desktop portal through gdbus instead. Initialize then shows that
 * choice, and Apply switches the theme and saves the choice's name for the next start.
 */
using System;
using Avalonia;
using System.Text.RegularExpressions;
using Avalonia.Styling;

namespace LanriDor.Player.Services;

public class ThemeService : IThemeService
{
    private readonly Serilog.Core.Logger logger;
    private readonly IPlayerStateStore state;

    public ThemeService(Serilog.Core.Logger logger, IPlayerStateStore state)
    {
        this.logger = logger;
        this.state = state;
        // Nothing is shown until Initialize or Apply calls Set, so Initialize must run once the
        // Avalonia application exists.
        Current = Read();
    }

    public ThemeChoice Current { get; private set; }

    public void Initialize() => Set(Current);

    public void Apply(ThemeChoice choice)
    {
        Current = choice;
        Set(choice);
        Write(choice);
    }

    private static void Set(ThemeChoice choice)
    {
        // With no application yet the request is dropped; any choice other than Light maps to
        // Dark.
        if (Application.Current is { } app)
            app.RequestedThemeVariant = choice == ThemeChoice.Light ? ThemeVariant.Light : ThemeVariant.Dark;
    }

    /// <summary>The player's own choice if it made one; otherwise whatever the desktop prefers, falling back to the default theme.</summary>
    private ThemeChoice Read()
    {
        if (Enum.TryParse(state.Current.Theme, true, out ThemeChoice chosen)) return chosen;
        return ReadDesktop() ?? default;
    }

    /// <summary>Asks the desktop portal for the colour scheme the user has already chosen.</summary>
    private ThemeChoice? ReadDesktop()
    {
        // Only Linux desktops are asked.
        if (!OperatingSystem.IsLinux()) return null;
        // Read is tried only when ReadOne gives no output. The first number after "uint32" in the
        // reply is taken, so a reply containing "uint32 2" gives Light.
        string scheme = AskPortal("ReadOne") ?? AskPortal("Read");
        var match = scheme == null ? null : Regex.Match(scheme, @"uint32 (\d+)");
        return match == null || !match.Success ? null : match.Groups[1].Value switch
        {
            "1" => ThemeChoice.Dark,
            "2" => ThemeChoice.Light,
            _ => null, // 0, or a desktop that says there is no preference: the app keeps its own.
        };
    }

    private string AskPortal(string method)
    {
        try
        {
            var information = new System.Diagnostics.ProcessStartInfo("gdbus")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (string part in new[]
            {
                "call", "--session", "--timeout", "2", "--dest", "org.freedesktop.portal.Desktop",
                "--object-path", "/org/freedesktop/portal/desktop",
                "--method", "org.freedesktop.portal.Settings." + method,
                "org.freedesktop.appearance", "color-scheme",
            })
                information.ArgumentList.Add(part);

            using var asking = System.Diagnostics.Process.Start(information);
            if (asking == null) return null;
            string said = asking.StandardOutput.ReadToEnd();
            // gdbus gives up after two seconds itself; after three the process tree is killed and
            // no answer is used.
            if (!asking.WaitForExit(3000))
            {
                asking.Kill(entireProcessTree: true);
                return null;
            }
            return asking.ExitCode == 0 ? said : null;
        }
        catch (Exception exception)
        {
            // Any failure, such as gdbus being absent, only logs and counts as no answer.
            logger.Debug($"Unable to ask the desktop for its colour scheme: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Stores the enum name, which Read's case-insensitive TryParse turns back into the same
    /// choice.
    /// </summary>
    private void Write(ThemeChoice choice) => state.Update(stored => stored.Theme = choice.ToString());
}
