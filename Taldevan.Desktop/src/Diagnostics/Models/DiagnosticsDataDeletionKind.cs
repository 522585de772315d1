namespace Taldevan.Desktop.Features.Diagnostics.Models;

/// <summary>
/// Selects which local store a deletion clears: queued telemetry or local diagnostic records.
/// </summary>
public enum DiagnosticsDataDeletionKind
{
    QueuedTelemetry,
    LocalDiagnosticRecords
}
