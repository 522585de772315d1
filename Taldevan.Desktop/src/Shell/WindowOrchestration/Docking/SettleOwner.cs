namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Tells whether a provisional snap was actually applied.
/// </summary>
internal enum ProvisionalSnapApplyOutcome
{
    NotApplied,
    Applied
}

/// <summary>
/// App-owned evidence describing how a window arrived at its foreign Avalonia position.
/// External movements are invalidating; matching internal settle completions preserve state.
/// </summary>
public enum SettleOrigin
{
    ExternalProgrammaticMove,
    ScreensChanged,
    SurfaceChanged,
    ModelRecovered,
    MotionSourceActivated,
    InternalProvisionalSnap,
    InternalRollback,
    InternalClamp,
    InternalFailureRecovery,
    InternalSurfaceFollow,
    InternalDescendingTween
}

/// <summary>
/// Why a stable convergence was abandoned, from failure and re-drag to loss of grounding or
/// deactivation.
/// </summary>
public enum StableConvergenceAbortReason
{
    Failed,
    ReDrag,
    Superseded,
    ModelContextChanged,
    MotionSourceChanged,
    TransportReset,
    SurfaceInvalidated,
    GroundingDisabled,
    Deactivated,
    AnimationFailed,
    DesktopBackendFailed,
    MotionMapChanged,
    NoViableBase,
    RendererFailure,
    GeneratorFailure
}

/// <summary>
/// The subset of reasons that lead to stable standing recovery instead of a plain abort.
/// </summary>
public enum StableStandingRecoveryReason
{
    Failed,
    SurfaceInvalidated,
    GroundingDisabled
}

/// <summary>
/// Where a stable standing recovery request came from.
/// </summary>
public enum StableStandingRecoverySourceKind
{
    DragCompletion,
    StableConvergence
}
