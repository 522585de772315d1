/*
 * Defines the phases of a physical drag, the outcomes of a release request, and the two signals
 * that can end one.
 */
namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

public enum PhysicalDragPhase
{
    Inactive,
    PhysicalDragActive,
    ReleasePreparing,
    ReleaseExecuting,
    SuccessorLoading
}

public enum PhysicalDragReleaseOutcome
{
    Accepted,
    RejectedStaleSession,
    RejectedCaptureInactive,
    RejectedDuplicateReleaseNoOp
}

public enum PhysicalDragReleaseSignal
{
    Release,
    NativeCaptureLost
}
