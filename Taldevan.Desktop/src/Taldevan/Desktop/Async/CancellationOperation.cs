/*
 * Wraps a private CancellationTokenSource that is cancelled either directly or when the token
 * given to the constructor is cancelled. Cancel and Dispose share one lock and a set of flags so
 * the source is never disposed while its Cancel call is still running. If Dispose arrives during a
 * cancellation, it only records the request, and the cancelling thread disposes the source once
 * cancellation returns. Disposal unregisters the callback on the outer token and then disposes the
 * source.
 */
namespace Taldevan.Desktop.Async;

internal sealed class CancellationOperation : IDisposable
{
    private readonly CancellationTokenSource _source;
    private readonly object _sync = new();
    private CancellationTokenRegistration _parentRegistration;
    private bool _parentRegistrationAssigned;
    private bool _cancelStarted;
    private bool _cancelCompleted;
    private bool _disposeRequested;
    private bool _disposed;

    public CancellationOperation(CancellationToken cancellationToken)
    {
        _source = new CancellationTokenSource();
        Token = _source.Token;
        // If the outer token is already cancelled, the callback can run right away and cancel
        // before construction finishes.
        var parentRegistration = cancellationToken.Register(
            static state => ((CancellationOperation)state!).Cancel(),
            this);

        var disposed = false;
        lock (_sync)
        {
            _parentRegistration = parentRegistration;
            _parentRegistrationAssigned = true;
            // If disposal finished before the registration was stored, DisposeResources saw no
            // registration to remove, so the constructor removes it.
            disposed = _disposed;
        }

        if (disposed)
        {
            parentRegistration.Unregister();
        }
    }

    public CancellationToken Token { get; }

    public bool IsCancellationRequested => Token.IsCancellationRequested;

    public void Cancel()
    {
        lock (_sync)
        {
            // Only the first caller cancels; later calls and calls after disposal do nothing.
            if (_disposed || _cancelStarted)
            {
                return;
            }

            _cancelStarted = true;
        }

        try
        {
            // Runs outside the lock. A callback on Token that calls Dispose sees the cancel as
            // started but not completed, so disposal is put off rather than freeing the source
            // mid-cancel.
            _source.Cancel();
        }
        finally
        {
            var disposeResources = false;
            lock (_sync)
            {
                _cancelCompleted = true;
                if (_disposeRequested && !_disposed)
                {
                    _disposed = true;
                    disposeResources = true;
                }
            }

            if (disposeResources)
            {
                DisposeResources();
            }
        }
    }

    public void Dispose()
    {
        var disposeResources = false;

        lock (_sync)
        {
            if (_disposed || _disposeRequested)
            {
                return;
            }

            _disposeRequested = true;
            // While a cancel is running, this only marks the request, and Cancel's finally block
            // does the disposal.
            if (!_cancelStarted || _cancelCompleted)
            {
                _disposed = true;
                disposeResources = true;
            }
        }

        if (disposeResources)
        {
            DisposeResources();
        }
    }

    private void DisposeResources()
    {
        CancellationTokenRegistration parentRegistration;
        bool hasParentRegistration;
        // Read under the lock because the constructor may still be storing the registration.
        lock (_sync)
        {
            parentRegistration = _parentRegistration;
            hasParentRegistration = _parentRegistrationAssigned;
        }

        if (hasParentRegistration)
        {
            // Unregister, unlike disposing the registration, does not wait for a running callback,
            // so this can run from inside that callback.
            parentRegistration.Unregister();
        }

        _source.Dispose();
    }
}
