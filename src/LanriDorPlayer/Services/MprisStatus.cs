/*
 * Declares three playback states; Stopped is zero, so it is the enum's default value.
 */
namespace LanriDor.Player.Services;

public enum MprisStatus
{
    Stopped,
    Playing,
    Paused
}
