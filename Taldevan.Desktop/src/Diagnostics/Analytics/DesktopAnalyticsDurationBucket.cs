/*
 * Maps a duration to a coarse analytics label using half-open ranges; negative spans clamp to
 * zero, so -3s gives "lt_1s" and exactly 5s gives "5s_30s".
 */
namespace Taldevan.Desktop.Features.Diagnostics.Analytics;

internal static class DesktopAnalyticsDurationBucket
{
    internal static string From(TimeSpan duration)
    {
        var seconds = Math.Max(0, duration.TotalSeconds);
        if (seconds < 1) return "lt_1s";
        if (seconds < 5) return "1s_5s";
        if (seconds < 30) return "5s_30s";
        if (seconds < 120) return "30s_2m";
        if (seconds < 600) return "2m_10m";
        return "gte_10m";
    }
}
