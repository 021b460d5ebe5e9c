using System;
using System.Threading.Tasks;

namespace LanriDor.Player.Services;

/// <summary>
/// What the player tells the desktop it is doing, and what the media key / widget buttons / notification
/// can make it do. See <see cref="MprisService"/> for the implementation.
/// </summary>
public interface IMprisService : IDisposable
{
    /// <summary>Fired when something on D-Bus asks for playback to change.</summary>
    event EventHandler? PlayPauseRequested;
    /// <summary>
    /// Separate from PlayPauseRequested because the bus can ask for a set state, so handlers should
    /// set that state rather than toggle.
    /// </summary>
    event EventHandler? PlayRequested;
    event EventHandler? PauseRequested;
    event EventHandler? StopRequested;
    event EventHandler? NextRequested;
    event EventHandler? PreviousRequested;
    event EventHandler<double>? SeekRequested;
    event EventHandler<double>? VolumeRequested;
    /// <summary>
    /// Raise and Quit mirror the MPRIS root interface's methods of the same names.
    /// </summary>
    event EventHandler? RaiseRequested;
    event EventHandler? QuitRequested;

    /// <summary>Start the service on the D-Bus session bus.</summary>
    Task StartAsync();

    /// <summary>Push the player's state to the bus.</summary>
    void Update(MprisState state);
}
