/*
 * Turns window visibility, load and render notifications into started and stopped session
 * transitions that are returned to the caller, with all state changed under one lock.
 * PrepareNextPresentation stores a start reason. RegisterLoadStarted binds it to a request id.
 * MarkPresented flags that request as rendered. TryStartLocked starts a session only when the
 * window is visible and the pending request is presented, so either event may arrive last.
 * Starting writes the lease file. Stopping leaves it in place until AcknowledgeStoppedPersisted
 * sees the matching id, so RecoverPreviousAbnormalExit can report a session from an earlier run
 * that never got its stop stored.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

/// <summary>
/// Tracks character display sessions. A session starts only while the window
/// is visible and after a render event for the pending request has arrived.
/// </summary>
internal sealed class CharacterDisplaySessionTracker
{
    private readonly object _gate = new();
    private readonly CharacterDisplaySessionLeaseStore _leaseStore;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<string?> _accountScopeProvider;
    private bool _windowVisible;
    /// <summary>
    /// Reason waiting for the next RegisterLoadStarted. It is consumed there and moved into
    /// _pending.
    /// </summary>
    private string? _preparedStartReason;
    /// <summary>
    /// Request whose render is awaited or, if already presented, waiting for the window to become
    /// visible.
    /// </summary>
    private PendingPresentation? _pending;
    /// <summary>
    /// Session currently running. Its id matches the lease written when it started.
    /// </summary>
    private ActiveSession? _active;

    public CharacterDisplaySessionTracker()
        : this(
        new CharacterDisplaySessionLeaseStore(),
            () => DateTimeOffset.UtcNow,
            () => Taldevan.Desktop.Features.Diagnostics.Services.DesktopTelemetryRuntimeState.AccountScope)
    {
    }

    internal CharacterDisplaySessionTracker(
        CharacterDisplaySessionLeaseStore leaseStore,
        Func<DateTimeOffset>? clock = null,
        Func<string?>? accountScopeProvider = null)
    {
        _leaseStore = leaseStore;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _accountScopeProvider = accountScopeProvider ?? (() => null);
    }

    internal bool HasActiveSession
    {
        get
        {
            lock (_gate)
            {
                return _active is not null;
            }
        }
    }

    internal void PrepareNextPresentation(string startReason)
    {
        // Validation happens before the lock, so a rejected reason leaves all state untouched.
        if (!CharacterDisplayStartReasons.IsAllowed(startReason))
        {
            throw new ArgumentOutOfRangeException(nameof(startReason));
        }

        lock (_gate)
        {
            _preparedStartReason = startReason;
            // Dropping the old pending request stops a late render of an earlier load from
            // starting a session under the new reason.
            _pending = null;
        }
    }

    internal void RegisterLoadStarted(string? requestId)
    {
        if (string.IsNullOrWhiteSpace(requestId))
        {
            return;
        }

        lock (_gate)
        {
            // The first load after a prepare consumes the reason. Later loads only retarget an
            // unpresented pending request. For example, prepare("x"), load "a", load "b" leaves
            // pending "b" with reason "x", and a render for "a" is then ignored.
            if (_preparedStartReason is { } reason)
            {
                _pending = new PendingPresentation(requestId, reason, Presented: false);
                _preparedStartReason = null;
                return;
            }

            if (_pending is { Presented: false } pending)
            {
                _pending = pending with { RequestId = requestId };
            }
        }
    }

    internal void CancelPendingPresentation(string? requestId = null)
    {
        lock (_gate)
        {
            // A null id cancels both the prepared reason and the pending request. A specific id
            // cancels only a pending request with that exact id.
            if (requestId is null)
            {
                _preparedStartReason = null;
                _pending = null;
                return;
            }

            if (_pending is not null && string.Equals(_pending.RequestId, requestId, StringComparison.Ordinal))
            {
                _pending = null;
            }
        }
    }

    internal CharacterDisplaySessionTransition MarkPresented(string? requestId)
    {
        if (string.IsNullOrWhiteSpace(requestId))
        {
            return CharacterDisplaySessionTransition.Empty;
        }

        lock (_gate)
        {
            // Render events for any request other than the pending one are ignored.
            if (_pending is null
                || !string.Equals(_pending.RequestId, requestId, StringComparison.Ordinal))
            {
                return CharacterDisplaySessionTransition.Empty;
            }

            // If the window is hidden, Presented stays set and SetWindowVisible(true) later starts
            // the session.
            _pending = _pending with { Presented = true };
            return TryStartLocked();
        }
    }

    internal CharacterDisplaySessionTransition SetWindowVisible(bool visible)
    {
        lock (_gate)
        {
            // Repeated notifications of the same visibility neither stop nor restart a session.
            if (_windowVisible == visible)
            {
                return CharacterDisplaySessionTransition.Empty;
            }

            _windowVisible = visible;
            if (visible)
            {
                return TryStartLocked();
            }

            // Hiding discards the prepared and pending state, so showing the window again needs a
            // new load and render before a session starts.
            _preparedStartReason = null;
            _pending = null;
            return StopLocked("window_closed", _clock(), durationKnown: true);
        }
    }

    internal CharacterDisplaySessionTransition Stop(string stopReason)
    {
        if (!CharacterDisplayStopReasons.IsAllowed(stopReason))
        {
            throw new ArgumentOutOfRangeException(nameof(stopReason));
        }

        lock (_gate)
        {
            _preparedStartReason = null;
            _pending = null;
            return StopLocked(stopReason, _clock(), durationKnown: true);
        }
    }

    internal CharacterDisplaySessionTransition RecoverPreviousAbnormalExit()
    {
        lock (_gate)
        {
            // While this process has a running session, the lease on disk is its own and must not
            // be reported.
            if (_active is not null)
            {
                return CharacterDisplaySessionTransition.Empty;
            }

            var lease = _leaseStore.Read();
            if (lease is null)
            {
                return CharacterDisplaySessionTransition.Empty;
            }

            // A lease recorded under a different account is left alone for that account. A lease
            // with no account scope is reported for any account.
            if (lease.AccountScope is not null
                && !string.Equals(
                    lease.AccountScope,
                    _accountScopeProvider(),
                    StringComparison.Ordinal))
            {
                return CharacterDisplaySessionTransition.Empty;
            }

            // Duration is unknown here: 0 ms, the under-one-minute bucket, and durationKnown
            // false. The lease is not deleted and stays until the stop with this id is
            // acknowledged.
            var stopped = new CharacterDisplaySessionStoppedEvent(
                lease.DisplaySessionId,
                "abnormal_exit",
                0,
                CharacterDisplayDurationBuckets.LessThanOneMinute,
                false,
                _clock());
            return new CharacterDisplaySessionTransition(stopped, null);
        }
    }

    /// <summary>
    /// stopped が DB insert 済みと確定した地点で、同じ表示セッションのリースだけを消す。
    /// </summary>
    internal void AcknowledgeStoppedPersisted(string? displaySessionId)
    {
        if (string.IsNullOrWhiteSpace(displaySessionId))
        {
            return;
        }

        lock (_gate)
        {
            // Comparing against the file rather than _active means acknowledging an older
            // session's stop cannot remove a newer session's lease.
            var current = _leaseStore.Read();
            if (current is not null
                && string.Equals(current.DisplaySessionId, displaySessionId, StringComparison.Ordinal))
            {
                _leaseStore.Clear();
            }
        }
    }

    internal CharacterDisplaySessionTransition TakeLeaseForCrash(DateTimeOffset crashedAt)
    {
        lock (_gate)
        {
            // The in-memory session wins over the file, and Take removes the file either way.
            // Example: a start at 10:00 and a crash at 10:07 give 420000 ms in bucket "5m_30m".
            var active = _active;
            var lease = _leaseStore.Take();
            _active = null;

            if (active is null && lease is null)
            {
                return CharacterDisplaySessionTransition.Empty;
            }

            // When active is null, the check above guarantees a lease.
            var displaySessionId = active?.DisplaySessionId ?? lease!.DisplaySessionId;
            var startedAt = active?.StartedAt ?? lease!.StartedAt;
            var duration = NormalizeDuration(crashedAt - startedAt);
            var stopped = CreateStopped(displaySessionId, "crash", crashedAt, duration, durationKnown: true);
            return new CharacterDisplaySessionTransition(stopped, null);
        }
    }

    private CharacterDisplaySessionTransition TryStartLocked()
    {
        if (!_windowVisible || _pending is not { Presented: true } pending)
        {
            return CharacterDisplaySessionTransition.Empty;
        }

        var now = _clock();
        CharacterDisplaySessionStoppedEvent? stopped = null;
        var startReason = pending.StartReason;
        if (_active is not null)
        {
            // A second render of the request that is already active starts nothing and just clears
            // pending.
            if (string.Equals(_active.RequestId, pending.RequestId, StringComparison.Ordinal))
            {
                _pending = null;
                return CharacterDisplaySessionTransition.Empty;
            }

            // Switching characters emits the stop for the old session and the start for the new
            // one with the same timestamp. The start reason is forced to "character_switched",
            // overriding the prepared one.
            var duration = NormalizeDuration(now - _active.StartedAt);
            stopped = CreateStopped(_active.DisplaySessionId, "character_switched", now, duration, durationKnown: true);
            startReason = "character_switched";
        }

        // Version-7 GUIDs are time-ordered. The "D" format passes the Guid.TryParse check in the
        // lease store's Read.
        var started = new CharacterDisplaySessionStartedEvent(Guid.CreateVersion7().ToString("D"), startReason, now);
        _active = new ActiveSession(started.DisplaySessionId, pending.RequestId, now);
        _pending = null;
        // Lease write failures are swallowed inside Write, so the session still starts and the
        // started event is still returned.
        _leaseStore.Write(started.DisplaySessionId, started.OccurredAt, _accountScopeProvider());
        return new CharacterDisplaySessionTransition(stopped, started);
    }

    private CharacterDisplaySessionTransition StopLocked(string stopReason, DateTimeOffset occurredAt, bool durationKnown)
    {
        if (_active is null)
        {
            return CharacterDisplaySessionTransition.Empty;
        }

        var active = _active;
        _active = null;
        var duration = durationKnown ? NormalizeDuration(occurredAt - active.StartedAt) : TimeSpan.Zero;
        var stopped = CreateStopped(active.DisplaySessionId, stopReason, occurredAt, duration, durationKnown);
        return new CharacterDisplaySessionTransition(stopped, null);
    }

    private static CharacterDisplaySessionStoppedEvent CreateStopped(
        string displaySessionId,
        string stopReason,
        DateTimeOffset occurredAt,
        TimeSpan duration,
        bool durationKnown)
    {
        // Rounds to whole milliseconds and floors at zero. For example, 61234.6 ms becomes 61235.
        var durationMs = durationKnown
            ? Math.Max(0L, checked((long)Math.Min(long.MaxValue, Math.Round(duration.TotalMilliseconds))))
            : 0L;
        return new CharacterDisplaySessionStoppedEvent(
            displaySessionId,
            stopReason,
            durationMs,
            CharacterDisplayDurationBuckets.Resolve(duration),
            durationKnown,
            occurredAt);
    }

    /// <summary>
    /// A clock that moves backwards yields a zero duration instead of a negative one.
    /// </summary>
    private static TimeSpan NormalizeDuration(TimeSpan duration) =>
        duration < TimeSpan.Zero ? TimeSpan.Zero : duration;

    private sealed record PendingPresentation(string RequestId, string StartReason, bool Presented);
    private sealed record ActiveSession(string DisplaySessionId, string RequestId, DateTimeOffset StartedAt);
}

internal static class CharacterDisplayDurationBuckets
{
    public const string LessThanOneMinute = "lt_1m";
    public const string OneToFiveMinutes = "1m_5m";
    public const string FiveToThirtyMinutes = "5m_30m";
    public const string ThirtyMinutesToTwoHours = "30m_2h";
    public const string TwoToEightHours = "2h_8h";
    public const string AtLeastEightHours = "gte_8h";

    /// <summary>
    /// Each lower bound is inclusive. Exactly 5 minutes gives "5m_30m", and 59.9 seconds gives
    /// "lt_1m".
    /// </summary>
    public static string Resolve(TimeSpan duration)
    {
        if (duration < TimeSpan.FromMinutes(1))
        {
            return LessThanOneMinute;
        }

        if (duration < TimeSpan.FromMinutes(5))
        {
            return OneToFiveMinutes;
        }

        if (duration < TimeSpan.FromMinutes(30))
        {
            return FiveToThirtyMinutes;
        }

        if (duration < TimeSpan.FromHours(2))
        {
            return ThirtyMinutesToTwoHours;
        }

        if (duration < TimeSpan.FromHours(8))
        {
            return TwoToEightHours;
        }

        return AtLeastEightHours;
    }
}
