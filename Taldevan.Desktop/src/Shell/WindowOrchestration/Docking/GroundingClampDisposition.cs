namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Posture a grounding clamp was computed for.
/// </summary>
public enum GroundingClampDisposition
{
    ProvisionalLanding,
    Seated,
    FailurePositionHold
}
