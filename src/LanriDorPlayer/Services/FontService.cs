using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Styling;
using Microsoft.Extensions.Configuration;
using Serilog.Core;

namespace LanriDor.Player.Services;

/// <inheritdoc />
/// <remarks>
/// The font is the user's setting <c>PlayerSettings:FontFamily</c>, read from the configuration
/// (appsettings.json, the user's settings.json, the environment). Unset leaves the theme's font.
/// </remarks>
public class FontService(IConfigurationRoot configuration, Logger logger) : IFontService
{
    /// <inheritdoc />
    public void Initialize()
    {
        var name = configuration["PlayerSettings:FontFamily"];
        if (string.IsNullOrWhiteSpace(name) || Application.Current is not { } app) return;
        try
        {
            // A style on every window: the font is inherited by everything inside, dialogs included.
            app.Styles.Add(new Style(selector => selector.Is<Window>())
            {
                Setters = { new Setter(TemplatedControl.FontFamilyProperty, new FontFamily(name)) }
            });
            logger.Information($"Using the font {name}.");
        }
        catch (Exception exception)
        {
            logger.Warning($"Unable to use the font {name}: {exception.Message}");
        }
    }
}
