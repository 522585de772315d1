namespace Taldevan.Desktop.Features.Shell.ViewModels;

/// <summary>
/// Runs asynchronous actions one at a time; an action runs only while its correlation is still
/// current, and reports success only if it still is when the action ends.
/// </summary>
internal sealed class CorrelatedAsyncActionGate : IDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<bool> TryApplyAsync(
        Func<bool> isCurrent,
        Func<Task> action,
        CancellationToken cancellationToken)
    {
        try
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }

        try
        {
            if (!isCurrent())
            {
                return false;
            }

            await action().ConfigureAwait(false);
            return isCurrent();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Completes once the action running now, if any, has ended.
    /// </summary>
    public async Task DrainAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        _gate.Release();
    }

    public void Dispose() => _gate.Dispose();
}
