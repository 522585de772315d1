using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Motion side of a stable convergence: begin yields a key or null, complete and abort report
/// whether the key was still current.
/// </summary>
public interface IStableConvergenceMotionPort
{
    event Action<CharacterRendererTarget, StableConvergenceKey, StableConvergencePlan>? StableConvergenceCommitted;

    event Action<CharacterRendererTarget, StableConvergenceKey, StableConvergencePlan, StableConvergenceAbortReason>? StableConvergenceAborted;

    StableConvergenceKey? BeginStableConvergence(CharacterRendererTarget target, long expectedGeneration, SettleOrigin origin);

    bool CompleteStableConvergence(CharacterRendererTarget target, StableConvergenceKey key, StableConvergencePlan plan);

    bool AbortStableConvergence(CharacterRendererTarget target, StableConvergenceKey key, StableConvergenceAbortReason reason);
}
