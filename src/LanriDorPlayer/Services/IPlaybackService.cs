using System;

namespace LanriDor.Player.Services;

/// <summary>
/// Plays the stream the API serves, behind an interface so the player can be driven without an audio
/// device or a library to stream from.
/// </summary>
public interface IPlaybackService : IDisposable
{
    /// <summary>Fires as playback progresses.</summary>
    event EventHandler<PlaybackProgressEventArgs>? Progress;

    /// <summary>Fires when the stream runs to its end.</summary>
    event EventHandler? TrackEnded;

    /// <summary>Fires when the paused state changed, with whether playback is now paused</summary>
    event EventHandler<bool>? PauseChanged;

    /// <summary>
    /// The argument is a message and may be null, so handlers need their own fallback text.
    /// </summary>
    event EventHandler<string?>? Failed;

    /// <summary>Whether playback is paused.</summary>
    bool IsPaused { get; }

    /// <summary>
    /// Start playing <paramref name="url"/>, after discarding whatever was playing.
    /// </summary>
    void Play(string url, double startPosition = 0, string? authorization = null, bool paused = false);

    /// <summary>
    /// Flips the state that IsPaused reports.
    /// </summary>
    void TogglePause();
    void Stop();

    /// <summary>
    /// Seconds from the start of the track.
    /// </summary>
    void Seek(double seconds);

    /// <summary>0 to 100.</summary>
    void SetVolume(double percent);
}
