/*
 * Formats a second count as m:ss, or as h:mm:ss from one hour up; for example, 3725 gives 1:02:05.
 */
using System;

namespace LanriDor.Player.ViewModels;

public static class TimeFormat
{
    public static string Format(double seconds)
    {
        // NaN and negative input both show as 0:00.
        if (double.IsNaN(seconds) || seconds < 0) seconds = 0;
        TimeSpan time = TimeSpan.FromSeconds(seconds);
        return time.TotalHours >= 1
            ? time.ToString(@"h\:mm\:ss")
            : time.ToString(@"m\:ss");
    }
}
