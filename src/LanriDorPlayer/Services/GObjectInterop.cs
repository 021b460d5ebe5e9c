/*
 * Binds two GObject C functions from libgobject-2.0 through P/Invoke, passing strings as ANSI: one
 * connects a signal handler given as a pointer, the other sets a named property.
 */
using System.Runtime.InteropServices;

namespace LanriDor.Player.Services;

internal static class GObjectInterop
{
    [DllImport("libgobject-2.0.so.0", EntryPoint = "g_signal_connect_data", CharSet = CharSet.Ansi)]
    public static extern ulong SignalConnectData(nint instance, string detailedSignal, nint handler, nint data, nint destroyData, int connectFlags);

    [DllImport("libgobject-2.0.so.0", EntryPoint = "g_object_set_property", CharSet = CharSet.Ansi)]
    public static extern void SetProperty(nint instance, string propertyName, nint value);
}
