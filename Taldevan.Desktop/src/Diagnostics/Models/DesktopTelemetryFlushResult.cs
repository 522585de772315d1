/*
 * Tallies the telemetry items from one flush by outcome, and Empty is the all-zero tally.
 */
namespace Taldevan.Desktop.Features.Diagnostics.Models;

internal sealed record DesktopTelemetryFlushResult(
    int Accepted,
    int Retried,
    int WaitingForAuthentication,
    int Discarded,
    int SkippedForConsent)
{
    public static DesktopTelemetryFlushResult Empty { get; } = new(0, 0, 0, 0, 0);
}
