namespace Taldevan.Desktop.Features.Motion.Services;

/// <summary>
/// Waits for a watchdog deadline; tests supply their own clock.
/// </summary>
internal interface IMotionWatchdogScheduler
{
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}
