namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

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
