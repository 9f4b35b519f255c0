/*
 * Formats a time span as its two largest whole units, such as days and hours, or as seconds alone
 * when it is under a minute.
 */
namespace Cerberus.Components.Sessions;

/// <summary>Short human durations: "45s", "12m 5s", "3h 20m", "2d 4h".</summary>
public static class SessionDuration
{
    public static string Format(TimeSpan span)
    {
        // A negative span prints as "0s".
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        if (span.TotalDays >= 1) return $"{(int)span.TotalDays}d {span.Hours}h";
        // For example, 90 minutes gives "1h 30m".
        if (span.TotalHours >= 1) return $"{(int)span.TotalHours}h {span.Minutes}m";
        if (span.TotalMinutes >= 1) return $"{span.Minutes}m {span.Seconds}s";
        return $"{span.Seconds}s";
    }
}
