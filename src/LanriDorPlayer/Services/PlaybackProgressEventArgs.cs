using System;

namespace LanriDor.Player.Services;

/// <summary>Where playback is, in seconds; Duration is 0 while the stream has not said how long it is.</summary>
public class PlaybackProgressEventArgs(double position, double duration) : EventArgs
{
    public double Position { get; } = position;
    public double Duration { get; } = duration;
}
