/*
 * Adapts the two process manager types to IAcpProcessManager by capturing each manager's members
 * as delegates, so callers can start, stop, health-check and dispose either one through a single
 * interface. The StatusChanged accessors forward handler additions and removals to the wrapped
 * manager's own event. The adapter therefore keeps no handler list or other state of its own.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Services;

internal sealed class AcpProcessManagerAdapter : IAcpProcessManager
{
    /// <summary>
    /// Each delegate field is bound once by a From overload and is called unchanged by the matching
    /// interface member.
    /// </summary>
    private readonly Func<CancellationToken, Task<AcpStdioConnection>> _startAsync;
    private readonly Action _stop;
    private readonly Func<DateTimeOffset, Models.AgentChildProcessHealthSnapshot> _captureHealthSnapshot;
    private readonly Func<ValueTask> _disposeAsync;
    private readonly Action<Action<string>> _subscribe;
    private readonly Action<Action<string>> _unsubscribe;

    private AcpProcessManagerAdapter(
        Func<CancellationToken, Task<AcpStdioConnection>> startAsync,
        Action stop,
        Func<DateTimeOffset, Models.AgentChildProcessHealthSnapshot> captureHealthSnapshot,
        Func<ValueTask> disposeAsync,
        Action<Action<string>> subscribe,
        Action<Action<string>> unsubscribe)
    {
        _startAsync = startAsync;
        _stop = stop;
        _captureHealthSnapshot = captureHealthSnapshot;
        _disposeAsync = disposeAsync;
        _subscribe = subscribe;
        _unsubscribe = unsubscribe;
    }

    /// <summary>
    /// The custom accessors route subscriptions to the wrapped manager. Null handlers are ignored,
    /// so the subscribe and unsubscribe delegates never receive null.
    /// </summary>
    public event Action<string>? StatusChanged
    {
        add
        {
            if (value is not null)
            {
                _subscribe(value);
            }
        }
        remove
        {
            if (value is not null)
            {
                _unsubscribe(value);
            }
        }
    }

    public Task<AcpStdioConnection> StartAsync(CancellationToken cancellationToken)
        => _startAsync(cancellationToken);

    public void Stop() => _stop();

    public Models.AgentChildProcessHealthSnapshot CaptureHealthSnapshot(DateTimeOffset timestamp)
        => _captureHealthSnapshot(timestamp);

    public ValueTask DisposeAsync() => _disposeAsync();

    /// <summary>
    /// The method groups bind to this specific manager instance, so every adapter call reaches the
    /// same object. The two lambdas attach handlers to that instance's StatusChanged event and
    /// detach them from it.
    /// </summary>
    public static IAcpProcessManager From(CopilotProcessManager manager) =>
        new AcpProcessManagerAdapter(
            manager.StartAsync,
            manager.Stop,
            manager.CaptureHealthSnapshot,
            manager.DisposeAsync,
            handler => manager.StatusChanged += handler,
            handler => manager.StatusChanged -= handler);

    public static IAcpProcessManager From(OpenCodeProcessManager manager) =>
        new AcpProcessManagerAdapter(
            manager.StartAsync,
            manager.Stop,
            manager.CaptureHealthSnapshot,
            manager.DisposeAsync,
            handler => manager.StatusChanged += handler,
            handler => manager.StatusChanged -= handler);
}
