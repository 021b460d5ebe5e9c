using Avalonia.Headless.XUnit;
using LanriDor.Contracts;
using LanriDor.Player.Services;
using LanriDor.Player.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace LanriDor.Tests;

/// <summary>The rules and branches of the view models that the jobs rest on.</summary>
public class ViewModelTests
{
    private static TrackViewModel Noon() =>
        new(new TrackDto(2, 2, null, 1, 1, "Noon", 2, "Bram Oak", "artist-id", 1, "LanriDor Vol. 001", "album-id", "002.mp3", true))
        { Year = 2001 };

    // An empty field, a wrong code and an unreachable server each say so in the dialog; starting
    // over goes back to the address, which is kept.
    [Fact]
    public async Task Login_says_what_is_wrong_and_starts_over()
    {
        using (new Player(null))
        {
            var offline = new LoginViewModel(Player.Get<ILibraryService>()) { Destination = Server.Admin };
            await offline.SubmitCommand.ExecuteAsync(null);
            Assert.Equal((true, false), (offline.Status.Contains("could not be reached"), offline.HasSentCode));
        }
        await using var server = await Server.StartAsync();
        using var player = new Player(server);
        var login = new LoginViewModel(Player.Get<ILibraryService>()) { Destination = "  " };
        await login.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("Type the e-mail address or the phone number you are known by.", login.Status);
        login.Destination = Server.Admin;
        await login.SubmitCommand.ExecuteAsync(null);
        await login.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("Type the code that was sent to you.", login.Status);
        login.Code = server.Code == "000000" ? "111111" : "000000";
        await login.SubmitCommand.ExecuteAsync(null);
        Assert.Equal(("That code does not work. Ask for another one.", "", true), (login.Status, login.Code, login.HasSentCode));
        login.StartOverCommand.Execute(null);
        Assert.Equal((false, Server.Admin, ""), (login.HasSentCode, login.Destination, login.Status));
    }

    // The year box holds a whole number from 1 to 2999; anything else is no year.
    [Theory]
    [InlineData(" 1999 ", 1999)]
    [InlineData("abc", 0)]
    [InlineData("3000", 0)]
    public void TrackEdit_reads_the_year(string typed, int year) =>
        Assert.Equal(year, new TrackEditViewModel(Noon()) { Year = typed }.YearNumber);

    // Changed means a field differs from the tags it opened on (the year by its number), or a cover
    // was taken.
    [Fact]
    public void TrackEdit_counts_a_change_against_the_tags_it_opened_on()
    {
        var editor = new TrackEditViewModel(Noon()) { Year = "2001 " };
        Assert.False(editor.HasChanged);
        editor.Comment = "live";
        Assert.True(editor.HasChanged);
        editor.Comment = "";
        editor.Artwork = [0xFF];
        Assert.True(editor.HasChanged);
    }

    // The ids go with the edit only while the album and artist they were found under are on the form.
    [Fact]
    public void TrackEdit_keeps_ids_only_with_the_names_they_were_found_under()
    {
        var editor = new TrackEditViewModel(Noon()) { AlbumTitle = "Other", ArtistName = "Someone" };
        Assert.Equal((null, null), (editor.ToEdit().AlbumMusicBrainzId, editor.ToEdit().ArtistMusicBrainzId));
        editor.AlbumTitle = "LanriDor Vol. 001";
        editor.ArtistName = "Bram Oak";
        Assert.Equal(("album-id", "artist-id"), (editor.ToEdit().AlbumMusicBrainzId, editor.ToEdit().ArtistMusicBrainzId));
    }

    // Only a JPEG or a PNG from disk takes the cover well; anything else is refused, saying why.
    [AvaloniaFact]
    public async Task TrackEdit_takes_only_a_jpeg_or_a_png_from_disk()
    {
        var editor = new TrackEditViewModel(Noon());
        foreach (var (name, taken) in new[] { ("tone.mp3", false), ("cover.png", true), ("cover.jpg", true) })
        {
            var bytes = File.ReadAllBytes(Server.Data(name));
            editor.PickCover = () => Task.FromResult<byte[]?>(bytes);
            await editor.TakeCoverFromDiskCommand.ExecuteAsync(null);
            Assert.Equal(taken ? bytes : null, editor.Artwork);
            Assert.Equal(taken, editor.HasCover);
        }
        editor.PickCover = () => Task.FromResult<byte[]?>([0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 0, 0, 0]);
        await editor.TakeCoverFromDiskCommand.ExecuteAsync(null);
        Assert.Equal("That is not a JPEG or a PNG, which is all an mp3 tag carries", editor.ArtworkStatus);
    }

    // Turning one filter off while the other is off turns the other back on; Filtered follows.
    [Fact]
    public void Attention_filters_are_never_both_off()
    {
        var attention = new AttentionViewModel(null!);
        foreach (var noCover in new[] { true, false })
            attention.Rows.Add(new AttentionRowViewModel(new AttentionTrackDto(noCover ? 1 : 2, "t", "a", "b", 1, 1, 1, noCover, !noCover)));
        attention.ShowNoCover = false;
        Assert.Equal([2], attention.Filtered.Select(row => row.Track.TrackId));
        attention.ShowSampler = false;
        Assert.True(attention.ShowNoCover);
        Assert.Equal([1], attention.Filtered.Select(row => row.Track.TrackId));
    }

    // Next and previous step over a missing file and a track rated below the floor (an unrated one
    // plays), and stop at either end of the list; a missing track does not play.
    [AvaloniaFact]
    public async Task Queue_steps_over_missing_and_unwanted_tracks_and_stops_at_the_ends()
    {
        await using var server = await Server.StartAsync();
        File.Delete(server.Lib("volumes/002.mp3"));
        using var player = new Player(server);
        var vm = await player.SignedInAsync();
        vm.PlayTrackCommand.Execute(vm.Tracks[1]);
        Assert.Equal(("Missing on disk: 002.mp3", null), (vm.Status, vm.PlayingTrack));
        vm.PlayTrackCommand.Execute(vm.Tracks[0]);
        vm.NextCommand.Execute(null);
        Assert.Equal("Evening", vm.PlayingTrack?.Title);
        vm.PreviousCommand.Execute(null);
        vm.PreviousCommand.Execute(null);
        Assert.Equal(("Start of LanriDor Vol. 001", null), (vm.Status, vm.PlayingTrack));

        vm.RateCommand.Execute(vm.Tracks[2].StarRow[1]);
        vm.MinimumStars = 3;
        vm.PlayTrackCommand.Execute(vm.Tracks[0]);
        vm.NextCommand.Execute(null);
        Assert.Equal(("End of LanriDor Vol. 001", null), (vm.Status, vm.PlayingTrack));
        vm.RateCommand.Execute(vm.Tracks[2].StarRow[3]);
        vm.PlayTrackCommand.Execute(vm.Tracks[0]);
        vm.NextCommand.Execute(null);
        Assert.Equal("Evening", vm.PlayingTrack?.Title);
    }

    // Past 3 s, Previous restarts the track; before that it goes back one.
    [AvaloniaFact]
    public async Task Queue_previous_restarts_after_three_seconds()
    {
        await using var server = await Server.StartAsync();
        using var player = new Player(server);
        var vm = await player.SignedInAsync();
        vm.PlayTrackCommand.Execute(vm.Tracks[1]);
        vm.Position = 3.5;
        vm.PreviousCommand.Execute(null);
        Assert.Equal("Noon", vm.PlayingTrack?.Title);
        vm.Position = 3;
        vm.PreviousCommand.Execute(null);
        Assert.Equal("Morning", vm.PlayingTrack?.Title);
    }

    // A spare track by an artist already on the volume does not fit it: nothing moves up, and the
    // status says the volume is a track short.
    [AvaloniaFact]
    public async Task Delete_moves_up_no_spare_track_by_an_artist_already_on_the_volume()
    {
        await using var server = await Server.StartAsync(library: made => made.Mp3("volumes/spare.mp3", 10001, "Dawn", "Aurora Lane", "LanriDor Vol. 101"));
        using var player = new Player(server);
        var vm = await player.SignedInAsync();
        vm.Confirm = _ => Task.FromResult(true);
        await vm.DeleteTrackCommand.ExecuteAsync(vm.Tracks[2]);

        await Wait.Until(() => vm.Status == "Deleted — nothing in the overflow fits volume 1, so it is a track short", hold: 0.5);
        using var file = TagLib.File.Create(server.Lib("volumes/spare.mp3"));
        Assert.Equal(("LanriDor Vol. 101", 10001u), (file.Tag.Album, file.Tag.Track));
    }

    // Pressed again, the scan stops the run on the server; a run already going when the player
    // starts is followed until it ends.
    [AvaloniaFact]
    public async Task Scan_pressed_again_stops_and_a_running_one_is_followed()
    {
        await using var server = await Server.StartAsync(jobDelayMs: 100);
        using var player = new Player(server);
        var vm = await player.SignedInAsync();
        var run = vm.RescanCommand.ExecuteAsync(null);
        await Wait.Until(() => vm.ScanReportCurrent.Length > 0);
        await vm.RescanCommand.ExecuteAsync(null);
        await run;
        Assert.Equal(("Scan stopped", true), (vm.ScanReportTitle, vm.ScanReport.Single().Detail.EndsWith("already known")));

        var other = Player.Get<IApiClient>().StreamAsync<RunProgressDto, RunResultDto>("api/run", new Reports<RunProgressDto>(), default);
        await Wait.Until(() => server.App.Services.GetRequiredService<LanriDor.ApiStandIn.Jobs>().Running is not null);
        await vm.AdoptJobAsync();
        Assert.Equal(("Scan finished", "Run", "Finished"), (vm.ScanReportTitle, vm.ScanReport[0].Step, vm.ScanReport[1].Step));
        Assert.False((await other).Cancelled);
    }
}
