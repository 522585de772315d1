namespace Taldevan.Desktop.Features.Shell.Ports;

/// <summary>
/// Dispatch gives no completion signal; DispatchAsync returns a task for callers that must wait.
/// </summary>
public interface IUiDispatcher
{
    void Dispatch(Action action);

    Task DispatchAsync(Action action);
}
