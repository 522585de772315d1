namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>Live re-grab into an independently checked safe stage.</summary>
public sealed record ReDragPostureDockingState(
    GroundingOperationCorrelation Correlation,
    PhysicalDragSession Session,
    PhysicalDragStateStamp DragStateStamp,
    StageProjectionIdentity InheritedProjection)
    : CharacterPostureDockingState(CharacterPostureDockingStateKind.ReDrag);

/// <summary>The safe stage has not proved the ground candidate is still current.</summary>
public sealed record ReDragAwaitingSafeStagePostureDockingState(
    GroundingOperationCorrelation Correlation,
    PhysicalDragSession Session,
    PhysicalDragStateStamp DragStateStamp)
    : CharacterPostureDockingState(CharacterPostureDockingStateKind.ReDragAwaitingSafeStage);
