/*
 * Builds the player's dependency-injection container from the read configuration, registering the
 * logger, the services and the main window view model as singletons. It holds the container in a
 * static field that GetService resolves from. Create must run before any GetService call. Shutdown
 * empties the field and disposes the container, so nothing can be resolved afterwards.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using LanriDor.Player.Services;
using LanriDor.Player.ViewModels;
using System.Threading;

namespace LanriDor.Player;

public static class PlayerBootstrapper
{
    private static ServiceProvider? serviceProvider;

    /// <summary>
    /// Throws when T has no registration, instead of returning null.
    /// </summary>
    public static T GetService<T>() where T : notnull
        => serviceProvider!.GetRequiredService<T>();

    public static void Create()
    {
        var configuration = AppConfiguration.ReadConfiguration();
        var services = new ServiceCollection();
        services.AddSingleton<IConfigurationRoot>(configuration);
        services.AddSingleton(AppConfiguration.CreateLogger(configuration));
        services.AddSingleton<ISessionStore, SessionStore>();
        services.AddSingleton<IApiClient, ApiClient>();
        services.AddSingleton<ILibraryService, LibraryService>();
        services.AddSingleton<IPlaybackService, GstPlaybackService>();
        services.AddSingleton<IPlayerStateStore, PlayerStateStore>();
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton<IPlaybackStateService, PlaybackStateService>();
        services.AddSingleton<IMprisService, MprisService>();
        services.AddSingleton<IFontService, FontService>();
        services.AddSingleton<MainWindowViewModel>();
        serviceProvider = services.BuildServiceProvider();
        // The client is made now, so a missing server address stops the start here, where Main
        // reports it, rather than inside the window's start-up.
        serviceProvider.GetRequiredService<IApiClient>();
    }

    public static void Shutdown()
    {
        // The exchange lets the signal handlers and Main's finally all call this, possibly at
        // once, while only the first call gets the provider and disposes it. Later calls get null
        // and do nothing.
        var previous = Interlocked.Exchange(ref serviceProvider, null);

        previous?.Dispose();
    }
}
