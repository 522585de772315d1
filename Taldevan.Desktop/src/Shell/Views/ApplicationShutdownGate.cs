namespace Taldevan.Desktop.Features.Shell.Views;

/// <summary>
/// Waits for the shutdown work at most the given time, so a hung service cannot keep the window
/// from closing. Work still running after the timeout is left to finish on its own.
/// </summary>
internal sealed class ApplicationShutdownGate(TimeSpan timeout)
{
    public async Task RunAsync(Func<Task> shutdown)
    {
        var shutdownTask = shutdown();
        var completed = await Task.WhenAny(shutdownTask, Task.Delay(timeout)).ConfigureAwait(false);
        if (completed == shutdownTask)
        {
            await shutdownTask.ConfigureAwait(false);
        }
    }
}
