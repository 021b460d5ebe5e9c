using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using LanriDor.Player.Services;
using LanriDor.Player.ViewModels;
using LanriDor.Player.Views;
using Serilog.Core;
using System;
using System.Threading.Tasks;

namespace LanriDor.Player;

/// <summary>
/// The application. Builds the main window, starts the media-control host
/// and, when the desktop asks to shut down, closes everything in order
/// (<see cref="PlayerBootstrapper.Shutdown"/>) before exiting.
/// </summary>
public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Apply the saved theme before the window draws, so the first paint
            // is already the right palette.
            PlayerBootstrapper.GetService<IThemeService>().Initialize();

            // Apply the saved font after the theme and before the window.
            PlayerBootstrapper.GetService<IFontService>().Initialize();

            var viewModel = PlayerBootstrapper.GetService<MainWindowViewModel>();
            var window = new MainWindow { DataContext = viewModel };
            desktop.MainWindow = window;

            viewModel.RaiseRequested += (_, _) =>
            {
                window.Show();
                // A minimized or maximized window goes back to normal before being brought
                // forward.
                window.WindowState = Avalonia.Controls.WindowState.Normal;
                window.Activate();
            };
            viewModel.QuitRequested += (_, _) => window.Close();

            PlayerBootstrapper.GetService<IMprisService>().StartAsync();

            desktop.ShutdownRequested += (_, _) =>
            {
                // Shutdown has to run first because Environment.Exit ends the process without
                // returning.
                PlayerBootstrapper.Shutdown();
                Environment.Exit(0);
            };

            var started = false;
            // Opened can fire again each time the window is shown after being hidden, as
            // RaiseRequested does; the flag keeps startup to the first time only.
            window.Opened += (_, _) =>
            {
                if (started)
                {
                    return;
                }
                started = true;
                // The task is not awaited; StartAsync catches its own exceptions and reports them
                // through Status.
                _ = StartAsync(viewModel);
            };
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The first time the window appears: connect, then fill in.</summary>
    private static async Task StartAsync(MainWindowViewModel viewModel)
    {
        try
        {
            // A failed connection ends startup here, so nothing is loaded or resumed.
            if (!await viewModel.ConnectAsync())
            {
                return;
            }
            await viewModel.LoadAsync();
            await viewModel.ResumeAsync();
            viewModel.AdoptJobAsync();
        }
        catch (Exception ex)
        {
            PlayerBootstrapper.GetService<Logger>().Error(ex, "Starting up failed.");
            viewModel.Status = "Starting up failed: " + ex.Message;
        }
    }
}
