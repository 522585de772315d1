namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Phase of one in-flight physical drag.
/// </summary>
public enum PhysicalDragPhase
{
    /// <summary>No mouse-down has been observed and no drag session is active.</summary>
    Idle,

    /// <summary>Mouse-down was observed, but movement has not yet exited the start suppression zone.</summary>
    DownObserved,

    /// <summary>Native movement is currently owned by the user's active drag.</summary>
    NativeDragging,

    /// <summary>App-side handoff cancellation is in flight; old native drag data is obsolete.</summary>
    AppCancelPending,

    /// <summary>Window and native geometry are settling after the app-side drag handler has returned.</summary>
    NativeFollowUp,

    /// <summary>Mouse-up observed; final stability is still being checked.</summary>
    MouseUpObserved,

    /// <summary>The drag has finished and terminal state can be recorded.</summary>
    SettleCompleted
}

/// <summary>
/// One WebView-local drag attempt.
/// </summary>
public readonly record struct PhysicalDragSession(
    /// <summary>Monotonically increasing native drag generation.</summary>
    int GenerationId,

    /// <summary>Session token associated with this drag attempt.</summary>
    string CrossWindowSessionToken);

/// <summary>
/// Result of starting a new native drag, with any previous session it displaced.
/// </summary>
public readonly record struct PhysicalDragStartResult(
    /// <summary>The newly active WebView-local session.</summary>
    PhysicalDragSession Session,

    /// <summary>Previously active attempt-scoped session, when a new WebView-local start overwrote one.</summary>
    PhysicalDragSession? DisplacedSession,

    /// <summary>Phase that was replaced together with DisplacedSession.</summary>
    PhysicalDragPhase DisplacedPhase);
