namespace Taldevan.Desktop.Features.Diagnostics.Services;

/// <summary>
/// Only Persisted counts as enqueued; NotPersisted and SkippedNoAccountScope both report
/// SkippedNoWorkspace.
/// </summary>
internal enum DesktopTelemetryPersistenceDisposition
{
    NotPersisted,
    Persisted,
    SkippedNoAccountScope,
    SkippedStoreFull
}
