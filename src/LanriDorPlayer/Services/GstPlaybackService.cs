using System;
using System.Runtime.InteropServices;
using System.Threading;
using Serilog.Core;

namespace LanriDor.Player.Services;

/// <inheritdoc />
/// <remarks>
/// One GStreamer playbin, made once and reused for every track, driven through P/Invoke into the
/// system libraries. A background watcher thread starts GStreamer, then reads the bus and asks for
/// the position; every event is raised from that thread, except PauseChanged and an early Failed,
/// which come from the caller. The pipeline and everything about the loaded track sit behind one
/// lock, and events are raised while holding it, so nothing about a track is reported after Play or
/// Stop has returned. Handlers must therefore be quick and must not wait on another thread that may
/// be calling in here; the view model only posts to the UI thread.
/// </remarks>
public sealed class GstPlaybackService : IPlaybackService
{
    private const string Gst = "libgstreamer-1.0.so.0";
    private const string GObject = "libgobject-2.0.so.0";
    private const string GLib = "libglib-2.0.so.0";

    // GstState
    private const int StateNull = 1;
    private const int StatePaused = 3;
    private const int StatePlaying = 4;
    // GstStateChangeReturn
    private const int StateChangeFailure = 0;
    // GstFormat
    private const int FormatTime = 3;
    // GstSeekFlags: a flushing seek lands at once, an accurate one lands on the asked-for sample
    // rather than the previous key unit, which matters for resuming a track where it was left.
    private const int SeekFlagFlush = 1 << 0;
    private const int SeekFlagAccurate = 1 << 1;
    // GstMessageType bits; only these are taken off the bus, the rest are dropped with it.
    private const int MessageEos = 1 << 0;
    private const int MessageError = 1 << 1;
    private const int MessageWarning = 1 << 2;
    private const int MessageAsyncDone = 1 << 21;
    private const int WatchedMessages = MessageEos | MessageError | MessageWarning | MessageAsyncDone;
    // GType ids of the fundamental types are fixed: the fundamental number shifted left by two.
    private const nint TypeDouble = 15 << 2;
    private const nint TypeString = 16 << 2;
    // A GValue is a GType and two 8-byte words; allocating this much covers 32- and 64-bit layouts.
    private const int GValueSize = 24;
    private const double NanosecondsPerSecond = 1_000_000_000;

    // The bus is read this often, so end of stream and errors show within a few frames.
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(50);
    // Progress goes out this often while a track is loaded.
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(200);
    // How long Dispose waits for the watcher before leaving the native objects to the process exit.
    private static readonly TimeSpan WatcherJoinTimeout = TimeSpan.FromSeconds(2);

    // Where the message type sits inside a GstMessage, worked out from the C layout rather than
    // written as a number, so it holds on 32- and 64-bit alike.
    private static readonly int MessageTypeOffset = (int)Marshal.OffsetOf<MessageHead>(nameof(MessageHead.Type));

    private readonly Logger logger;
    private readonly object gate = new();
    private readonly Thread watcher;
    private readonly ManualResetEventSlim stopping = new(false);
    // Held in a field because GLib keeps only the raw pointer; a collected delegate would crash
    // the streaming thread that calls it.
    private readonly SourceSetupHandler sourceSetup;

    private nint playbin;
    private nint bus;
    private ulong sourceSetupId;
    private Stage stage = Stage.Idle;
    private double startPosition;
    private double volume = 1;
    private volatile bool isPaused;
    // Read by source-setup on whatever thread GStreamer runs it on, which must not take the lock.
    private volatile string? authorization;
    // A Play that came before GStreamer was up; the watcher starts it once it is.
    private PendingPlay? pending;
    // Set when GStreamer could not be started; every Play then reports it.
    private string? unavailable;
    private bool initialised;
    private bool disposed;

    public GstPlaybackService(Logger logger)
    {
        this.logger = logger;
        sourceSetup = OnSourceSetup;
        // Starting GStreamer can take seconds the first time (it builds its plugin registry), so
        // it happens on the watcher rather than on the UI thread that asks for the service.
        watcher = new Thread(Watch) { IsBackground = true, Name = "GStreamer watcher" };
        watcher.Start();
    }

    /// <inheritdoc />
    public event EventHandler<PlaybackProgressEventArgs>? Progress;
    /// <inheritdoc />
    public event EventHandler? TrackEnded;
    /// <inheritdoc />
    public event EventHandler<bool>? PauseChanged;
    /// <inheritdoc />
    public event EventHandler<string?>? Failed;

    /// <summary>Where the loaded track is on its way from the URL to playing.</summary>
    private enum Stage
    {
        /// <summary>Nothing loaded, or stopped, or failed: no events.</summary>
        Idle,
        /// <summary>Going to PAUSED; waiting for the first buffer to reach the sink.</summary>
        Prerolling,
        /// <summary>Prerolled, and seeking to the start position.</summary>
        Seeking,
        /// <summary>Playing or paused, with progress going out.</summary>
        Ready,
        /// <summary>Ran to the end; TrackEnded has been raised.</summary>
        Ended,
    }

    private sealed record PendingPlay(string Url, double StartPosition, string? Authorization);

    /// <inheritdoc />
    public bool IsPaused => isPaused;

    /// <inheritdoc />
    public void Play(string url, double startPosition = 0, string? authorization = null, bool paused = false)
    {
        lock (gate)
        {
            if (disposed) return;
            SetPaused(paused);
            if (unavailable is not null)
            {
                Failed?.Invoke(this, unavailable);
                return;
            }
            if (!initialised)
            {
                // The watcher picks this up as soon as GStreamer is ready; a later Play replaces it.
                pending = new PendingPlay(url, startPosition, authorization);
                return;
            }
            Load(url, startPosition, authorization);
        }
    }

    /// <inheritdoc />
    public void TogglePause()
    {
        lock (gate)
        {
            if (disposed) return;
            SetPaused(!isPaused);
            // While prerolling or seeking the new state is only remembered; the watcher acts on it
            // once the track is ready.
            if (stage is Stage.Ready or Stage.Ended)
                SetState(isPaused ? StatePaused : StatePlaying);
        }
    }

    /// <inheritdoc />
    public void Stop()
    {
        lock (gate)
        {
            if (disposed) return;
            pending = null;
            isPaused = false;
            StopPipeline();
        }
    }

    /// <inheritdoc />
    public void Seek(double seconds)
    {
        lock (gate)
        {
            if (disposed) return;
            seconds = Math.Max(0, seconds);
            switch (stage)
            {
                case Stage.Prerolling:
                    // Not seekable yet; the seek after preroll goes here instead.
                    startPosition = seconds;
                    break;
                case Stage.Seeking:
                case Stage.Ready:
                case Stage.Ended:
                    if (SeekTo(seconds) && stage == Stage.Ended)
                    {
                        // A flushing seek sets the stream running again from the new place.
                        stage = Stage.Ready;
                    }
                    break;
            }
            if (pending is not null) pending = pending with { StartPosition = seconds };
        }
    }

    /// <inheritdoc />
    public void SetVolume(double percent)
    {
        lock (gate)
        {
            // Linear: playbin's volume runs from 0 to 1 for 0 to 100 %. Kept for the next playbin
            // when GStreamer is not up yet.
            volume = Math.Clamp(percent, 0, 100) / 100;
            if (playbin != 0) SetDoubleProperty(playbin, "volume", volume);
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            pending = null;
            StopPipeline();
        }
        stopping.Set();
        // The watcher may be the one disposing, from inside an event handler; it cannot wait for
        // itself, and it stops on its own once it sees disposed.
        if (Thread.CurrentThread != watcher && !watcher.Join(WatcherJoinTimeout))
        {
            logger.Warning("The GStreamer watcher did not stop in time, so the pipeline is left for the process exit to free.");
            return;
        }
        lock (gate)
        {
            FreePipeline();
        }
    }

    /// <summary>
    /// The watcher thread: starts GStreamer, then reads the bus and sends progress until disposed.
    /// </summary>
    private void Watch()
    {
        if (!Initialise()) return;
        var nextProgress = DateTime.UtcNow;
        while (!stopping.IsSet)
        {
            lock (gate)
            {
                if (disposed) break;
                DrainBus();
                if (DateTime.UtcNow >= nextProgress)
                {
                    nextProgress = DateTime.UtcNow + ProgressInterval;
                    ReportProgress();
                }
            }
            stopping.Wait(PollInterval);
        }
    }

    /// <summary>
    /// Starts GStreamer and makes the playbin. A missing library is reported, not thrown, so the
    /// player still runs, just without sound.
    /// </summary>
    private bool Initialise()
    {
        // The short text goes to the screen through Failed; the log gets the loader's own words.
        string? failure = null;
        try
        {
            if (!gst_init_check(0, 0, out var error))
                failure = "GStreamer could not be started: " + TakeErrorMessage(error);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            logger.Error($"GStreamer could not be loaded: {e.Message}");
            failure = "GStreamer is not installed, so nothing can be played.";
        }

        lock (gate)
        {
            if (disposed) return false;
            if (failure is null)
            {
                try
                {
                    failure = CreatePipeline();
                }
                catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
                {
                    logger.Error($"GStreamer's libraries could not be used: {e.Message}");
                    failure = "GStreamer's libraries are incomplete, so nothing can be played.";
                }
            }
            if (failure is not null)
            {
                logger.Error(failure);
                unavailable = failure;
                // A Play that was waiting learns now that it never will.
                if (pending is not null)
                {
                    pending = null;
                    Failed?.Invoke(this, failure);
                }
                return false;
            }

            initialised = true;
            logger.Information("GStreamer is up.");
            if (pending is { } play)
            {
                pending = null;
                Load(play.Url, play.StartPosition, play.Authorization);
            }
            return true;
        }
    }

    /// <summary>Makes the playbin and takes its bus; returns why not, or null.</summary>
    private string? CreatePipeline()
    {
        playbin = gst_element_factory_make("playbin", "lanridor-player");
        if (playbin == 0)
            return "GStreamer has no playbin; gstreamer1.0-plugins-base is needed to play anything.";
        bus = gst_element_get_bus(playbin);
        // The audio sink is left to playbin, which uses autoaudiosink; with no audio device that
        // falls back to a fake sink, so tracks still run their course.
        sourceSetupId = GObjectInterop.SignalConnectData(playbin, "source-setup", Marshal.GetFunctionPointerForDelegate(sourceSetup), 0, 0, 0);
        SetDoubleProperty(playbin, "volume", volume);
        return null;
    }

    /// <summary>
    /// Drops what was playing and starts on <paramref name="url"/>: to PAUSED now, and the rest
    /// (seek, then PLAYING) when the watcher sees the preroll finish. Called holding the lock.
    /// </summary>
    private void Load(string url, double start, string? auth)
    {
        // Going to NULL also empties the bus, so nothing from the old track is read after this.
        SetState(StateNull);
        authorization = string.IsNullOrEmpty(auth) ? null : auth;
        startPosition = Math.Max(0, start);
        SetStringProperty(playbin, "uri", url);
        stage = Stage.Prerolling;
        logger.Debug($"Loading {url} from {startPosition:0.#} s{(isPaused ? ", paused" : string.Empty)}.");
        // This returns at once (ASYNC); an error on the way reaches the bus and is reported from
        // there.
        if (gst_element_set_state(playbin, StatePaused) == StateChangeFailure)
            logger.Warning($"GStreamer refused to load {url}.");
    }

    /// <summary>Takes every waiting message off the bus and acts on it. Called holding the lock.</summary>
    private void DrainBus()
    {
        if (bus == 0) return;
        nint message;
        while (!disposed && (message = gst_bus_pop_filtered(bus, WatchedMessages)) != 0)
        {
            try
            {
                Handle(message);
            }
            finally
            {
                gst_mini_object_unref(message);
            }
        }
    }

    private void Handle(nint message)
    {
        switch (Marshal.ReadInt32(message, MessageTypeOffset))
        {
            case MessageEos:
                if (stage == Stage.Idle) return;
                stage = Stage.Ended;
                TrackEnded?.Invoke(this, EventArgs.Empty);
                break;

            case MessageError:
            {
                gst_message_parse_error(message, out var error, out var debug);
                var text = TakeErrorMessage(error);
                logger.Error($"Playback failed: {text} ({TakeString(debug)})");
                if (stage == Stage.Idle) return;
                // Back to NULL so the failed track holds no device or connection, and sends nothing
                // more.
                StopPipeline();
                Failed?.Invoke(this, text);
                break;
            }

            case MessageWarning:
            {
                // Warnings do not stop playback; with no sound server the sink says so here and goes on.
                gst_message_parse_warning(message, out var error, out var debug);
                logger.Warning($"GStreamer: {TakeErrorMessage(error)} ({TakeString(debug)})");
                break;
            }

            case MessageAsyncDone:
                OnAsyncDone();
                break;
        }
    }

    /// <summary>
    /// A state change or seek has finished: after preroll comes the seek to the start position,
    /// and after that playing, unless paused.
    /// </summary>
    private void OnAsyncDone()
    {
        if (stage == Stage.Prerolling)
        {
            if (startPosition > 0 && SeekTo(startPosition))
            {
                stage = Stage.Seeking;
                return;
            }
            Ready();
        }
        else if (stage == Stage.Seeking)
        {
            Ready();
        }
    }

    private void Ready()
    {
        stage = Stage.Ready;
        if (!isPaused) SetState(StatePlaying);
        // Sent at once, so the duration is known without waiting for the next tick.
        ReportProgress();
    }

    /// <summary>Sends where the track is. Called holding the lock.</summary>
    private void ReportProgress()
    {
        if (stage != Stage.Ready || playbin == 0) return;
        if (!gst_element_query_position(playbin, FormatTime, out var position)) return;
        // A stream that has not said how long it is answers no, or -1.
        var duration = gst_element_query_duration(playbin, FormatTime, out var length) && length > 0
            ? length / NanosecondsPerSecond
            : 0;
        Progress?.Invoke(this, new PlaybackProgressEventArgs(Math.Max(0, position / NanosecondsPerSecond), duration));
    }

    private bool SeekTo(double seconds)
    {
        var target = (long)(seconds * NanosecondsPerSecond);
        if (gst_element_seek_simple(playbin, FormatTime, SeekFlagFlush | SeekFlagAccurate, target)) return true;
        // A server that ignores Range requests makes the stream unseekable; it plays on from where it is.
        logger.Warning($"Could not seek to {seconds:0.#} s; the stream may not be seekable.");
        return false;
    }

    /// <summary>Sets the new paused state, saying so when it changed. Called holding the lock.</summary>
    private void SetPaused(bool paused)
    {
        if (isPaused == paused) return;
        isPaused = paused;
        PauseChanged?.Invoke(this, paused);
    }

    private void SetState(int state)
    {
        if (playbin != 0) gst_element_set_state(playbin, state);
    }

    /// <summary>To NULL, with nothing more reported. Called holding the lock.</summary>
    private void StopPipeline()
    {
        SetState(StateNull);
        stage = Stage.Idle;
        authorization = null;
    }

    /// <summary>Releases the playbin and its bus. Called holding the lock, after the watcher has stopped.</summary>
    private void FreePipeline()
    {
        if (playbin == 0) return;
        // Disconnected first, so nothing calls the delegate once this object may be collected.
        if (sourceSetupId != 0) g_signal_handler_disconnect(playbin, sourceSetupId);
        if (bus != 0) gst_object_unref(bus);
        gst_object_unref(playbin);
        bus = 0;
        playbin = 0;
        sourceSetupId = 0;
    }

    /// <summary>
    /// playbin's source-setup: hands the session's Authorization header to an HTTP source. Runs on a
    /// GStreamer thread, so it reads only the volatile field and must not throw.
    /// </summary>
    private void OnSourceSetup(nint element, nint source, nint userData)
    {
        try
        {
            var auth = authorization;
            if (auth is null || source == 0) return;
            // G_OBJECT_GET_CLASS: the class pointer is the first field of every GObject. A file://
            // source has no extra-headers, and setting a missing property only logs a warning.
            var klass = Marshal.ReadIntPtr(source);
            if (g_object_class_find_property(klass, "extra-headers") == 0) return;

            var headers = gst_structure_new_empty("extra-headers");
            var field = NewGValue(TypeString);
            try
            {
                g_value_set_string(field, auth);
                // Copies the value, so the string GValue is freed below as usual.
                gst_structure_set_value(headers, "Authorization", field);
            }
            finally
            {
                FreeGValue(field);
            }

            var boxed = NewGValue(gst_structure_get_type());
            try
            {
                // The GValue takes the structure and frees it on unset; the source keeps a copy.
                g_value_take_boxed(boxed, headers);
                GObjectInterop.SetProperty(source, "extra-headers", boxed);
            }
            finally
            {
                FreeGValue(boxed);
            }
        }
        catch (Exception e)
        {
            logger.Error($"Could not pass the Authorization header to the stream: {e.Message}");
        }
    }

    private static void SetDoubleProperty(nint instance, string name, double value)
    {
        var gvalue = NewGValue(TypeDouble);
        try
        {
            g_value_set_double(gvalue, value);
            GObjectInterop.SetProperty(instance, name, gvalue);
        }
        finally
        {
            FreeGValue(gvalue);
        }
    }

    private static void SetStringProperty(nint instance, string name, string value)
    {
        var gvalue = NewGValue(TypeString);
        try
        {
            g_value_set_string(gvalue, value);
            GObjectInterop.SetProperty(instance, name, gvalue);
        }
        finally
        {
            FreeGValue(gvalue);
        }
    }

    /// <summary>A zeroed GValue initialised to <paramref name="type"/>; g_value_init refuses one that is not zeroed.</summary>
    private static nint NewGValue(nint type)
    {
        var gvalue = Marshal.AllocHGlobal(GValueSize);
        for (var offset = 0; offset < GValueSize; offset += sizeof(long))
            Marshal.WriteInt64(gvalue, offset, 0);
        g_value_init(gvalue, type);
        return gvalue;
    }

    private static void FreeGValue(nint gvalue)
    {
        g_value_unset(gvalue);
        Marshal.FreeHGlobal(gvalue);
    }

    /// <summary>The message of a GError, which is then freed.</summary>
    private static string TakeErrorMessage(nint error)
    {
        if (error == 0) return "no reason given";
        var message = Marshal.PtrToStructure<GError>(error).Message;
        var text = Marshal.PtrToStringUTF8(message) ?? "no reason given";
        g_error_free(error);
        return text;
    }

    /// <summary>A GLib-allocated string, which is then freed.</summary>
    private static string TakeString(nint text)
    {
        if (text == 0) return "no details";
        var value = Marshal.PtrToStringUTF8(text) ?? string.Empty;
        g_free(text);
        return value;
    }

    /// <summary>The start of a GstMessage: its GstMiniObject header, then the message type.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MessageHead
    {
        public nint MiniObjectType;
        public int RefCount;
        public int LockState;
        public uint Flags;
        public nint Copy;
        public nint Dispose;
        public nint Free;
        public uint PrivUint;
        public nint PrivPointer;
        public int Type;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct GError
    {
        public uint Domain;
        public int Code;
        public nint Message;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SourceSetupHandler(nint element, nint source, nint userData);

    [DllImport(Gst)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool gst_init_check(nint argc, nint argv, out nint error);

    [DllImport(Gst)]
    private static extern nint gst_element_factory_make([MarshalAs(UnmanagedType.LPUTF8Str)] string factoryName, [MarshalAs(UnmanagedType.LPUTF8Str)] string? name);

    [DllImport(Gst)]
    private static extern int gst_element_set_state(nint element, int state);

    [DllImport(Gst)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool gst_element_query_position(nint element, int format, out long position);

    [DllImport(Gst)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool gst_element_query_duration(nint element, int format, out long duration);

    [DllImport(Gst)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool gst_element_seek_simple(nint element, int format, int seekFlags, long position);

    [DllImport(Gst)]
    private static extern nint gst_element_get_bus(nint element);

    [DllImport(Gst)]
    private static extern nint gst_bus_pop_filtered(nint bus, int types);

    [DllImport(Gst)]
    private static extern void gst_message_parse_error(nint message, out nint error, out nint debug);

    [DllImport(Gst)]
    private static extern void gst_message_parse_warning(nint message, out nint error, out nint debug);

    // gst_message_unref is an inline in the headers; the exported mini-object call does the same.
    [DllImport(Gst)]
    private static extern void gst_mini_object_unref(nint miniObject);

    [DllImport(Gst)]
    private static extern void gst_object_unref(nint gstObject);

    [DllImport(Gst)]
    private static extern nint gst_structure_get_type();

    [DllImport(Gst)]
    private static extern nint gst_structure_new_empty([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(Gst)]
    private static extern void gst_structure_set_value(nint structure, [MarshalAs(UnmanagedType.LPUTF8Str)] string field, nint value);

    [DllImport(GObject)]
    private static extern nint g_object_class_find_property(nint objectClass, [MarshalAs(UnmanagedType.LPUTF8Str)] string propertyName);

    [DllImport(GObject)]
    private static extern void g_signal_handler_disconnect(nint instance, ulong handlerId);

    [DllImport(GObject)]
    private static extern nint g_value_init(nint value, nint type);

    [DllImport(GObject)]
    private static extern void g_value_unset(nint value);

    [DllImport(GObject)]
    private static extern void g_value_set_double(nint value, double number);

    [DllImport(GObject)]
    private static extern void g_value_set_string(nint value, [MarshalAs(UnmanagedType.LPUTF8Str)] string text);

    [DllImport(GObject)]
    private static extern void g_value_take_boxed(nint value, nint boxed);

    [DllImport(GLib)]
    private static extern void g_error_free(nint error);

    [DllImport(GLib)]
    private static extern void g_free(nint memory);
}
