namespace Taldevan.Desktop.Features.Shell.Ports;

/// <summary>
/// Offers only a fire-and-forget Post, with no task to await its completion.
/// </summary>
public interface IDeferredUiDispatcher
{
    void Post(Action action);
}
