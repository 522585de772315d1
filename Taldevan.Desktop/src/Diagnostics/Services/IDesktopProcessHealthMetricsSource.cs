namespace Taldevan.Desktop.Features.Diagnostics.Services;

internal interface IDesktopProcessHealthMetricsSource
{
    /// <summary>
    /// Ticks per second of the MonotonicTimestamp values Capture returns.
    /// </summary>
    long MonotonicTimestampFrequency { get; }

    DesktopProcessHealthRawMetrics Capture();
}
