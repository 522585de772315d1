namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Reports the stage projections observed for queued requests.
/// </summary>
public interface IGroundingStageProjectionObservationSource
{
    event Action<GroundingStageProjectionObservation>? ProjectionObserved;
}
