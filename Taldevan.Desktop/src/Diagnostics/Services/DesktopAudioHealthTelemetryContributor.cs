/*
 * Runs on each periodic process health snapshot and, at most once per export interval, drains the
 * audio health collector and enqueues the resulting batch through the telemetry service. A
 * lock-guarded in-progress flag stops overlapping snapshot callbacks from exporting at the same
 * time. The time of the last successful export gates the interval, measured on the snapshot's own
 * timestamp rather than a separate clock.
 */
using Taldevan.Desktop.Features.Diagnostics.Models;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

internal sealed class DesktopAudioHealthTelemetryContributor : IDesktopHealthSnapshotContributor
{
    internal static readonly TimeSpan DefaultExportInterval = TimeSpan.FromMinutes(1);

    private readonly DesktopTelemetryService _telemetry;
    private readonly DesktopAudioHealthCollector _collector;
    private readonly TimeSpan _exportInterval;
    private readonly object _gate = new();
    private DateTimeOffset? _lastExportAt;
    private bool _exportInProgress;

    internal DesktopAudioHealthTelemetryContributor(
        DesktopTelemetryService telemetry,
        DesktopAudioHealthCollector collector,
        TimeSpan? exportInterval = null)
    {
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _collector = collector ?? throw new ArgumentNullException(nameof(collector));
        _exportInterval = exportInterval ?? DefaultExportInterval;
        // Bounds are inclusive: 15 seconds and 60 seconds are both accepted.
        if (_exportInterval < TimeSpan.FromSeconds(15) ||
            _exportInterval > TimeSpan.FromMinutes(1))
        {
            throw new ArgumentOutOfRangeException(
                nameof(exportInterval),
                "Audio health export interval must be between 15 seconds and one minute.");
        }
    }

    public async Task OnSnapshotAsync(
        DesktopProcessHealthSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!TryBeginExport(snapshot.Timestamp))
        {
            return;
        }

        var audioSnapshot = _collector.Drain();
        if (!audioSnapshot.HasData)
        {
            // An empty drain counts as a completed export, so the next attempt waits a full
            // interval.
            CompleteExport(snapshot.Timestamp, wasEnqueued: true);
            return;
        }

        // Drain has already zeroed the collector, so counts in a batch that is not enqueued, or
        // that throws, are not put back. Only the throttle clock is left unchanged, so the next
        // snapshot tries again with newly gathered data.
        var wasEnqueued = false;
        try
        {
            var result = await _telemetry.EnqueueDiagnosticsAsync(
                    DesktopAudioHealthEventBuilder.Create(snapshot.Timestamp, audioSnapshot),
                    cancellationToken)
                .ConfigureAwait(false);
            wasEnqueued = result.IsEnqueued;
        }
        finally
        {
            CompleteExport(snapshot.Timestamp, wasEnqueued);
        }
    }

    private bool TryBeginExport(DateTimeOffset timestamp)
    {
        lock (_gate)
        {
            if (_exportInProgress)
            {
                return false;
            }

            // With a 60 s interval and a last export at t=0 s, a snapshot at t=45 s is skipped and
            // one at t=60 s exports. A timestamp earlier than the last export, such as after a
            // clock change, is not throttled.
            if (_lastExportAt is { } lastExportAt &&
                timestamp >= lastExportAt &&
                timestamp - lastExportAt < _exportInterval)
            {
                return false;
            }

            _exportInProgress = true;
            return true;
        }
    }

    private void CompleteExport(DateTimeOffset timestamp, bool wasEnqueued)
    {
        lock (_gate)
        {
            _exportInProgress = false;
            // The last-export time advances only on success and never moves backward.
            if (!wasEnqueued ||
                (_lastExportAt is { } lastExportAt && timestamp < lastExportAt))
            {
                return;
            }

            _lastExportAt = timestamp;
        }
    }
}
