namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Reports why a clip plan could not be created; None is reported only on success.
/// </summary>
internal enum MotionCalibratedWindowClipPlanFailure
{
    None = 0,
    InvalidDesiredPresentationFrame,
    InvalidOwnerScreenBounds,
    RenderSurfaceLargerThanOwner,
    ContactOutsideRenderSurface,
    ContactOutsideOwner,
    ContactInvariantMismatch,
    NoVisibleContent,
    ArithmeticOverflow
}
