/*
 * Runs drag-release timeouts by arming a one-shot thread-pool timer and handing the callback to
 * the UI dispatcher when it fires. Disposing the returned handle cancels the timeout, and a shared
 * flag ensures that at most one of firing or cancelling wins.
 */
using Taldevan.Desktop.Features.Shell.Ports;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

internal sealed class UiDragReleaseTimeoutScheduler : IDragReleaseTimeoutScheduler
{
    private readonly IUiDispatcher _uiDispatcher;

    public UiDragReleaseTimeoutScheduler(IUiDispatcher uiDispatcher)
    {
        _uiDispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));
    }

    public IDisposable Schedule(TimeSpan dueTime, Action callback)
    {
        // Zero and negative delays are rejected rather than run at once.
        if (dueTime <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(dueTime));
        }

        ArgumentNullException.ThrowIfNull(callback);

        return new ScheduledCallback(_uiDispatcher, dueTime, callback);
    }

    private sealed class ScheduledCallback : IDisposable
    {
        private readonly IUiDispatcher _uiDispatcher;
        private readonly Action _callback;
        private Timer? _timer;
        /// <summary>
        /// 0 while pending, 1 once fired or disposed; both paths swap it atomically.
        /// </summary>
        private int _completed;

        public ScheduledCallback(IUiDispatcher uiDispatcher, TimeSpan dueTime, Action callback)
        {
            _uiDispatcher = uiDispatcher;
            _callback = callback;
            // An infinite period makes the timer fire once.
            _timer = new Timer(OnTimer, state: null, dueTime, Timeout.InfiniteTimeSpan);
        }

        public void Dispose()
        {
            // The flag is set before the timer is torn down, so a tick that arrives afterwards
            // returns early; repeated Dispose calls are harmless.
            Interlocked.Exchange(ref _completed, 1);
            Interlocked.Exchange(ref _timer, null)?.Dispose();
        }

        private void OnTimer(object? state)
        {
            // Whichever of OnTimer and Dispose swaps the flag first wins.
            if (Interlocked.Exchange(ref _completed, 1) != 0)
            {
                return;
            }

            Interlocked.Exchange(ref _timer, null)?.Dispose();
            // The callback goes to the UI dispatcher rather than running on the timer's pool
            // thread.
            _uiDispatcher.Dispatch(_callback);
        }
    }
}
