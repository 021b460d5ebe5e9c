/*
 * Runs an MprisService against the test bus and checks both directions: three state updates must
 * produce four signals in a known order, and method calls made on the bus must come out as
 * SeekRequested and VolumeRequested events, while GetAll reports the last state the service was
 * given.
 */
using LanriDor.Player.Services;
using Serilog;
using Tmds.DBus.Protocol;

namespace LanriDor.Tests;

/// <summary>MprisService on the private session bus that dbus-run-session gives the tests.</summary>
public class MprisTests
{
    // PropertiesChanged carries what changed, Seeked a new track or a jump over 2 s; Seek is
    // relative to the last position, a SetPosition for another track is ignored, Set Volume passes on.
    [Fact]
    public async Task Signals_changes_and_answers_seeks_and_the_volume()
    {
        using var mpris = new MprisService(new LoggerConfiguration().CreateLogger());
        await mpris.StartAsync();
        using var bus = await Bus.ConnectAsync();
        var seeks = new List<double>();
        var volume = 0.0;
        mpris.SeekRequested += (_, seconds) => seeks.Add(seconds);
        mpris.VolumeRequested += (_, level) => volume = level;

        var track = new MprisTrack(7, "Noon", "Bram Oak", "LanriDor Vol. 001", 200, "");
        mpris.Update(new MprisState(MprisStatus.Playing, track, 40, 1, true, false));
        mpris.Update(new MprisState(MprisStatus.Playing, track, 41.5, 1, true, false));
        mpris.Update(new MprisState(MprisStatus.Paused, track, 95, 1, true, false));
        // Three updates give four signals. The first update sends Metadata and then Seeked at 40
        // s, which goes out in microseconds as 40_000_000. The move to 41.5 s is only 1.5 s, so it
        // raises nothing. The pause sends PlaybackStatus and then Seeked for the 53.5 s jump to 95
        // s.
        await Wait.Until(() => bus.Signals.Count == 4);
        var signals = bus.Signals.ToList();
        Assert.Contains("Metadata", signals[0].Body.GetArray<string>());
        Assert.Equal(("Seeked", 40_000_000L), (signals[1].Member, signals[1].Body.GetInt64()));
        Assert.Equal(["PlaybackStatus"], signals[2].Body.GetArray<string>());
        Assert.Equal(95_000_000L, signals[3].Body.GetInt64());

        // Taking 10 s off the last position of 95 s gives 85 through SeekRequested.
        await bus.CallAsync("Seek", "x", -10_000_000L);
        await bus.CallAsync("SetPosition", "ox", new ObjectPath("/nl/garrorio/lanridor/track/6"), 5_000_000L);
        await bus.CallAsync("SetPosition", "ox", new ObjectPath("/nl/garrorio/lanridor/track/7"), 5_000_000L);
        Assert.Equal([85.0, 5.0], seeks);
        await bus.CallAsync(Bus.Name, Bus.Props, "Set", _ => true, "ssv", Bus.Player, "Volume", VariantValue.Double(0.25));
        Assert.Equal(0.25, volume);
        var all = await bus.CallAsync(Bus.Name, Bus.Props, "GetAll",
            message => message.GetBodyReader().ReadDictionaryOfStringToVariantValue(), "s", Bus.Player);
        // Position still reads 95 s because the seek requests only raised events, and no Update
        // followed them.
        Assert.Equal(("Paused", 95_000_000L, true), (all["PlaybackStatus"].GetString(), all["Position"].GetInt64(), all["CanGoNext"].GetBool()));
    }
}
