/*
 * Runs actions on the Avalonia UI thread. They run inline when the caller is already on that
 * thread and are otherwise queued. Post always queues, even from the UI thread.
 */
using Avalonia.Threading;

namespace Taldevan.Desktop.Features.Shell.Ports;

public sealed class AvaloniaUiDispatcher : IUiDispatcher, IDeferredUiDispatcher
{
    public void Dispatch(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return;
        }
        Dispatcher.UIThread.Post(action);
    }

    public Task DispatchAsync(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            // Running inline means an exception from the action is thrown to the caller directly
            // rather than stored in the task.
            action();
            return Task.CompletedTask;
        }

        TaskCompletionSource completion = new();
        // The task completes only after the queued action runs, and carries any exception it
        // throws.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                action();
                completion.SetResult();
            }
            catch (Exception exception)
            {
                completion.SetException(exception);
            }
        });

        return completion.Task;
    }

    public void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        Dispatcher.UIThread.Post(action);
    }
}

public sealed record UserAlertView(string Title, string Message);
