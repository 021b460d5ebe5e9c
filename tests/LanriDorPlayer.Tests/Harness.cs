using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using LanriDor.ApiStandIn;
using LanriDor.Player;
using LanriDor.Player.Services;
using LanriDor.Player.ViewModels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Tmds.DBus.Protocol;

[assembly: AvaloniaTestApplication(typeof(LanriDor.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanriDor.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The stand-in on a free loopback port, serving a library made in a temp folder.</summary>
public sealed class Server : IAsyncDisposable
{
    public const string Admin = "admin@example.org";
    public string Root { get; } = Directory.CreateTempSubdirectory("lanridor-lib-").FullName;
    /// <summary>Every request that passed the gate, with its status.</summary>
    public ConcurrentQueue<(string Path, int Status)> Log { get; } = new();
    public WebApplication App { get; private set; } = null!;
    public string Url => App.Urls.First();
    public StandInSettings Settings => App.Services.GetRequiredService<StandInSettings>();
    public string Code => App.Services.GetRequiredService<SignIn>().LastCode!;

    /// <summary>Starts on the library below, with what <paramref name="library"/> adds to it.</summary>
    public static async Task<Server> StartAsync(int jobDelayMs = 0, Action<WebApplication>? extra = null, Action<Server>? library = null)
    {
        var server = new Server();
        server.MakeLibrary();
        library?.Invoke(server);
        var settings = Path.Combine(server.Root, "standin.json");
        File.WriteAllText(settings, $$"""
            { "CacheSeconds": 60, "JobDelayMs": {{jobDelayMs}}, "CodeMinutes": 10, "TokenDays": 30,
              "Listeners": [ { "DisplayName": "Admin", "Email": "{{Admin}}", "IsAdmin": true } ],
              "Collections": [ { "Id": 1, "Name": "LanriDor", "Folder": "volumes", "Shape": "volumes" },
                               { "Id": 2, "Name": "Albums", "Folder": "albums", "Shape": "albums" } ] }
            """);
        server.App = StandIn.Create(["--settings", settings, "--urls", "http://127.0.0.1:0",
            "--Logging:LogLevel:Default", "Warning"]);
        server.App.Use(async (context, next) =>
        {
            await next(context);
            server.Log.Enqueue((context.Request.Path.Value!, context.Response.StatusCode));
        });
        extra?.Invoke(server.App);
        await server.App.StartAsync();
        return server;
    }

    /// <summary>
    /// volumes: 1 Morning (Aurora Lane, cover), 2 Noon (Bram Oak), 3 Evening (Cleo Dune) on
    /// LanriDor Vol. 001, 101 Night (Cleo Dune) on Vol. 002; albums: Blue (cover) and Grey on Blue
    /// Skies by Dana Reef, Hit (cover) on Greatest Hits by Eli Moss. Ids 1–7 in that order.
    /// </summary>
    private void MakeLibrary()
    {
        Mp3("volumes/001.mp3", 1, "Morning", "Aurora Lane", "LanriDor Vol. 001", 1999, true, "first light");
        Mp3("volumes/002.mp3", 2, "Noon", "Bram Oak", "LanriDor Vol. 001", 2001);
        Mp3("volumes/003.mp3", 3, "Evening", "Cleo Dune", "LanriDor Vol. 001");
        Mp3("volumes/101.mp3", 101, "Night", "Cleo Dune", "LanriDor Vol. 002");
        Mp3("albums/a1.mp3", 1, "Blue", "Dana Reef", "Blue Skies", 2010, true);
        Mp3("albums/a2.mp3", 2, "Grey", "Dana Reef", "Blue Skies", 2010);
        Mp3("albums/a3.mp3", 1, "Hit", "Eli Moss", "Greatest Hits", 2005, true);
        Directory.CreateDirectory(Lib("volumes/artists/Aurora Lane"));
        foreach (var picture in new[] { "volumes/collection.jpg", "volumes/artists/Aurora Lane/portrait.jpg", "volumes/artists/Aurora Lane/backdrop.jpg" })
            File.Copy(Data("cover.jpg"), Lib(picture));
    }

    public string Lib(string relative) => Path.Combine(Root, relative);

    public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    public void Mp3(string relative, uint number, string title, string artist, string album,
        uint year = 0, bool picture = false, string? comment = null)
    {
        var path = Lib(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Copy(Data("tone.mp3"), path, true);
        using var file = TagLib.File.Create(path);
        file.Tag.Track = number;
        file.Tag.Title = title;
        file.Tag.Performers = [artist];
        file.Tag.Album = album;
        file.Tag.Year = year;
        file.Tag.Comment = comment;
        if (picture)
            file.Tag.Pictures = [new TagLib.Picture(new TagLib.ByteVector(File.ReadAllBytes(Data("cover.jpg"))))
                { Type = TagLib.PictureType.FrontCover, MimeType = "image/jpeg" }];
        file.Save();
    }

    /// <summary>Holds back each request whose path <paramref name="held"/> picks, for the time given.</summary>
    public static Action<WebApplication> Holding(Func<string, bool> held, int milliseconds) =>
        app => app.Use(async (context, next) =>
        {
            if (held(context.Request.Path.Value!)) await Task.Delay(milliseconds);
            await next(context);
        });

    /// <summary>How many requests for the path reached the stand-in.</summary>
    public int Requests(string path) => Log.Count(entry => entry.Path == "/" + path);

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
        Directory.Delete(Root, true);
    }
}

/// <summary>The player as PlayerBootstrapper joins it, with its own XDG_CONFIG_HOME, aimed at the stand-in.</summary>
public sealed class Player : IDisposable
{
    public string ConfigHome { get; }
    private readonly Server? server;

    public Player(Server? server, string? settingsJson = null, string? configHome = null)
    {
        this.server = server;
        ConfigHome = configHome ?? Home(settingsJson);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        // With no stand-in, an address where nothing listens.
        Environment.SetEnvironmentVariable("PlayerSettings__ServerUrl", server?.Url ?? "http://127.0.0.1:1");
        PlayerBootstrapper.Create();
    }

    /// <summary>The run's config folders, removed when it ends.</summary>
    private static readonly Lazy<string> Homes = new(() =>
    {
        var homes = Directory.CreateTempSubdirectory("lanridor-homes-").FullName;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(homes, true);
        return homes;
    });

    /// <summary>A fresh config folder, set as XDG_CONFIG_HOME, with the user's settings.json when given.</summary>
    public static string Home(string? settingsJson = null)
    {
        var home = Directory.CreateDirectory(Path.Combine(Homes.Value, Guid.NewGuid().ToString("N"))).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        if (settingsJson is not null)
        {
            Directory.CreateDirectory(Path.Combine(home, "lanridor"));
            File.WriteAllText(Path.Combine(home, "lanridor", "settings.json"), settingsJson);
        }
        return home;
    }

    public static T Get<T>() where T : notnull => PlayerBootstrapper.GetService<T>();

    public MainWindowViewModel Vm => Get<MainWindowViewModel>();

    /// <summary>Signs in through the player's own services: a code asked for, then traded.</summary>
    public async Task SignInAsync()
    {
        var library = Get<ILibraryService>();
        await library.RequestCodeAsync(Server.Admin);
        Assert.True(await library.SignInAsync(Server.Admin, server!.Code));
    }

    /// <summary>Signs in, then connects and loads the library as the window's start does.</summary>
    public async Task<MainWindowViewModel> SignedInAsync()
    {
        await SignInAsync();
        Assert.True(await Vm.ConnectAsync());
        await Vm.LoadAsync();
        await Wait.Until(() => Vm.Tracks.Count > 0);
        return Vm;
    }

    public void Dispose() => PlayerBootstrapper.Shutdown();
}

/// <summary>Progress reports, kept in order on the thread that reports them.</summary>
public sealed class Reports<T> : List<T>, IProgress<T>
{
    public void Report(T value) => Add(value);
}

public static class Wait
{
    /// <summary>
    /// Awaits (letting the dispatcher run) until the condition holds, and has held for
    /// <paramref name="hold"/> seconds: the view model reloads in steps that are not awaited.
    /// </summary>
    public static async Task Until(Func<bool> condition, double seconds = 10, double hold = 0,
        [CallerArgumentExpression(nameof(condition))] string what = "")
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        DateTime? since = null;
        while (!(condition() && DateTime.UtcNow - (since ??= DateTime.UtcNow) >= TimeSpan.FromSeconds(hold)))
        {
            if (!condition()) since = null;
            if (DateTime.UtcNow > end) Assert.Fail("Timed out waiting for " + what);
            await Task.Delay(20);
        }
    }
}

/// <summary>A plain D-Bus client on the session bus, for what MPRIS says and answers.</summary>
public sealed class Bus : IDisposable
{
    public const string Name = "org.mpris.MediaPlayer2.lanridor-player", ObjectPath = "/org/mpris/MediaPlayer2",
        Player = "org.mpris.MediaPlayer2.Player", Props = "org.freedesktop.DBus.Properties";
    private readonly Connection connection = new(Address.Session!);
    public ConcurrentQueue<(string Member, VariantValue Body)> Signals { get; } = new();

    public static async Task<Bus> ConnectAsync()
    {
        var bus = new Bus();
        await bus.connection.ConnectAsync();
        foreach (var (iface, member) in new[] { (Props, "PropertiesChanged"), (Player, "Seeked") })
            await bus.connection.AddMatchAsync(
                new MatchRule { Type = MessageType.Signal, Interface = iface, Member = member, Path = ObjectPath },
                (message, _) => member == "Seeked"
                    ? VariantValue.Int64(message.GetBodyReader().ReadInt64())
                    : ReadChanged(message),
                (error, value, _, _) => { if (error is null) bus.Signals.Enqueue((member, value)); },
                ObserverFlags.None, null, null, false);
        return bus;
    }

    private static VariantValue ReadChanged(Message message)
    {
        var reader = message.GetBodyReader();
        reader.ReadString();
        var changed = reader.ReadDictionaryOfStringToVariantValue();
        return VariantValue.Array(changed.Keys.Order().ToArray());
    }

    /// <summary>Calls a method with the arguments (string, long, ObjectPath, VariantValue); read turns the reply into a value.</summary>
    public Task<T> CallAsync<T>(string destination, string iface, string member, Func<Message, T> read, string signature,
        params object[] arguments)
    {
        MessageBuffer call;
        using (var writer = connection.GetMessageWriter())
        {
            writer.WriteMethodCallHeader(destination, destination == Name ? ObjectPath : "/org/freedesktop/DBus",
                iface, member, signature, MessageFlags.None);
            foreach (var argument in arguments)
            {
                if (argument is string text) writer.WriteString(text);
                else if (argument is long number) writer.WriteInt64(number);
                else if (argument is uint flags) writer.WriteUInt32(flags);
                else if (argument is ObjectPath path) writer.WriteObjectPath(path);
                else writer.WriteVariant((VariantValue)argument);
            }
            call = writer.CreateMessage();
        }
        return connection.CallMethodAsync(call, (message, _) => read(message), null);
    }

    public Task<bool> CallAsync(string member, string signature = "", params object[] arguments) =>
        CallAsync(Name, Player, member, _ => true, signature, arguments);

    public Task<VariantValue> GetAsync(string name, string iface = Player) =>
        CallAsync(Name, Props, "Get", m => m.GetBodyReader().ReadVariantValue(), "ss", iface, name);

    /// <summary>Answers as the desktop portal whose colour-scheme is 2, light.</summary>
    public async Task ServePortalAsync()
    {
        connection.AddMethodHandler(new LightPortal());
        await CallAsync("org.freedesktop.DBus", "org.freedesktop.DBus", "RequestName", _ => true, "su",
            "org.freedesktop.portal.Desktop", 0u);
    }

    private sealed class LightPortal : IMethodHandler
    {
        public string Path => "/org/freedesktop/portal/desktop";

        public bool RunMethodHandlerSynchronously(Message message) => true;

        public ValueTask HandleMethodAsync(MethodContext context)
        {
            using var writer = context.CreateReplyWriter("v");
            writer.WriteVariant(VariantValue.UInt32(2));
            context.Reply(writer.CreateMessage());
            return default;
        }
    }

    public Task<bool> OwnedAsync() => CallAsync("org.freedesktop.DBus", "org.freedesktop.DBus", "NameHasOwner",
        m => m.GetBodyReader().ReadBool(), "s", Name);

    public void Dispose() => connection.Dispose();
}
