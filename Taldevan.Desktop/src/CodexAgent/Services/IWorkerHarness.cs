namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Runs Work sessions and turns on a worker back end and reports what it observes.
/// </summary>
public interface IWorkerHarness
{
    event Action<WorkerHarnessEvent>? EventReceived;

    Task<WorkerSessionStartResult> StartSessionAsync(
        WorkerSessionStartRequest request,
        CancellationToken cancellationToken);

    Task<WorkerTurnStartResult> StartTurnAsync(
        WorkerTurnStartRequest request,
        CancellationToken cancellationToken);

    Task<WorkerSessionResumeResult> ResumeSessionAsync(
        WorkerSessionResumeRequest request,
        CancellationToken cancellationToken);

    Task SteerTurnAsync(
        WorkerTurnSteerRequest request,
        CancellationToken cancellationToken);

    Task InterruptTurnAsync(
        WorkerTurnInterruptRequest request,
        CancellationToken cancellationToken);

    Task<WorkerSessionReadResult> ReadSessionAsync(
        WorkerSessionReadRequest request,
        CancellationToken cancellationToken);
}
