namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Schedules a drag-release timeout; disposing the handle cancels a callback that has not fired.
/// </summary>
internal interface IDragReleaseTimeoutScheduler
{
    IDisposable Schedule(TimeSpan dueTime, Action callback);
}
