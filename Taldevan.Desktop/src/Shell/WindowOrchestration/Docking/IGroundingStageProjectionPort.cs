namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Queues stage grounding projections; a null revision means the projection was not queued.
/// </summary>
public interface IGroundingStageProjectionPort
{
    long? QueueProjection(GroundingStageProjectionRequest request);
}
