namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Receives stable convergence and standing recovery requests; false means the request was not
/// accepted.
/// </summary>
public interface IStableConvergenceSink
{
    bool RequestConvergence(StableConvergenceRequest request);

    bool RequestStandingRecovery(StableStandingRecoveryRequest request);
}
