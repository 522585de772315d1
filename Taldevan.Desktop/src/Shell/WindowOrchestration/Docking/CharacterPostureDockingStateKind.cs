namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Kind of a docking posture state; each state record fixes its own kind.
/// </summary>
public enum CharacterPostureDockingStateKind
{
    Free,
    LandingPending,
    Seated,
    FailurePositionHold,
    ReDrag,
    ReDragAwaitingSafeStage
}
