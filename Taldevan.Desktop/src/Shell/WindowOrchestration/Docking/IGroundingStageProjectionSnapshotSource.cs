using System.Diagnostics.CodeAnalysis;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Gives the current stage projection for an exact correlation and projection context.
/// </summary>
public interface IGroundingStageProjectionSnapshotSource
{
    bool TryCaptureCurrentProjection(
        GroundingOperationCorrelation correlation,
        StageGroundingProjectionContext projectionContext,
        [NotNullWhen(true)] out StageGroundingProjection? projection);
}
