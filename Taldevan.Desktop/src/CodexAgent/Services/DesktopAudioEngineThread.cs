using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// 音声エンジン専用のMTAスレッド。投入された処理を順に一つずつ実行する。
/// Invoke waits for the work and rethrows its exception; a call made on the thread itself runs at
/// once.
/// </summary>
internal sealed class DesktopAudioEngineThread : IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private int _disposed;

    public DesktopAudioEngineThread()
    {
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "DesktopAudioEngine"
        };
        if (OperatingSystem.IsWindows())
        {
            _thread.SetApartmentState(ApartmentState.MTA);
        }

        _thread.Start();
    }

    public void Invoke(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        Invoke<object?>(() =>
        {
            action();
            return null;
        });
    }

    public T Invoke<T>(Func<T> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (Thread.CurrentThread == _thread)
        {
            return action();
        }

        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!TryEnqueue(() =>
            {
                try
                {
                    completion.SetResult(action());
                }
                catch (Exception exception)
                {
                    completion.SetException(exception);
                }
            }))
        {
            throw new ObjectDisposedException(nameof(DesktopAudioEngineThread));
        }

        try
        {
            return completion.Task.GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            ExceptionDispatchInfo.Capture(exception).Throw();
            throw;
        }
    }

    /// <summary>
    /// Queues the work without waiting; false once the thread is stopping.
    /// </summary>
    public bool TryEnqueue(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (Volatile.Read(ref _disposed) != 0)
        {
            return false;
        }

        try
        {
            _queue.Add(action);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs the work already queued, then stops the thread.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _queue.CompleteAdding();
        if (Thread.CurrentThread != _thread)
        {
            _thread.Join();
        }
    }

    private void Run()
    {
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch
            {
                // Work queued with TryEnqueue has nobody to report to; Invoke reports through its
                // own completion.
            }
        }
    }
}
