/*
 * Sends agent health metrics from the process heartbeat, at most once per export interval. Each
 * heartbeat snapshot captures the agent's health. An export starts only if none is running and the
 * interval since the last successful enqueue has passed; it then builds a diagnostics batch and
 * enqueues it. A lock guards an in-progress flag and the last-export time, which are shared
 * between starting and finishing an export, so overlapping heartbeats skip rather than pile up.
 */
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Diagnostics.Models;
using Taldevan.Desktop.Features.Diagnostics.Services;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>Emits privacy-preserving metrics while the existing heartbeat is active.</summary>
internal sealed class AgentHealthTelemetryContributor : IDesktopHealthSnapshotContributor
{
    /// <summary>Default heartbeat-driven export cadence.</summary>
    internal static readonly TimeSpan DefaultExportInterval = TimeSpan.FromMinutes(1);

    private readonly DesktopTelemetryService _telemetry;
    private readonly IAgentHealthSnapshotSource _source;
    private readonly TimeSpan _exportInterval;
    private readonly object _gate = new();
    /// <summary>
    /// This advances only when the batch was actually enqueued, so a refused or failed enqueue lets
    /// the next heartbeat try again.
    /// </summary>
    private DateTimeOffset? _lastExportAt;
    private bool _exportInProgress;

    internal AgentHealthTelemetryContributor(
        DesktopTelemetryService telemetry,
        IAgentHealthSnapshotSource source,
        TimeSpan? exportInterval = null)
    {
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _exportInterval = exportInterval ?? DefaultExportInterval;
        // Both bounds are inclusive: 15 seconds and the one-minute default pass, while 10 seconds
        // or 2 minutes throw.
        if (_exportInterval < TimeSpan.FromSeconds(15) || _exportInterval > TimeSpan.FromMinutes(1))
            throw new ArgumentOutOfRangeException(nameof(exportInterval), "Agent health export interval must be between 15 seconds and one minute.");
    }

    public async Task OnSnapshotAsync(DesktopProcessHealthSnapshot snapshot, CancellationToken cancellationToken)
    {
        // Agent health capture failures must never affect the heartbeat.
        AgentHealthSnapshot? health;
        try { health = _source.CaptureHealthSnapshot(snapshot.Timestamp); }
        catch { return; }
        // The throttle is checked only after a non-null capture, so an empty capture never claims
        // the in-progress flag.
        if (health is null || !TryBeginExport(snapshot.Timestamp)) return;
        var wasEnqueued = false;
        try
        {
            var result = await _telemetry.EnqueueDiagnosticsAsync(
                AgentHealthTelemetryEventFactory.Create(health), cancellationToken).ConfigureAwait(false);
            wasEnqueued = result.IsEnqueued;
        }
        finally { CompleteExport(snapshot.Timestamp, wasEnqueued); }
    }

    private bool TryBeginExport(DateTimeOffset timestamp)
    {
        lock (_gate)
        {
            if (_exportInProgress) return false;
            // With a 60s interval and the last export at 12:00:00, a snapshot at 12:00:30 is
            // skipped and one at 12:01:00 exports. A timestamp earlier than the previous export is
            // not throttled.
            if (_lastExportAt is { } previous && timestamp >= previous && timestamp - previous < _exportInterval) return false;
            _exportInProgress = true;
            return true;
        }
    }

    private void CompleteExport(DateTimeOffset timestamp, bool wasEnqueued)
    {
        lock (_gate)
        {
            _exportInProgress = false;
            if (wasEnqueued) _lastExportAt = timestamp;
        }
    }
}
