namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Outcome of starting a drag completion; only Accepted carries a completion key.
/// </summary>
public enum BeginDragCompletionOutcome
{
    Accepted,
    RejectedStaleSession,
    RejectedCurrentSessionEnded,
    RejectedDuplicateReleaseNoOp
}
