using LanriDor.Contracts;
using LanriDor.Models;
using LanriDor.Player.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Serilog;

namespace LanriDor.Tests;

/// <summary>The rules and error paths of the services and the contracts that the jobs rest on.</summary>
public class ServiceTests
{
    private const string Progress = "event: progress\ndata: {\"done\":1,\"total\":2,\"current\":\"a\"}\n\n";

    // A 204 reads as nothing; a failure gives the problem's detail, and a 401 without one says the
    // session is no longer accepted.
    [Fact]
    public async Task ApiClient_answers_204_as_null_and_failures_with_the_servers_words()
    {
        await using var server = await Server.StartAsync(extra: app => app.MapGet("bare401", () => Results.StatusCode(401)));
        using var player = new Player(server);
        var api = Player.Get<IApiClient>();
        var error = await Assert.ThrowsAsync<ApiException>(() => api.GetAsync<List<CollectionDto>>("api/collections"));
        Assert.Equal("Sign in first: this needs a good Authorization: Bearer token.", error.Message);
        error = await Assert.ThrowsAsync<ApiException>(() => api.GetAsync<TrackDto>("bare401"));
        Assert.Equal("The server no longer accepts this session — restart the player.", error.Message);

        await player.SignInAsync();
        Assert.Null(await api.GetOrNothingAsync<TrackDto>("api/tracks/99"));
        error = await Assert.ThrowsAsync<ApiException>(() =>
            api.SendNoContentAsync(HttpMethod.Put, "api/ratings/1", new RatingEditDto(9)));
        Assert.Equal("Stars run from 0 (none) to 5.", error.Message);
    }

    // An event stream reports its progress, then throws its error event's message; one that ends
    // with neither a result nor an error says so.
    [Fact]
    public async Task ApiClient_event_stream_throws_its_error_and_its_early_end()
    {
        await using var server = await Server.StartAsync(extra: app =>
        {
            app.MapPost("error", () => Results.Text(Progress + "event: error\ndata: {\"message\":\"disk full\"}\n\n", "text/event-stream"));
            app.MapPost("cut", () => Results.Text(Progress, "text/event-stream"));
        });
        using var player = new Player(server);
        var api = Player.Get<IApiClient>();
        var reports = new Reports<AttentionProgressDto>();
        var error = await Assert.ThrowsAsync<ApiException>(() =>
            api.StreamAsync<AttentionProgressDto, AttentionResultDto>("error", reports, default));
        Assert.Equal("disk full", error.Message);
        error = await Assert.ThrowsAsync<ApiException>(() =>
            api.StreamAsync<AttentionProgressDto, AttentionResultDto>("cut", reports, default));
        Assert.Equal("The server stopped reporting before the job finished.", error.Message);
        Assert.Equal([1, 1], reports.Select(report => report.Done));
    }

    // Pictures come from memory while fresh, a 404 is remembered, and a stale one is revalidated by
    // its ETag: a 304 keeps the copy, a changed picture comes anew.
    [Fact]
    public async Task ArtworkCache_keeps_fresh_pictures_remembers_a_miss_and_revalidates()
    {
        await using var server = await Server.StartAsync();
        using var player = new Player(server);
        await player.SignInAsync();
        var api = Player.Get<IApiClient>();
        const string image = "api/collections/1/image", missing = "api/collections/2/image",
            portrait = "api/artists/1/portrait";
        var first = await api.GetBytesAsync(image);
        File.Delete(server.Lib("volumes/collection.jpg"));
        Assert.Equal(first, await api.GetBytesAsync(image));
        Assert.Null(await api.GetBytesAsync(missing));
        Assert.Null(await api.GetBytesAsync(missing));
        Assert.Equal((1, 1), (server.Requests(image), server.Requests(missing)));

        server.Settings.CacheSeconds = 0;
        var kept = await api.GetBytesAsync(portrait);
        Assert.Equal(kept, await api.GetBytesAsync(portrait));
        File.Copy(Server.Data("cover.png"), server.Lib("volumes/artists/Aurora Lane/portrait.jpg"), true);
        Assert.Equal(File.ReadAllBytes(Server.Data("cover.png")), await api.GetBytesAsync(portrait));
        Assert.Equal([200, 304, 200], server.Log.Where(entry => entry.Path == "/" + portrait).Select(entry => entry.Status));
    }

    // Both files live under $XDG_CONFIG_HOME/lanridor (~/.config when it is empty), the session for
    // its owner alone; a file that will not read counts as nothing kept.
    [Fact]
    public void Stores_keep_their_files_in_the_XDG_config_folder_and_survive_a_bad_one()
    {
        var logger = new LoggerConfiguration().CreateLogger();
        var home = Player.Home();
        new SessionStore(logger).Save("token");
        new PlayerStateStore(logger).Update(state => state.Theme = "Light");
        Assert.Equal(("token", "Light"), (new SessionStore(logger).Load(), new PlayerStateStore(logger).Current.Theme));
        var session = Path.Combine(home, "lanridor", "session.json");
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(session));
        File.WriteAllText(session, "{ not json");
        File.WriteAllText(Path.Combine(home, "lanridor", "player.json"), "{ not json");
        Assert.Equal((null, null), (new SessionStore(logger).Load(), new PlayerStateStore(logger).Current.Theme));

        var profile = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", "");
        try
        {
            new SessionStore(logger).Save("again");
            new PlayerStateStore(logger).Update(state => state.MinimumStars = 2);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", profile);
        }
        Assert.True(File.Exists(Path.Combine(home, ".config", "lanridor", "session.json")));
        Assert.True(File.Exists(Path.Combine(home, ".config", "lanridor", "player.json")));
    }

    // appsettings.json, then the user's settings.json, then the environment: the later wins, key by key.
    [Fact]
    public void AppConfiguration_the_environment_beats_the_user_file_which_beats_appsettings()
    {
        Environment.SetEnvironmentVariable("PlayerSettings__ServerUrl", null);
        Player.Home();
        Assert.Equal("http://127.0.0.1:5087", AppConfiguration.ReadConfiguration()["PlayerSettings:ServerUrl"]);
        var home = Player.Home("""{ "PlayerSettings": { "ServerUrl": "http://127.0.0.1:2", "FontFamily": "Mono" } }""");
        Assert.Equal(Path.Combine(home, "lanridor", "settings.json"), AppConfiguration.UserSettingsPath());
        Assert.Equal("http://127.0.0.1:2", AppConfiguration.ReadConfiguration()["PlayerSettings:ServerUrl"]);
        Environment.SetEnvironmentVariable("PlayerSettings__ServerUrl", "http://127.0.0.1:3");
        var configuration = AppConfiguration.ReadConfiguration();
        Assert.Equal(("http://127.0.0.1:3", "Mono"),
            (configuration["PlayerSettings:ServerUrl"], configuration["PlayerSettings:FontFamily"]));
    }

    // A title names a volume only as LanriDor or RockHaven, "Vol.", and a plain number.
    [Theory]
    [InlineData("LanriDor Vol. 007", 7)]
    [InlineData("rockhaven vol. 12", 12)]
    [InlineData("LanriDorly Vol. 3", 0)]
    [InlineData("LanriDor Vol. -2", 0)]
    [InlineData("LanriDor 7", 0)]
    [InlineData(null, 0)]
    public void LanriDorVolume_reads_the_volume_a_title_names(string? title, int volume) =>
        Assert.Equal(volume, LanriDorVolume.Number(title));

    // Tracks 1–100 are volume 1, 101 starts volume 2, and a number below 1 is in none.
    [Fact]
    public void LanriDorVolume_puts_a_hundred_tracks_in_a_volume()
    {
        Assert.Equal([0, 1, 1, 2], new[] { 0, 1, 100, 101 }.Select(LanriDorVolume.Of));
        Assert.Equal("LanriDor Vol. 007", LanriDorVolume.Title(7));
        Assert.Equal((true, false), (LanriDorVolume.IsVolumeTitle("  RockHaven x"), LanriDorVolume.IsVolumeTitle("Blue Skies")));
    }
}
