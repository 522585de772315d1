namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Why a stage projection was requested: to check a landing candidate, or to reach the safe stage.
/// </summary>
public enum GroundingStageProjectionPurpose
{
    Candidate,
    SafeStage
}
