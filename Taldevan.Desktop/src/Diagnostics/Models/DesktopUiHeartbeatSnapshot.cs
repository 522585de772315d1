/*
 * Counts UI heartbeat pulses that were scheduled, acknowledged, failed to dispatch or are still
 * pending, with optional acknowledgement latency and outstanding pulse age.
 */
namespace Taldevan.Desktop.Features.Diagnostics.Models;

internal sealed record DesktopUiHeartbeatSnapshot(
    long ScheduledPulseCount,
    long AcknowledgedPulseCount,
    long DispatchFailureCount,
    int PendingPulseCount,
    long? LastAcknowledgementLatencyMilliseconds,
    long? OutstandingPulseAgeMilliseconds)
{
    /// <summary>
    /// True if any counter is above zero or either timing is set, so an all-zero snapshot with both
    /// timings null counts as no data.
    /// </summary>
    public bool HasData =>
        ScheduledPulseCount > 0 ||
        AcknowledgedPulseCount > 0 ||
        DispatchFailureCount > 0 ||
        PendingPulseCount > 0 ||
        LastAcknowledgementLatencyMilliseconds.HasValue ||
        OutstandingPulseAgeMilliseconds.HasValue;
}
