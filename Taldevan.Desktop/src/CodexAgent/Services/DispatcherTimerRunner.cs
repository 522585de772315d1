namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Runs a callback once after a delay, off the caller's flow. The callback gets the token that
/// cancels the wait, so a cancelled run stops inside the callback too.
/// </summary>
internal static class DispatcherTimerRunner
{
    public static async Task StartOnceAsync(
        TimeSpan delay,
        Func<CancellationToken, Task> callback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        await callback(cancellationToken).ConfigureAwait(false);
    }
}
