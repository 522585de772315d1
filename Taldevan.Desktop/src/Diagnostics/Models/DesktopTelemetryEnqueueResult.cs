namespace Taldevan.Desktop.Features.Diagnostics.Models;

/// <summary>
/// Observable outcome of one post-commit publication request.
/// </summary>
internal enum DesktopTelemetryEnqueueDisposition
{
    /// <summary>
    /// The event wrote a valid versioned NDJSON file to its private buffer.
    /// </summary>
    Enqueued,

    /// <summary>
    /// The event was intentionally disabled; no file or network activity occurred.
    /// </summary>
    SkippedDisabled,

    /// <summary>
    /// The local store is over its temporary cap; no network occurred and the event was discarded.
    /// </summary>
    SkippedStoreFull,

    /// <summary>
    /// The payload failed the schema or public-safety guard; no NDJSON line was durably written.
    /// </summary>
    Rejected,

    /// <summary>
    /// The manager has no durable telemetry workspace configured.
    /// </summary>
    SkippedNoWorkspace,

    /// <summary>
    /// A new write was refused because new evidence has halted automatic upload.
    /// </summary>
    SkippedBlocked
}

/// <param name="ValidationFailure">Public-safe mechanical reason only; no payload text.</param>
internal sealed record DesktopTelemetryEnqueueResult(
    DesktopTelemetryEnqueueDisposition Disposition,
    DesktopTelemetryPayloadValidationFailure ValidationFailure = DesktopTelemetryPayloadValidationFailure.None)
{
    /// <summary>
    /// True only for Enqueued; every Skipped disposition and Rejected yield false, so callers
    /// testing this cannot tell a disabled event from a full store or a schema rejection and must
    /// read Disposition for that. ValidationFailure stays None unless a validation guard set it.
    /// </summary>
    public bool IsEnqueued => Disposition is DesktopTelemetryEnqueueDisposition.Enqueued;
}
