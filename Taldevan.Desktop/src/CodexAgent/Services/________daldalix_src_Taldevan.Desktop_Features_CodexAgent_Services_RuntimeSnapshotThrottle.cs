/*
 * Coalesces frequent redraw requests into at most one pending timed flush. ReserveDirty marks the
 * state dirty and returns a ticket only when none is pending. The caller schedules that ticket,
 * and after the window the ticket's timer hands it to the caller's enqueue callback. TryFlush then
 * confirms the ticket is still current and dirty before the redraw. FlushNow and Invalidate
 * increment a generation counter, which turns any pending ticket stale, and return it so the
 * caller can cancel it.
 */
using System.Threading;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>高頻度runtime event由来の再描画要求を固定時間窓で集約する state machine。</summary>
internal sealed class RuntimeSnapshotThrottle
{
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _window;
    private readonly object _lock = new();

    private RuntimeSnapshotThrottleTicket? _pendingTicket;
    /// <summary>
    /// Tickets record the generation they were created in; any increment makes older tickets fail
    /// TryFlush and CancelReservation.
    /// </summary>
    private long _generation;
    private bool _dirty;

    public RuntimeSnapshotThrottle(TimeProvider timeProvider, TimeSpan window)
    {
        _timeProvider = timeProvider;
        _window = window;
    }

    /// <summary>窓の終了待ちまたは UI スレッド queue に残る再描画要求が存在するか。</summary>
    internal bool IsDirty
    {
        get
        {
            lock (_lock)
            {
                return _dirty;
            }
        }
    }

    internal bool HasPendingFlush
    {
        get
        {
            lock (_lock)
            {
                return _pendingTicket is not null;
            }
        }
    }

    /// <summary>dirty 状態を確定し、最初の pending 要求に限って flush ticket を受け渡す。</summary>
    internal RuntimeSnapshotThrottleTicket? ReserveDirty(
        Action<RuntimeSnapshotThrottleTicket> enqueueFlush)
    {
        ArgumentNullException.ThrowIfNull(enqueueFlush);
        lock (_lock)
        {
            // Dirty is set even when a ticket is already pending, so requests arriving during the
            // window are absorbed by that single flush.
            _dirty = true;
            if (_pendingTicket is not null)
            {
                return null;
            }

            var ticket = new RuntimeSnapshotThrottleTicket(_generation, enqueueFlush);
            _pendingTicket = ticket;
            return ticket;
        }
    }

    /// <summary>
    /// Called outside the lock on the ticket that ReserveDirty returned; scheduling the same ticket
    /// twice throws.
    /// </summary>
    internal void Schedule(RuntimeSnapshotThrottleTicket ticket) =>
        ticket.Schedule(_timeProvider, _window);

    /// <summary>timer 作成路が失敗したとき、予約だけを取り消し最新要求の dirty は残す。</summary>
    internal RuntimeSnapshotThrottleTicket? CancelReservation(
        RuntimeSnapshotThrottleTicket ticket,
        bool clearDirty)
    {
        lock (_lock)
        {
            // Only the current pending ticket of the current generation can be cancelled;
            // otherwise null is returned and nothing changes.
            if (!ReferenceEquals(_pendingTicket, ticket) || ticket.Generation != _generation)
            {
                return null;
            }

            // The generation is advanced so the cancelled ticket stays stale even if its timer
            // later fires.
            _generation++;
            _pendingTicket = null;
            if (clearDirty)
            {
                _dirty = false;
            }
            return ticket;
        }
    }

    /// <summary>UI スレッド上で flush callback が実行される直前、現世代かつ dirty か確認する。</summary>
    internal bool TryFlush(RuntimeSnapshotThrottleTicket ticket)
    {
        lock (_lock)
        {
            // A ticket that was replaced, invalidated or already flushed returns false, and the UI
            // callback should skip the redraw.
            if (!ReferenceEquals(_pendingTicket, ticket)
                || ticket.Generation != _generation
                || !_dirty)
            {
                return false;
            }

            _pendingTicket = null;
            _dirty = false;
            return true;
        }
    }

    /// <summary>現世代を無効化し、呼び出し元のイミュータブル snapshot が最終状態を表す。</summary>
    internal RuntimeSnapshotThrottleTransition FlushNow(bool onlyIfDirty)
    {
        lock (_lock)
        {
            // With onlyIfDirty false, the flush is requested even when nothing is pending.
            var shouldEmit = !onlyIfDirty || _dirty;
            var staleTicket = _pendingTicket;
            // Any pending ticket becomes stale and is returned so its timer can be cancelled.
            _generation++;
            _dirty = false;
            _pendingTicket = null;
            return new RuntimeSnapshotThrottleTransition(shouldEmit, staleTicket);
        }
    }

    /// <summary>窓を持たない state replacement が進行中または queue 済み flush を無効化する。</summary>
    internal RuntimeSnapshotThrottleTicket? Invalidate(bool clearDirty)
    {
        lock (_lock)
        {
            // Unlike CancelReservation, this always advances the generation, whether or not a
            // ticket is pending.
            _generation++;
            if (clearDirty)
            {
                _dirty = false;
            }

            var staleTicket = _pendingTicket;
            _pendingTicket = null;
            return staleTicket;
        }
    }
}

/// <summary>現世代かつ dirty だった一回の再描画要求を、呼び出し元へ引き渡す flush 票。</summary>
internal sealed class RuntimeSnapshotThrottleTicket
{
    private readonly Action<RuntimeSnapshotThrottleTicket> _enqueueFlush;
    private ITimer? _timer;
    /// <summary>
    /// Set to 1 once the timer has fired or the ticket was cancelled; guarantees the enqueue
    /// callback runs at most once.
    /// </summary>
    private int _completed;

    public RuntimeSnapshotThrottleTicket(
        long generation,
        Action<RuntimeSnapshotThrottleTicket> enqueueFlush)
    {
        _enqueueFlush = enqueueFlush;
        Generation = generation;
    }

    internal long Generation { get; }

    internal void Schedule(TimeProvider timeProvider, TimeSpan dueTime)
    {
        // A one-shot timer, because the period is infinite.
        var created = timeProvider.CreateTimer(
            static state => ((RuntimeSnapshotThrottleTicket)state!).OnTimer(),
            this,
            dueTime,
            Timeout.InfiniteTimeSpan);
        // Only the first Schedule call can store a timer; a second one disposes its new timer and
        // throws.
        if (Interlocked.CompareExchange(ref _timer, created, null) is not null)
        {
            created.Dispose();
            throw new InvalidOperationException(
                "The runtime snapshot throttle ticket was scheduled more than once.");
        }

        // 先に完了または取り消し済みなら、作成した timer をここで破棄する。
        if (Volatile.Read(ref _completed) != 0
            && Interlocked.CompareExchange(ref _timer, null, created) == created)
        {
            created.Dispose();
        }
    }

    /// <summary>復元失敗で viewer を切り捨てるとき、途中の runtime event に timer を再作成させない。</summary>
    internal void Cancel()
    {
        // Marked complete before the timer is taken, so a Schedule racing with this call disposes
        // the timer it created.
        Interlocked.Exchange(ref _completed, 1);
        Interlocked.Exchange(ref _timer, null)?.Dispose();
    }

    // タイマーの発火する ThreadPool スレッドから Avalonia へ依存せず、1要求だけを引き渡す。
    private void OnTimer()
    {
        // Cancel and a fired timer both set this flag, so only the first of them wins.
        if (Interlocked.Exchange(ref _completed, 1) != 0)
        {
            return;
        }

        _enqueueFlush(this);
    }
}

/// <summary>直近の flush によって再描画要求を表示へ吸収したかと、無効化された flush。</summary>
internal readonly record struct RuntimeSnapshotThrottleTransition(
    bool ShouldEmit,
    RuntimeSnapshotThrottleTicket? StaleTicket);
