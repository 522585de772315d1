/*
 * Grants process-wide microphone use to one holder at a time. TryAcquire checks and replaces the
 * state under a lock and returns a Lease, or null if the microphone is taken. Disposing the Lease
 * releases ownership only if its lease id is still current. State changes are published to
 * StateChanged after the lock is released.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// プロセスローカルのマイク利用権を、一度に一者だけへ貸し出す。
/// </summary>
public sealed class MicrophoneCaptureCoordinator
{
    private readonly object _gate = new();
    /// <summary>
    /// Incremented for each successful acquisition, so every lease gets a distinct id starting at
    /// 1.
    /// </summary>
    private long _nextLeaseId;
    private MicrophoneCaptureState _state = MicrophoneCaptureState.Available;

    internal event Action<MicrophoneCaptureState>? StateChanged;

    /// <summary>既存取得がある場合は即座にnull。取得成功時のみstateを公開する。</summary>
    public IDisposable? TryAcquire(string owner) =>
        TryAcquire(MicrophoneCaptureOwnerKind.Other, owner);

    /// <summary>
    /// A blank owner throws even when the microphone is busy, because the argument check runs
    /// before the state check.
    /// </summary>
    internal IDisposable? TryAcquire(MicrophoneCaptureOwnerKind ownerKind, string owner)
    {
        if (string.IsNullOrWhiteSpace(owner))
        {
            throw new ArgumentException("マイク利用者を指定してください。", nameof(owner));
        }

        MicrophoneCaptureState acquiredState;
        long leaseId;
        lock (_gate)
        {
            // No waiting or queuing: a busy microphone yields null at once.
            if (_state.IsAcquired)
            {
                return null;
            }

            leaseId = ++_nextLeaseId;
            acquiredState = new MicrophoneCaptureState(ownerKind, owner, leaseId);
            _state = acquiredState;
        }

        // Published outside the lock, so handlers run without holding _gate.
        PublishStateChanged(acquiredState);
        return new Lease(this, leaseId);
    }

    /// <summary>現在のマイク利用者の表示名。</summary>
    public string? CurrentOwner => CurrentState.OwnerDisplayName;

    internal MicrophoneCaptureState CurrentState
    {
        get
        {
            lock (_gate)
            {
                return _state;
            }
        }
    }

    /// <summary>現在のstateをlock内で評価し、判断中に所有権が変わらないようにする。</summary>
    internal T ExecuteRoutingDecision<T>(
        Func<MicrophoneCaptureState, T> decision)
    {
        ArgumentNullException.ThrowIfNull(decision);

        lock (_gate)
        {
            return decision(_state);
        }
    }

    private void Release(long leaseId)
    {
        bool released = false;
        lock (_gate)
        {
            // A lease id that no longer matches the current state leaves the state untouched and
            // publishes nothing.
            if (_state.LeaseId != leaseId)
            {
                return;
            }

            _state = MicrophoneCaptureState.Available;
            released = true;
        }

        if (released)
        {
            PublishStateChanged(MicrophoneCaptureState.Available);
        }
    }

    // UI監視の失敗はマイク所有権の獲得・解放を巻き戻さない。
    private void PublishStateChanged(MicrophoneCaptureState state)
    {
        var handlers = StateChanged;
        if (handlers is null)
        {
            return;
        }

        // Each handler is invoked separately, so one throwing handler does not stop the others or
        // undo the state change.
        foreach (var handler in handlers.GetInvocationList())
        {
            try
            {
                ((Action<MicrophoneCaptureState>)handler)(state);
            }
            catch
            {
            }
        }
    }

    private sealed class Lease : IDisposable
    {
        private readonly MicrophoneCaptureCoordinator _coordinator;
        private readonly long _leaseId;
        private int _released;

        public Lease(MicrophoneCaptureCoordinator coordinator, long leaseId)
        {
            _coordinator = coordinator;
            _leaseId = leaseId;
        }

        public void Dispose()
        {
            // Repeated or concurrent Dispose calls release at most once.
            if (Interlocked.Exchange(ref _released, 1) != 0)
            {
                return;
            }

            _coordinator.Release(_leaseId);
        }
    }
}
