using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Captures the grounding operation correlation that is current for a renderer target.
/// </summary>
public interface IGroundingOperationCorrelationSource
{
    bool TryCaptureGroundingOperationCorrelation(
        CharacterRendererTarget target,
        out GroundingOperationCorrelation correlation);
}
