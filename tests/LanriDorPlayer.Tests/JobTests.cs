using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.VisualTree;
using LanriDor.Player;
using LanriDor.Player.Services;
using LanriDor.Player.ViewModels;
using LanriDor.Player.Views;
using Tmds.DBus.Protocol;

namespace LanriDor.Tests;

/// <summary>One test a job of JOBS.md, through the player's own classes against the stand-in.</summary>
public class JobTests
{
    // Job 1: configured from the environment, the window shows, MPRIS takes its name; Shutdown
    // releases it, and a missing server address stops the start with the reason.
    [AvaloniaFact]
    public async Task Job01_starts_shows_the_window_and_shuts_down()
    {
        await using var server = await Server.StartAsync();
        using (var player = new Player(server))
        {
            var window = new MainWindow { DataContext = player.Vm };
            window.Show();
            await Player.Get<IMprisService>().StartAsync();
            using var bus = await Bus.ConnectAsync();
            Assert.NotNull(player.Vm.ShowLogin);
            Assert.True(await bus.OwnedAsync());
            window.Close();
            PlayerBootstrapper.Shutdown();
            Assert.False(await bus.OwnedAsync());
        }

        Player.Home("""{ "PlayerSettings": { "ServerUrl": " " } }""");
        Environment.SetEnvironmentVariable("PlayerSettings__ServerUrl", null);
        var error = new StringWriter();
        var console = Console.Error;
        Console.SetError(error);
        try
        {
            Assert.Equal(1, typeof(App).Assembly.EntryPoint!.Invoke(null, [Array.Empty<string>()]));
        }
        finally
        {
            Console.SetError(console);
        }
        Assert.StartsWith("LanriDor Player could not start: No server address is set.", error.ToString());
    }

    // Job 2: no stored session → the dialog: address, code, signed in; a run that cannot reach the
    // server keeps the stored session, and the next run takes it up without asking.
    [AvaloniaFact]
    public async Task Job02_signs_in_with_a_code_and_the_next_run_takes_the_session_up()
    {
        await using var server = await Server.StartAsync();
        string home;
        using (var player = new Player(server))
        {
            home = player.ConfigHome;
            player.Vm.ShowLogin = async login =>
            {
                var closed = new TaskCompletionSource<bool>();
                login.Close = closed.SetResult;
                login.Destination = " " + Server.Admin + " ";
                await login.SubmitCommand.ExecuteAsync(null);
                login.Code = server.Code;
                await login.SubmitCommand.ExecuteAsync(null);
                return await closed.Task;
            };
            Assert.True(await player.Vm.ConnectAsync());
            Assert.True(player.Vm.CanCurate);
        }
        // An unreachable server says so and keeps the stored session for the next run.
        using (var offline = new Player(null, configHome: home))
        {
            Assert.False(await offline.Vm.ConnectAsync());
            Assert.Contains("could not be reached", offline.Vm.Status);
        }
        using (var again = new Player(server, configHome: home))
        {
            Assert.True(await again.Vm.ConnectAsync());
            Assert.True(again.Vm.CanCurate);
        }
    }

    // Job 3: collections, volumes with counts, tracks with their tags shown in the window's table,
    // artists by name or by count, and an albums-shaped collection's albums and tracks.
    [AvaloniaFact]
    public async Task Job03_browses_volumes_artists_albums_and_tracks()
    {
        await using var server = await Server.StartAsync();
        using var player = new Player(server);
        var window = new MainWindow { DataContext = player.Vm };
        window.Show();
        var vm = await player.SignedInAsync();

        Assert.True(vm.HasCollectionChoice);
        Assert.Equal(["LanriDor Vol. 001", "LanriDor Vol. 002"], vm.Volumes.Select(volume => volume.Title));
        Assert.Equal("3", vm.Volumes[0].CountText);
        Assert.Equal(["Morning", "Noon", "Evening"], vm.Tracks.Select(track => track.Title));
        await Wait.Until(() => vm.Tracks[0].YearText == "1999");
        Assert.Equal(("0:01", "first light"), (vm.Tracks[0].DurationText, vm.Tracks[0].Comment));
        Assert.Equal("3 tracks", vm.Status);
        await Wait.Until(() => window.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == "Evening"));

        vm.ToggleLeftCommand.Execute(null);
        Assert.Equal(["Aurora Lane", "Bram Oak", "Cleo Dune"], vm.Artists.Select(artist => artist.Name));
        await Wait.Until(() => vm.SelectedCover is not null);
        vm.ToggleArtistSortCommand.Execute(null);
        Assert.Equal(["Cleo Dune", "Aurora Lane", "Bram Oak"], vm.Artists.Select(artist => artist.Name));

        vm.SelectedCollection = vm.Collections[1];
        await Wait.Until(() => vm.Albums.Count == 2 && vm.Artists.Count == 3, hold: 0.3);
        Assert.True(vm.Artists[0].IsWholeCollection);
        Assert.Equal(["Blue Skies", "Greatest Hits"], vm.Albums.Select(album => album.Title));
        vm.SelectedAlbum = vm.Albums[0];
        vm.IsGridView = true;
        await Wait.Until(() => vm.Tracks.Count == 2 && vm.Tracks[0].Cover is not null);
        Assert.Equal("Dana Reef · 2010", vm.Albums[0].Subtitle);
    }

    // Job 4: the stream plays with the session's header, pause and resume, the cover and the
    // backdrop, the next track at the end, and a failure in the status line.
    [AvaloniaFact]
    public async Task Job04_plays_pauses_moves_on_and_reports_a_failure()
    {
        await using var server = await Server.StartAsync();
        using var player = new Player(server);
        var vm = await player.SignedInAsync();

        vm.PlayTrackCommand.Execute(vm.Tracks[0]);
        Assert.Equal("001   Aurora Lane — Morning", vm.NowPlaying);
        await Wait.Until(() => vm.Position > 0.1 && vm.Cover is not null && vm.Backdrop is not null);
        vm.PlayPauseCommand.Execute(null);
        await Wait.Until(() => vm.IsPaused);
        vm.PlayPauseCommand.Execute(null);
        await Wait.Until(() => !vm.IsPaused);
        await Wait.Until(() => vm.PlayingTrack == vm.Tracks[1]);
        Assert.Equal("", vm.Status);

        File.Delete(server.Lib("volumes/003.mp3"));
        vm.NextCommand.Execute(null);
        await Wait.Until(() => vm.PlayingTrack is null && vm.Status.Length > 0);
        Assert.False(vm.IsPlaying);
    }

    // Job 5: the place is saved on play and on stop; the next run resumes it, and coming back to
    // a collection cues its last place, paused, and Play goes on from there.
    [AvaloniaFact]
    public async Task Job05_resumes_where_it_was_left_and_cues_a_collections_place()
    {
        await using var server = await Server.StartAsync();
        string home;
        using (var first = new Player(server))
        {
            home = first.ConfigHome;
            var vm = await first.SignedInAsync();
            vm.PlayTrackCommand.Execute(vm.Tracks[1]);
            vm.StopCommand.Execute(null);
            await Wait.Until(() => server.Requests("api/playback") == 2);
        }
        using var second = new Player(server, configHome: home);
        var again = second.Vm;
        Assert.True(await again.ConnectAsync());
        await again.LoadAsync();
        await again.ResumeAsync();
        Assert.Equal(("Noon", false), (again.PlayingTrack?.Title, again.IsPaused));

        var left = again.PlayingTrack!.Title;
        again.SelectedCollection = again.Collections[1];
        await Wait.Until(() => again.Albums.Count == 2 && again.Artists.Count == 3, hold: 0.3);
        again.SelectedCollection = again.Collections[0];
        await Wait.Until(() => again.PlayingTrack?.Title == left && again.IsPaused);
        again.PlayPauseCommand.Execute(null);
        await Wait.Until(() => !again.IsPaused);
        Assert.Equal("⏸\uFE0E", again.PlayPauseGlyph);
    }

    // Job 6: stars saved to the server (the set star clears), read back per collection; the floor
    // is kept in player.json and Next skips a track rated below it.
    [AvaloniaFact]
    public async Task Job06_rates_reads_back_and_skips_below_the_floor()
    {
        await using var server = await Server.StartAsync();
        using var player = new Player(server);
        var vm = await player.SignedInAsync();
        vm.RateCommand.Execute(vm.Tracks[0].StarRow[3]);
        vm.RateCommand.Execute(vm.Tracks[1].StarRow[1]);
        await Wait.Until(() => server.Requests("api/ratings/1") == 1 && server.Requests("api/ratings/2") == 1);
        vm.RateCommand.Execute(vm.Tracks[0].StarRow[3]);
        await Wait.Until(() => server.Requests("api/ratings/1") == 2);
        Assert.Equal(new() { [2] = 2 }, await Player.Get<ILibraryService>().GetRatingsAsync(1));

        var shown = vm.Tracks[1];
        await vm.LoadAsync();
        await Wait.Until(() => vm.Tracks.Count == 3 && vm.Tracks[1] != shown);
        Assert.Equal([0, 2, 0], vm.Tracks.Select(track => track.Stars));

        vm.MinimumStars = 3;
        Assert.Contains("\"minimumStars\":3", File.ReadAllText(Path.Combine(player.ConfigHome, "lanridor", "player.json")));
        vm.PlayTrackCommand.Execute(vm.Tracks[0]);
        vm.NextCommand.Execute(null);
        Assert.Equal("Evening", vm.PlayingTrack?.Title);
    }

    // Job 7: with no choice kept, the desktop's preference (a portal on the private bus says light);
    // the saved font; the toggle recolours an open window at once and is kept over the desktop's.
    [AvaloniaFact]
    public async Task Job07_follows_the_desktop_then_keeps_the_toggled_theme_and_applies_the_font()
    {
        using var portal = await Bus.ConnectAsync();
        await portal.ServePortalAsync();
        var window = new Window();
        window.Show();
        string home;
        using (var player = new Player(null, """{ "PlayerSettings": { "FontFamily": "DejaVu Sans" } }"""))
        {
            home = player.ConfigHome;
            Player.Get<IThemeService>().Initialize();
            Player.Get<IFontService>().Initialize();
            Assert.Equal(ThemeVariant.Light, window.ActualThemeVariant);
            await Wait.Until(() => window.FontFamily.Name == "DejaVu Sans");
            Application.Current!.Styles.RemoveAt(Application.Current.Styles.Count - 1);
            player.Vm.ToggleThemeCommand.Execute(null);
            Assert.Equal(ThemeVariant.Dark, window.ActualThemeVariant);
        }
        using (new Player(null, configHome: home))
            Assert.Equal(ThemeChoice.Dark, Player.Get<IThemeService>().Current);
        window.Close();
    }

    // Job 8: the editor looks the album up by title and takes a PNG from disk; the save writes the
    // file's tags, and the row and the collection's artist list follow the renamed artist.
    [AvaloniaFact]
    public async Task Job08_edits_a_track_and_the_file_row_and_artists_follow()
    {
        // The list's tags come late: an edit made before they do keeps the file's year and comment.
        var tagsHeld = true;
        await using var server = await Server.StartAsync(extra: Server.Holding(path => tagsHeld && path.EndsWith("/tags"), 1500));
        using var player = new Player(server);
        var vm = await player.SignedInAsync();
        vm.ShowTrackEditor = editor => Task.FromResult((editor.Title = "Morning Light") is not null);
        await vm.EditTrackCommand.ExecuteAsync(vm.Tracks[0]);
        using (var file = TagLib.File.Create(server.Lib("volumes/001.mp3")))
            Assert.Equal(("Morning Light", 1999u, "first light"), (file.Tag.Title, file.Tag.Year, file.Tag.Comment));
        tagsHeld = false;
        string? found = null;
        vm.ShowTrackEditor = async editor =>
        {
            editor.AlbumTitle = "";
            await editor.LookUpAlbumCommand.ExecuteAsync(null);
            found = editor.ArtworkStatus;
            editor.ArtistName = "Bram Oaks";
            editor.PickCover = () => Task.FromResult<byte[]?>(File.ReadAllBytes(Server.Data("cover.png")));
            await editor.TakeCoverFromDiskCommand.ExecuteAsync(null);
            return true;
        };
        await vm.EditTrackCommand.ExecuteAsync(vm.Tracks[1]);

        Assert.Equal("Library says LanriDor Vol. 001 (2001)", found);
        using (var file = TagLib.File.Create(server.Lib("volumes/002.mp3")))
            Assert.Equal(("Bram Oaks", "LanriDor Vol. 001", "image/png"),
                (file.Tag.FirstPerformer, file.Tag.Album, file.Tag.Pictures.Single().MimeType));
        Assert.Equal(("Bram Oaks", "Saved Bram Oaks — Noon"), (vm.Tracks[1].ArtistName, vm.Status));
        Assert.Equal(["Aurora Lane", "Bram Oaks", "Cleo Dune"], vm.Artists.Select(artist => artist.Name));

        // In a collection with no volumes, the whole-collection row stays first and selected.
        vm.SelectedCollection = vm.Collections[1];
        await Wait.Until(() => vm.Albums.Count == 2 && vm.Artists.Count == 3, hold: 0.3);
        vm.SelectedAlbum = vm.Albums[0];
        await Wait.Until(() => vm.Tracks.Count == 2);
        vm.ShowTrackEditor = editor => Task.FromResult((editor.ArtistName = "Eli Moss") is not null);
        await vm.EditTrackCommand.ExecuteAsync(vm.Tracks.First(track => track.Title == "Grey"));
        Assert.Equal(["Albums", "Dana Reef", "Eli Moss"], vm.Artists.Select(artist => artist.Name));
        Assert.Same(vm.Artists[0], vm.SelectedArtist);
    }

    // Job 9: after the confirm the file is gone, the first spare track that fits moves up into the
    // place it left, and the library is read again.
    [AvaloniaFact]
    public async Task Job09_deletes_a_track_after_the_confirm()
    {
        await using var server = await Server.StartAsync(library: made => made.Mp3("volumes/spare.mp3", 10001, "Dawn", "Eli Moss", "LanriDor Vol. 101"));
        using var player = new Player(server);
        var vm = await player.SignedInAsync();
        string? asked = null;
        vm.Confirm = question => Task.FromResult((asked = question) is not null);
        await vm.DeleteTrackCommand.ExecuteAsync(vm.Tracks[2]);

        Assert.StartsWith("Delete Cleo Dune — Evening from volume 1?", asked);
        // The message stays once the lists have been read again.
        await Wait.Until(() => vm.Status == "Deleted — one track moved up from the overflow to take its place", hold: 0.5);
        Assert.False(File.Exists(server.Lib("volumes/003.mp3")));
        using (var file = TagLib.File.Create(server.Lib("volumes/spare.mp3")))
            Assert.Equal(("LanriDor Vol. 001", 3u), (file.Tag.Album, file.Tag.Track));
        Assert.Equal(["Morning", "Noon", "Dawn"], vm.Tracks.Select(track => track.Title));
    }

    // Job 10: the run streams its progress into the report panel, the report gives the scan's
    // and the fill's results, and the library is read again.
    [AvaloniaFact]
    public async Task Job10_scans_reports_and_reads_the_library_again()
    {
        await using var server = await Server.StartAsync(jobDelayMs: 20);
        using var player = new Player(server);
        var vm = await player.SignedInAsync();
        server.Mp3("volumes/004.mp3", 4, "Dusk", "Bram Oak", "LanriDor Vol. 001");
        server.Mp3("volumes/spare.mp3", 10001, "Dawn", "Eli Moss", "LanriDor Vol. 101");
        var progress = new List<string>();
        vm.PropertyChanged += (_, changed) =>
        {
            if (changed.PropertyName == nameof(vm.ScanReportCurrent)) progress.Add(vm.ScanReportCurrent);
        };
        await vm.RescanCommand.ExecuteAsync(null);

        Assert.Contains(progress, line => line.StartsWith("Scan ") && line.Contains(" of 9 — "));
        Assert.Equal([new ScanReportLine("Scan", "2 tracks added, 7 already known"),
            new ScanReportLine("Fill", "1 track moved up out of the overflow")], vm.ScanReport);
        Assert.Equal(("Scan finished", false), (vm.ScanReportTitle, vm.IsScanning));
        await Wait.Until(() => vm.Status == "Scan finished", hold: 0.5);
        Assert.Equal("5", vm.Volumes[0].CountText);
    }

    // Job 11: a sweep with progress lists the tracks without a cover or on a sampler; a filter cuts
    // the view; a cover that does not come in time says so; editing a row saves it and marks it handled.
    [AvaloniaFact]
    public async Task Job11_sweeps_filters_and_edits_what_needs_attention()
    {
        var coverHeld = false;
        await using var server = await Server.StartAsync(jobDelayMs: 20,
            extra: Server.Holding(path => coverHeld && path.EndsWith("/cover"), 3000));
        using var player = new Player(server);
        // A short wait for the server, so that a cover held back times out.
        ((HttpClient)typeof(ApiClient).GetField("client", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(Player.Get<IApiClient>())!).Timeout = TimeSpan.FromSeconds(2);
        var vm = await player.SignedInAsync();
        AttentionViewModel? attention = null;
        vm.ShowAttention = shown => attention = shown;
        await vm.OpenAttentionCommand.ExecuteAsync(null);
        Assert.Equal("Nog niet doorlopen", attention!.SweptText);
        var statuses = new List<string>();
        attention.PropertyChanged += (_, changed) =>
        {
            if (changed.PropertyName == nameof(attention.Status)) statuses.Add(attention.Status);
        };
        await attention.SweepCommand.ExecuteAsync(null);

        Assert.Contains(statuses, status => status.Contains(" van 7"));
        Assert.Equal("5 tracks om naar te kijken: 4 zonder hoes, 1 op een vermoedelijke verzamelaar", attention.Status);
        attention.ShowNoCover = false;
        var row = Assert.Single(attention.Filtered);
        attention.ShowTrackEditor = editor => Task.FromResult((editor.Title = "Hit Song") is not null);
        coverHeld = true;
        await attention.EditCommand.ExecuteAsync(row);
        Assert.StartsWith("Kon de track niet ophalen: ", attention.Status);
        coverHeld = false;
        await attention.EditCommand.ExecuteAsync(row);
        Assert.Equal(("Hit Song", true), (row.Title, row.IsHandled));
        using var file = TagLib.File.Create(server.Lib("albums/a3.mp3"));
        Assert.Equal("Hit Song", file.Tag.Title);
    }

    // Job 12: over MPRIS the desktop reads what plays, pauses it, skips to the next, sets the
    // volume, and hears PropertiesChanged as playback changes; a seek back before the duration is
    // known starts the track from the top.
    [AvaloniaFact]
    public async Task Job12_desktop_media_controls_drive_the_player()
    {
        // The tags and the stream come late, so the first track's duration is not known at once.
        await using var server = await Server.StartAsync(
            extra: Server.Holding(path => path.EndsWith("/tags") || path.EndsWith("/stream"), 1500));
        using var player = new Player(server);
        var vm = await player.SignedInAsync();
        await Player.Get<IMprisService>().StartAsync();
        using var bus = await Bus.ConnectAsync();

        vm.PlayTrackCommand.Execute(vm.Tracks[0]);
        Assert.Equal("Playing", (await bus.GetAsync("PlaybackStatus")).GetString());
        await bus.CallAsync("Seek", "x", -10_000_000L);
        await Wait.Until(() => vm.Position > 0.1);
        var metadata = (await bus.GetAsync("Metadata")).GetDictionary<string, VariantValue>();
        Assert.Equal("Morning", metadata["xesam:title"].GetString());
        await bus.CallAsync("Pause");
        await Wait.Until(() => vm.IsPaused);
        await bus.CallAsync("Next");
        await Wait.Until(() => vm.PlayingTrack?.Title == "Noon");
        await bus.CallAsync(Bus.Name, Bus.Props, "Set", _ => true, "ssv", Bus.Player, "Volume", VariantValue.Double(0.5));
        await Wait.Until(() => vm.Volume == 50);
        await Wait.Until(() => bus.Signals.Any(signal => signal.Member == "PropertiesChanged"
            && signal.Body.GetArray<string>().Contains("Volume")));
    }

    // Job 13: a picture is answered from memory while fresh; a scan forgets them all, and a save
    // forgets the saved track's own.
    [AvaloniaFact]
    public async Task Job13_pictures_are_kept_until_a_scan_or_a_save()
    {
        await using var server = await Server.StartAsync();
        using var player = new Player(server);
        var vm = await player.SignedInAsync();
        var library = Player.Get<ILibraryService>();
        Assert.NotNull(await library.GetCoverAsync(1));
        Assert.Null(await library.GetCoverAsync(2));
        using (var file = TagLib.File.Create(server.Lib("volumes/001.mp3")))
        {
            file.Tag.Pictures = [];
            file.Save();
        }
        Assert.NotNull(await library.GetCoverAsync(1));

        await vm.RescanCommand.ExecuteAsync(null);
        Assert.Null(await library.GetCoverAsync(1));
        await Wait.Until(() => vm.Tracks.Count == 3);
        vm.ShowTrackEditor = async editor =>
        {
            editor.PickCover = () => Task.FromResult<byte[]?>(File.ReadAllBytes(Server.Data("cover.jpg")));
            await editor.TakeCoverFromDiskCommand.ExecuteAsync(null);
            return true;
        };
        await vm.EditTrackCommand.ExecuteAsync(vm.Tracks[1]);
        Assert.NotNull(await library.GetCoverAsync(2));
    }
}
