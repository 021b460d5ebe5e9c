/*
 * Publishes the player on the D-Bus session bus under MPRIS names, answers the desktop's property
 * reads and control calls, and announces changes. StartAsync must run first: it connects,
 * registers Handler at ObjectPath and claims BusName, and if any step fails it drops the
 * connection and the service stays silent. Update keeps the latest MprisState in the shared state
 * field and, when connected, sends PropertiesChanged for the fields that differ, plus Seeked when
 * the track changes or the position jumps. Handler reads that same field to answer Get and GetAll,
 * and turns incoming calls into events, so subscribers do the actual playback work. Times are
 * seconds in the record and microseconds on the bus.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Serilog.Core;
using Tmds.DBus.Protocol;
using EventArgs = System.EventArgs;
using EventHandler = System.EventHandler;

namespace LanriDor.Player.Services;

/// <summary>
/// What the desktop needs to know about the player in order to show it,
/// and nothing about how the player stores any of it.
/// </summary>
/// <param name="Position">Where playback is, in seconds.</param>
public record MprisState(
    MprisStatus Status,
    MprisTrack? Track,
    double Position,
    double Volume,
    bool CanGoNext,
    bool CanGoPrevious);

/// <inheritdoc />
public class MprisService : IMprisService, System.IDisposable
{
    /// <summary>
    /// The name claimed on the bus; RequestNameAsync asks for it, and the check in StartAsync
    /// accepts only outright ownership.
    /// </summary>
    private const string BusName = "org.mpris.MediaPlayer2.lanridor-player";
    private const string ObjectPath = "/org/mpris/MediaPlayer2";
    private const string RootInterface = "org.mpris.MediaPlayer2";
    private const string PlayerInterface = "org.mpris.MediaPlayer2.Player";
    private const string PropertiesInterface = "org.freedesktop.DBus.Properties";

    // MPRIS measures time in microseconds.
    private const double MicrosecondsPerSecond = 1_000_000;

    private readonly Logger logger;
    /// <summary>
    /// Null until StartAsync succeeds, and again after a failed start or Dispose; Update checks it
    /// before sending anything.
    /// </summary>
    private Connection? connection;
    /// <summary>
    /// The starting state is stopped, with no track, position 0, volume 1 and both skips disabled,
    /// so Get answers sensibly before the first Update.
    /// </summary>
    private MprisState state = new(MprisStatus.Stopped, null, 0, 1, false, false);

    public MprisService(Logger logger) => this.logger = logger;

    /// <inheritdoc />
    public event EventHandler? PlayPauseRequested;
    /// <inheritdoc />
    public event EventHandler? PlayRequested;
    /// <inheritdoc />
    public event EventHandler? PauseRequested;
    /// <inheritdoc />
    public event EventHandler? StopRequested;
    /// <inheritdoc />
    public event EventHandler? NextRequested;
    /// <inheritdoc />
    public event EventHandler? PreviousRequested;
    /// <inheritdoc />
    public event EventHandler<double>? SeekRequested;
    /// <inheritdoc />
    public event EventHandler<double>? VolumeRequested;
    /// <inheritdoc />
    public event EventHandler? RaiseRequested;
    /// <inheritdoc />
    public event EventHandler? QuitRequested;

    /// <summary>Claims the bus name and starts answering.</summary>
    public async Task StartAsync()
    {
        // Any failure in connecting, registering or claiming the name is caught below, so a
        // desktop without a session bus only costs a warning.
        try
        {
            connection = new Connection(Address.Session ?? throw new System.InvalidOperationException("no session bus"));
            await connection.ConnectAsync();
            // The handler must be registered before the name is claimed, because calls can arrive
            // as soon as the name is owned.
            connection.AddMethodHandler(new Handler(this));

            uint reply = await RequestNameAsync(connection);
            // With the do-not-queue flag, a reply of 3 means another process holds the name;
            // anything other than 1 (now primary owner) or 4 (already owner) is treated as
            // failure.
            if (reply is not (1 /* Primary_Owner */ or 4 /* Already_Owner */))
            {
                throw new System.InvalidOperationException($"the bus would not hand over {BusName} (reply {reply})");
            }
            logger.Information($"MPRIS is up as {BusName} on {connection.UniqueName}.");

            // When the bus goes, so does our right to the name; say so rather than
            // carrying on as though it still works.
            connection.DisconnectedAsync().ContinueWith(task =>
                logger.Warning("MPRIS lost the bus: " + (task.Result?.Message ?? "no reason given")),
                TaskScheduler.Default);
        }
        catch (System.Exception e)
        {
            logger.Warning("MPRIS could not be started, so nothing on the desktop will see the player: " + e.Message);
            // Clearing the field makes Update store state without sending, rather than writing to
            // a half-built connection.
            connection?.Dispose();
            connection = null;
        }
    }

    private static Task<uint> RequestNameAsync(Connection bus)
    {
        MessageBuffer buffer;
        using (var writer = bus.GetMessageWriter())
        {
            writer.WriteMethodCallHeader(
                destination: "org.freedesktop.DBus",
                path: "/org/freedesktop/DBus",
                @interface: "org.freedesktop.DBus",
                member: "RequestName",
                signature: "su",
                flags: MessageFlags.None);
            writer.WriteString(BusName);
            // These are the standard RequestName flags 1, 2 and 4 combined, so 1 + 2 + 4 = 7.
            writer.WriteUInt32(7); // allow replacement, replace existing, do not queue
            buffer = writer.CreateMessage();
        }
        // The reply body is a single uint32 result code, which the callback reads and StartAsync
        // checks.
        return bus.CallMethodAsync(buffer, static (Message reply, object? _) => reply.GetBodyReader().ReadUInt32());
    }

    /// <inheritdoc />
    public void Update(MprisState next)
    {
        // The field is read once, so the rest of the method uses a single connection even if
        // Dispose clears the field meanwhile.
        var bus = connection;
        var previous = state;
        // The new state is stored before the connection check, so Handler always answers with the
        // latest values, connected or not.
        state = next;
        if (bus is null) return;

        var changed = new Dictionary<string, Variant>();
        if (previous.Status != next.Status) changed["PlaybackStatus"] = new(StatusName(next.Status));
        // Metadata is resent only when the id, art URL or title changes, or when the length moves
        // by more than half a second; for example, a length going from 200.0 to 200.3 sends
        // nothing.
        if (previous.Track?.Id != next.Track?.Id || previous.Track?.ArtUrl != next.Track?.ArtUrl
            || previous.Track?.Title != next.Track?.Title || System.Math.Abs((previous.Track?.Length ?? 0) - (next.Track?.Length ?? 0)) > 0.5)
        {
            changed["Metadata"] = Variant.FromDict(Metadata(next.Track));
        }
        // The 0.001 tolerance stops floating-point noise in the volume from producing a signal on
        // every update.
        if (System.Math.Abs(previous.Volume - next.Volume) > 0.001) changed["Volume"] = new(next.Volume);
        if (previous.CanGoNext != next.CanGoNext) changed["CanGoNext"] = new(next.CanGoNext);
        if (previous.CanGoPrevious != next.CanGoPrevious) changed["CanGoPrevious"] = new(next.CanGoPrevious);
        // CanPlay, CanPause and CanSeek depend only on whether there is a track, so they are
        // resent only when the track id changes.
        if (previous.Track?.Id != next.Track?.Id)
        {
            changed["CanPlay"] = new(next.Track is not null);
            changed["CanPause"] = new(next.Track is not null);
            changed["CanSeek"] = new(next.Track is not null);
        }
        // Position is never put in this dictionary; moves in position are announced through Seeked
        // instead.
        if (changed.Count > 0) Emit(bus, changed);

        // Steady playback does not trigger Seeked: a step from 10 to 11 seconds sends nothing,
        // while a jump from 10 to 40 seconds, or any change of track, sends Seeked with
        // 40,000,000.
        if (previous.Track?.Id != next.Track?.Id || System.Math.Abs(previous.Position - next.Position) > 2)
        {
            Seeked(bus, next.Position);
        }
    }

    private void Emit(Connection bus, Dictionary<string, Variant> changed)
    {
        try
        {
            using var writer = bus.GetMessageWriter();
            // The signal has a null destination, so it is broadcast. The signature is the
            // interface name, the changed properties, and an invalidated-names list, which here is
            // always empty.
            writer.WriteSignalHeader(null, ObjectPath, PropertiesInterface, "PropertiesChanged", "sa{sv}as");
            writer.WriteString(PlayerInterface);
            writer.WriteDictionary(changed);
            writer.WriteArray(System.Array.Empty<string>());
            // Errors in sending are caught and logged at debug level, so a broken bus never stops
            // Update from returning.
            bus.TrySendMessage(writer.CreateMessage());
        }
        catch (System.Exception e)
        {
            logger.Debug("Unable to announce a change over MPRIS: " + e.Message);
        }
    }

    private void Seeked(Connection bus, double position)
    {
        try
        {
            using var writer = bus.GetMessageWriter();
            writer.WriteSignalHeader(null, ObjectPath, PlayerInterface, "Seeked", "x");
            // Converts seconds to whole microseconds; the cast truncates, so 12.5 s becomes
            // 12,500,000.
            writer.WriteInt64((long)(position * MicrosecondsPerSecond));
            bus.TrySendMessage(writer.CreateMessage());
        }
        catch (System.Exception e)
        {
            logger.Debug("Unable to announce a seek over MPRIS: " + e.Message);
        }
    }

    /// <summary>
    /// Every status other than Playing and Paused is reported as Stopped.
    /// </summary>
    private static string StatusName(MprisStatus status) => status switch
    {
        MprisStatus.Playing => "Playing",
        MprisStatus.Paused => "Paused",
        _ => "Stopped",
    };

    /// <summary>
    /// The path the current track answers to, so that a seek can be addressed to the
    /// right thing.
    /// </summary>
    private static string TrackPath(MprisTrack? track) => track is null
        ? "/org/mpris/MediaPlayer2/TrackList/NoTrack"
        : $"/nl/garrorio/lanridor/track/{track.Id}";

    /// <summary>
    /// Builds the metadata map from a track; mpris:trackid is always present, and with no track it
    /// points at the NoTrack path and nothing else is added.
    /// </summary>
    private static Dict<string, Variant> Metadata(MprisTrack? track)
    {
        var metadata = new Dict<string, Variant>
        {
            ["mpris:trackid"] = new(new Tmds.DBus.Protocol.ObjectPath(TrackPath(track))),
        };
        if (track is null) return metadata;
        metadata["xesam:title"] = new(track.Title);
        metadata["xesam:album"] = new(track.Album);
        metadata["mpris:length"] = new((long)(track.Length * MicrosecondsPerSecond));
        // The artist is sent as a one-element string array, the list form MPRIS uses for
        // xesam:artist.
        metadata["xesam:artist"] = Variant.FromArray(new Array<string>(new[] { track.Artist }));
        // The art URL is left out when it is null or empty, rather than sent as an empty string.
        if (!string.IsNullOrEmpty(track.ArtUrl)) metadata["mpris:artUrl"] = new(track.ArtUrl);
        return metadata;
    }

    /// <summary>
    /// Shared by Get and GetAll. Names on the root interface come from fixed values; for any other
    /// interface the name is looked up in the player table, which reads the current state.
    /// </summary>
    private Variant Property(string @interface, string name)
    {
        if (@interface == RootInterface)
        {
            return name switch
            {
                "CanQuit" => new(true),
                "CanRaise" => new(true),
                "HasTrackList" => new(false),
                "Identity" => new("LanriDor"),
                "DesktopEntry" => new("lanridor-player"),
                "SupportedUriSchemes" => Variant.FromArray(new Array<string>()),
                "SupportedMimeTypes" => Variant.FromArray(new Array<string>()),
                _ => throw new System.Collections.Generic.KeyNotFoundException(name),
            };
        }
        return name switch
        {
            "PlaybackStatus" => new(StatusName(state.Status)),
            "LoopStatus" => new("None"),
            "Rate" => new(1.0),
            "MinimumRate" => new(1.0),
            "MaximumRate" => new(1.0),
            "Shuffle" => new(false),
            "Volume" => new(state.Volume),
            "Metadata" => Variant.FromDict(Metadata(state.Track)),
            "Position" => new((long)(state.Position * MicrosecondsPerSecond)),
            "CanGoNext" => new(state.CanGoNext),
            "CanGoPrevious" => new(state.CanGoPrevious),
            "CanPlay" => new(state.Track is not null),
            "CanPause" => new(state.Track is not null),
            "CanSeek" => new(state.Track is not null),
            "CanControl" => new(true),
            _ => throw new System.Collections.Generic.KeyNotFoundException(name),
        };
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Nulling the field after disposing also makes any later Update store state without
        // sending.
        connection?.Dispose();
        connection = null;
        System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// This list is used by GetAll for the root interface. Each name must appear in the root switch
    /// in Property, or that throw fails the whole GetAll.
    /// </summary>
    private static readonly string[] RootProperties =
    {
        "CanQuit", "CanRaise", "HasTrackList", "Identity", "DesktopEntry",
        "SupportedUriSchemes", "SupportedMimeTypes",
    };

    /// <summary>
    /// This is the GetAll list for the player interface, under the same rule as the root list:
    /// every name must be handled by the player switch in Property.
    /// </summary>
    private static readonly string[] PlayerProperties =
    {
        "PlaybackStatus", "LoopStatus", "Rate", "Shuffle", "Metadata", "Volume",
        "Position", "MinimumRate", "MaximumRate", "CanGoNext", "CanGoPrevious",
        "CanPlay", "CanPause", "CanSeek", "CanControl",
    };

    /// <summary>
    /// Receives every method call sent to ObjectPath and routes it by interface to Properties, Root
    /// or Player.
    /// </summary>
    private sealed class Handler : IMethodHandler
    {
        private readonly MprisService owner;
        public Handler(MprisService owner) => this.owner = owner;

        public string Path => ObjectPath;
        public bool RunMethodHandlerSynchronously(Message message) => true;

        public ValueTask HandleMethodAsync(MethodContext context)
        {
            var request = context.Request;
            try
            {
                switch (request.InterfaceAsString)
                {
                    case PropertiesInterface: Properties(context); break;
                    case RootInterface: Root(context); break;
                    case PlayerInterface: Player(context); break;
                    default: context.ReplyError("org.freedesktop.DBus.Error.UnknownInterface", request.InterfaceAsString ?? string.Empty); break;
                }
            }
            catch (System.Exception e)
            {
                owner.logger.Debug($"MPRIS call {request.InterfaceAsString}.{request.MemberAsString} failed: {e.Message}");
                // ReplySent is checked so that a failure after a reply has already gone out does
                // not send a second, conflicting reply.
                if (!context.ReplySent) context.ReplyError("org.freedesktop.DBus.Error.Failed", e.Message);
            }
            // All work here is synchronous, so a completed ValueTask is returned.
            return default;
        }

        private void Properties(MethodContext context)
        {
            var reader = context.Request.GetBodyReader();
            switch (context.Request.MemberAsString)
            {
                case "Get":
                {
                    string iface = reader.ReadString();
                    string name = reader.ReadString();
                    using var writer = context.CreateReplyWriter("v");
                    writer.WriteVariant(owner.Property(iface, name));
                    context.Reply(writer.CreateMessage());
                    break;
                }
                case "GetAll":
                {
                    string iface = reader.ReadString();
                    // Any interface other than the root one is answered with the player list.
                    string[] names = iface == RootInterface ? RootProperties : PlayerProperties;
                    var all = new Dictionary<string, Variant>();
                    foreach (string name in names) all[name] = owner.Property(iface, name);
                    using var writer = context.CreateReplyWriter("a{sv}");
                    writer.WriteDictionary(all);
                    context.Reply(writer.CreateMessage());
                    break;
                }
                case "Set":
                {
                    // The interface is named and then ignored: there is no property here
                    // a caller could have been meaning to change any other way.
                    string iface = reader.ReadString();
                    string name = reader.ReadString();
                    // Only Volume is acted on, and only when someone subscribes; other names, and
                    // Volume with no subscriber, are still answered with an empty reply and change
                    // nothing.
                    if (name == "Volume" && owner.VolumeRequested is { } set)
                    {
                        set(owner, reader.ReadVariantValue().GetDouble());
                    }
                    using var writer = context.CreateReplyWriter(string.Empty);
                    context.Reply(writer.CreateMessage());
                    break;
                }
                default:
                    context.ReplyError("org.freedesktop.DBus.Error.UnknownMethod", context.Request.MemberAsString ?? string.Empty);
                    break;
            }
        }

        private void Root(MethodContext context)
        {
            switch (context.Request.MemberAsString)
            {
                case "Raise":
                    owner.RaiseRequested?.Invoke(owner, EventArgs.Empty);
                    break;
                case "Quit":
                    owner.QuitRequested?.Invoke(owner, EventArgs.Empty);
                    break;
                default:
                    context.ReplyError("org.freedesktop.DBus.Error.UnknownMethod", context.Request.MemberAsString ?? string.Empty);
                    // Returning here skips Ok, so an unknown method gets only the error reply.
                    return;
            }
            Ok(context);
        }

        private void Player(MethodContext context)
        {
            var reader = context.Request.GetBodyReader();
            switch (context.Request.MemberAsString)
            {
                case "PlayPause": owner.PlayPauseRequested?.Invoke(owner, EventArgs.Empty); break;
                case "Play": owner.PlayRequested?.Invoke(owner, EventArgs.Empty); break;
                case "Pause": owner.PauseRequested?.Invoke(owner, EventArgs.Empty); break;
                case "Stop": owner.StopRequested?.Invoke(owner, EventArgs.Empty); break;
                case "Next": owner.NextRequested?.Invoke(owner, EventArgs.Empty); break;
                case "Previous": owner.PreviousRequested?.Invoke(owner, EventArgs.Empty); break;
                case "Seek":
                    // Seek is relative; SeekRequested is not.
                    owner.SeekRequested?.Invoke(owner, owner.state.Position + reader.ReadInt64() / MicrosecondsPerSecond);
                    break;
                case "SetPosition":
                {
                    // A request addressed at a track that is no longer playing is stale
                    // and must not move the one that is.
                    string path = reader.ReadObjectPath().ToString();
                    double position = reader.ReadInt64() / MicrosecondsPerSecond;
                    // The path is compared with the form TrackPath builds; for track id 12 it must
                    // be /nl/garrorio/lanridor/track/12.
                    if (path == TrackPath(owner.state.Track))
                    {
                        owner.SeekRequested?.Invoke(owner, position);
                    }
                    break;
                }
                // OpenUri is accepted and does nothing, and gets the usual empty reply.
                case "OpenUri":
                    break;
                default:
                    context.ReplyError("org.freedesktop.DBus.Error.UnknownMethod", context.Request.MemberAsString ?? string.Empty);
                    return;
            }
            Ok(context);
        }

        private static void Ok(MethodContext context)
        {
            // Callers that flag no reply expected get none, which avoids sending an unwanted
            // reply.
            if (context.NoReplyExpected) return;
            using var writer = context.CreateReplyWriter(string.Empty);
            context.Reply(writer.CreateMessage());
        }
    }
}
