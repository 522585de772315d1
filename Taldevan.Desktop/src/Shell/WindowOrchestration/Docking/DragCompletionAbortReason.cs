namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Why a drag completion was abandoned, from a failed release and re-drag to loss of grounding or
/// deactivation.
/// </summary>
public enum DragCompletionAbortReason
{
    ReleaseFailed,
    ReDrag,
    Cancelled,
    AnimationFailed,
    DesktopBackendFailed,
    MotionMapChanged,
    MotionSourceChanged,
    TransportReset,
    SurfaceInvalidated,
    GroundingDisabled,
    Deactivated
}
