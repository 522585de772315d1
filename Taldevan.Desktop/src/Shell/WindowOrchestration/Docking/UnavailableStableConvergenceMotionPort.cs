namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

internal sealed class UnavailableStableConvergenceMotionPort : IStableConvergenceMotionPort
{
    internal static UnavailableStableConvergenceMotionPort Instance { get; } = new();

    private UnavailableStableConvergenceMotionPort() { }

    /// <summary>
    /// The empty accessors discard handlers, so subscribing keeps no references and the event never
    /// fires.
    /// </summary>
    public event Action<Taldevan.Desktop.Features.CharacterRenderer.Services.CharacterRendererTarget, StableConvergenceKey, StableConvergencePlan>? StableConvergenceCommitted { add { } remove { } }
    public event Action<Taldevan.Desktop.Features.CharacterRenderer.Services.CharacterRendererTarget, StableConvergenceKey, StableConvergencePlan, StableConvergenceAbortReason>? StableConvergenceAborted { add { } remove { } }
    /// <summary>
    /// A null key tells the caller that no convergence started.
    /// </summary>
    public StableConvergenceKey? BeginStableConvergence(Taldevan.Desktop.Features.CharacterRenderer.Services.CharacterRendererTarget target, long expectedGeneration, SettleOrigin origin) => null;
    /// <summary>
    /// Reports failure for any key and plan, including keys issued by other ports.
    /// </summary>
    public bool CompleteStableConvergence(Taldevan.Desktop.Features.CharacterRenderer.Services.CharacterRendererTarget target, StableConvergenceKey key, StableConvergencePlan plan) => false;
    public bool AbortStableConvergence(Taldevan.Desktop.Features.CharacterRenderer.Services.CharacterRendererTarget target, StableConvergenceKey key, StableConvergenceAbortReason reason) => false;
}
