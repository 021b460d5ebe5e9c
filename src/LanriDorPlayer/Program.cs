/*
 * Builds the services, and if that throws, prints the message to standard error and exits with
 * code 1. Otherwise it runs the Avalonia desktop app and disposes the services on exit.
 */
using Avalonia;
using System.Runtime.InteropServices;

namespace LanriDor.Player;

internal class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            PlayerBootstrapper.Create();
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("LanriDor Player could not start: " + exception.Message);
            return 1;
        }

        // The handlers only dispose the services and do not cancel the signal, so default
        // termination still follows. Both registrations stay active until Main returns.
        using var terminationRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => PlayerBootstrapper.Shutdown());

        using var interruptRegistration = PosixSignalRegistration.Create(PosixSignal.SIGINT, _ => PlayerBootstrapper.Shutdown());

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // This runs whether the app closes normally or throws, and repeating Shutdown after a
            // signal does nothing.
            PlayerBootstrapper.Shutdown();
        }

        return 0;
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
