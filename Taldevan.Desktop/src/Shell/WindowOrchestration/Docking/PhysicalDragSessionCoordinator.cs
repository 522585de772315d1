/*
 * Tracks at most one physical dock-drag session at a time under a single lock, moving it from
 * PhysicalDragActive through ReleasePreparing and SuccessorLoading until TryClear removes it.
 * Begin, CommitRelease, TryAdvanceToSuccessorLoading and TryClear each bump a revision counter;
 * PrepareRelease stamps an authorization with the current revision, and CommitRelease accepts it
 * only while that revision is unchanged. Beginning a new session displaces the old one; if the
 * displaced session held a different capture lease, a cleanup claim is queued and released later
 * through a one-shot token or RetryPendingCaptureCleanups. Calls that release a lease run outside
 * the lock.
 */
namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Pairs the start result with the token that releases any displaced capture; Begin invokes it at
/// once, while internal callers can defer it.
/// </summary>
internal readonly record struct DeferredPhysicalDragStartResult(
    PhysicalDragStartResult Start,
    PhysicalDragCaptureCleanupToken CaptureCleanup);

internal sealed class PhysicalDragCaptureCleanupToken
{
    private PhysicalDragCaptureCleanupClaim? _claim;

    internal PhysicalDragCaptureCleanupToken(
        PhysicalDragCaptureCleanupClaim? claim)
    {
        _claim = claim;
    }

    internal bool TryCleanup()
    {
        // The exchange makes the token one-shot: the first call takes the claim, and later or
        // concurrent calls see null and return false. A failed cleanup still spends the token, but
        // the claim stays in the coordinator's pending set for RetryPendingCaptureCleanups.
        PhysicalDragCaptureCleanupClaim? claim = Interlocked.Exchange(
            ref _claim,
            null);
        return claim?.Coordinator.TryCleanupCapture(claim) == true;
    }
}

/// <summary>
/// Kept in sets that compare by reference, so two claims with equal fields are still distinct
/// entries.
/// </summary>
internal sealed record PhysicalDragCaptureCleanupClaim(
    PhysicalDragSessionCoordinator Coordinator,
    PhysicalDragStateStamp DisplacedStateStamp,
    PhysicalDragSession DisplacedSession,
    IPhysicalDragCaptureLease CaptureLease);

/// <summary>
/// Common base that lets callers catch both kinds of begin rejection together.
/// </summary>
internal abstract class PhysicalDragBeginRejectedException(string message)
    : InvalidOperationException(message);

internal sealed class PhysicalDragBeginCommitRejectedException()
    : PhysicalDragBeginRejectedException(
        "Physical drag begin lost its transaction authority before commit.");

internal sealed class PhysicalDragCaptureUnavailableException(string message)
    : PhysicalDragBeginRejectedException(message);

/// <summary>
/// Authoritative transaction-scoped Desktop-Shell physical dock-drag lifecycle.
/// The coordinator serializes actor events.
/// </summary>
public sealed class PhysicalDragSessionCoordinator
{
    /// <summary>
    /// Guards _current, both revision counters and both sets below.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Private identity embedded in every authorization; CommitRelease rejects any authorization
    /// carrying a different owner, including one issued by another coordinator instance.
    /// </summary>
    private readonly object _releaseAuthorizationOwner = new();
    /// <summary>
    /// Claims for displaced leases whose release has not yet been confirmed.
    /// </summary>
    private readonly HashSet<PhysicalDragCaptureCleanupClaim> _pendingCaptureCleanups = new(
        ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Leases whose release is running outside the lock; this stops a second concurrent cleanup of
    /// the same lease and stops Begin from adopting it.
    /// </summary>
    private readonly HashSet<IPhysicalDragCaptureLease> _captureCleanupInFlight = new(
        ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Pre-incremented on use, so the first session id is 1.
    /// </summary>
    private long _nextDragSessionId;
    /// <summary>
    /// Starts at 1; PrepareRelease and the read-only members never change it.
    /// </summary>
    private long _physicalDragStateRevision = 1;
    private SessionState? _current;

    public PhysicalDragSession? CurrentSession
    {
        get
        {
            lock (_gate)
            {
                return _current?.Session;
            }
        }
    }

    public PhysicalDragPhase Phase
    {
        get
        {
            lock (_gate)
            {
                return _current?.Phase ?? PhysicalDragPhase.Inactive;
            }
        }
    }

    public PhysicalDragStateStamp StateStamp
    {
        get
        {
            lock (_gate)
            {
                return new PhysicalDragStateStamp(
                    _physicalDragStateRevision);
            }
        }
    }

    /// <summary>
    /// Reads phase, stamp and session under one lock so they agree with each other. The session is
    /// reported only in PhysicalDragActive, so during ReleasePreparing or SuccessorLoading it is
    /// null here even though CurrentSession still returns it.
    /// </summary>
    public PhysicalDragStateSnapshot CaptureState()
    {
        lock (_gate)
        {
            PhysicalDragPhase phase = _current?.Phase
                ?? PhysicalDragPhase.Inactive;
            PhysicalDragStateStamp stateStamp = new(
                _physicalDragStateRevision);
            return new PhysicalDragStateSnapshot(
                stateStamp,
                phase,
                phase == PhysicalDragPhase.PhysicalDragActive
                    ? _current!.Session
                    : null);
        }
    }

    internal bool HasPendingCaptureCleanup
    {
        get
        {
            lock (_gate)
            {
                return _pendingCaptureCleanups.Count != 0;
            }
        }
    }

    /// <summary>
    /// Starts a new physical dock-drag session only after the endpoint has an active capture.
    /// Dock endpoints must also supply the endpoint lifecycle generation in which capture was acquired.
    /// Replacing an existing session advances the kernel-owned state stamp for release authorization freshness.
    /// </summary>
    public PhysicalDragStartResult Begin(
        DragSource source,
        IPhysicalDragCaptureLease captureLease,
        long endpointLifecycleGeneration)
    {
        // The result of TryCleanup is ignored; a failed cleanup leaves its claim pending.
        DeferredPhysicalDragStartResult deferredResult =
            BeginDeferredCaptureCleanup(
                source,
                captureLease,
                endpointLifecycleGeneration);
        deferredResult.CaptureCleanup.TryCleanup();
        return deferredResult.Start;
    }

    internal DeferredPhysicalDragStartResult BeginDeferredCaptureCleanup(
        DragSource source,
        IPhysicalDragCaptureLease captureLease,
        long endpointLifecycleGeneration,
        Func<bool>? commitGuard = null)
    {
        ArgumentNullException.ThrowIfNull(captureLease);
        ArgumentOutOfRangeException.ThrowIfNotEqual(
            Enum.IsDefined(source),
            true,
            nameof(source));
        ArgumentOutOfRangeException.ThrowIfNegative(
            endpointLifecycleGeneration);

        // A cheap rejection before taking the lock; the check is repeated under the lock because
        // capture can end in between. A throwing IsCaptureActive counts as unavailable.
        if (!TryObserveCaptureActive(captureLease, out bool initialCaptureActive)
            || !initialCaptureActive)
        {
            throw new PhysicalDragCaptureUnavailableException(
                "A physical drag requires an active capture.");
        }

        SessionState? previous;
        PhysicalDragSession result;
        PhysicalDragCaptureCleanupClaim? withdrawal = null;
        lock (_gate)
        {
            // This lease is about to be released, so adopting it would give the new session a dead
            // capture.
            if (_captureCleanupInFlight.Contains(captureLease))
            {
                throw new PhysicalDragCaptureUnavailableException(
                    "A capture lease being released cannot be adopted by a new physical drag.");
            }

            if (!TryObserveCaptureActive(captureLease, out bool activeCaptureNow)
                || !activeCaptureNow)
            {
                throw new PhysicalDragCaptureUnavailableException(
                    "A physical drag requires an active capture.");
            }

            // The guard runs under the lock as the last check before any mutation; a null guard
            // means no check.
            if (commitGuard?.Invoke() == false)
            {
                throw new PhysicalDragBeginCommitRejectedException();
            }

            previous = _current;
            // Taken before the bump so the claim records the revision of the displaced state.
            PhysicalDragStateStamp displacedStateStamp = new(
                _physicalDragStateRevision);
            // Computed before any field changes, so an exhausted revision throws with the state
            // untouched.
            long nextStateRevision = NextStateRevision();
            result = new PhysicalDragSession(
                ++_nextDragSessionId,
                source,
                captureLease,
                endpointLifecycleGeneration);
            _current = new SessionState(
                result,
                captureLease,
                PhysicalDragPhase.PhysicalDragActive);
            _physicalDragStateRevision = nextStateRevision;
            // Re-beginning with the same lease needs no cleanup because the new session now owns
            // it.
            if (previous is not null && previous.CaptureLease != captureLease)
            {
                withdrawal = new PhysicalDragCaptureCleanupClaim(
                    this,
                    displacedStateStamp,
                    previous.Session,
                    previous.CaptureLease);
                _pendingCaptureCleanups.Add(withdrawal);
            }
        }

        // Reports the displaced session and phase, or no session with Inactive when nothing was
        // displaced.
        return new DeferredPhysicalDragStartResult(
            new PhysicalDragStartResult(
                result,
                previous?.Session,
                previous?.Phase ?? PhysicalDragPhase.Inactive),
            new PhysicalDragCaptureCleanupToken(withdrawal));
    }

    internal bool TryCleanupCapture(PhysicalDragCaptureCleanupClaim claim)
    {
        IPhysicalDragCaptureLease captureLease;
        lock (_gate)
        {
            // Claims from another coordinator or claims already resolved are refused.
            if (!ReferenceEquals(claim.Coordinator, this)
                || !_pendingCaptureCleanups.Contains(claim))
            {
                return false;
            }

            captureLease = claim.CaptureLease;
            // A later Begin may have adopted this same lease; releasing it would end the live
            // session's capture, so the claim is dropped as obsolete and false is returned.
            if (ReferenceEquals(_current?.CaptureLease, captureLease))
            {
                _pendingCaptureCleanups.Remove(claim);
                return false;
            }

            // Add fails while another thread is releasing this lease; the claim stays pending for
            // a later retry.
            if (!_captureCleanupInFlight.Add(captureLease))
            {
                return false;
            }
        }

        try
        {
            TryReleaseCaptureNoThrow(captureLease);
            // Counts as cleaned only if the observation succeeds and shows the capture inactive; a
            // throwing observation reads as still active, leaving the claim pending.
            bool cleaned = TryObserveCaptureActive(captureLease, out bool stillActive)
                && !stillActive;
            if (cleaned)
            {
                lock (_gate)
                {
                    _pendingCaptureCleanups.Remove(claim);
                }
            }

            return cleaned;
        }
        finally
        {
            lock (_gate)
            {
                // Runs whatever the outcome, so the lease becomes adoptable by Begin again.
                _captureCleanupInFlight.Remove(captureLease);
            }
        }
    }

    internal bool RetryPendingCaptureCleanups()
    {
        PhysicalDragCaptureCleanupClaim[] claims;
        lock (_gate)
        {
            // Copied under the lock because TryCleanupCapture removes entries from the set during
            // the loop.
            claims = [.. _pendingCaptureCleanups];
        }

        foreach (PhysicalDragCaptureCleanupClaim claim in claims)
        {
            TryCleanupCapture(claim);
        }

        // True means some claims remain after this pass.
        return HasPendingCaptureCleanup;
    }

    /// <summary>
    /// Read-only: checks the caller's view of the session and returns an authorization stamped with
    /// the current revision without changing any state.
    /// </summary>
    public PhysicalDragReleasePreparationResult PrepareRelease(
        long dragSessionId,
        DragSource source,
        IPhysicalDragCaptureLease captureLease,
        long endpointLifecycleGeneration,
        PhysicalDragReleaseSignal signal)
    {
        ArgumentNullException.ThrowIfNull(captureLease);
        ArgumentOutOfRangeException.ThrowIfNotEqual(
            Enum.IsDefined(source),
            true,
            nameof(source));
        ArgumentOutOfRangeException.ThrowIfNegative(endpointLifecycleGeneration);
        ArgumentOutOfRangeException.ThrowIfNotEqual(
            Enum.IsDefined(signal),
            true,
            nameof(signal));

        lock (_gate)
        {
            SessionState? state = _current;
            // The endpoint generation is compared only for DockNative sources.
            if (state is null
                || state.Session.DragSessionId != dragSessionId
                || state.Session.Source != source
                || !ReferenceEquals(state.CaptureLease, captureLease)
                || (source == DragSource.DockNative
                    && state.Session.StartedEndpointLifecycleGeneration
                    != endpointLifecycleGeneration))
            {
                return PhysicalDragReleasePreparationResult.Rejected(
                    PhysicalDragReleaseOutcome.RejectedStaleSession);
            }

            // A release already under way yields a duplicate no-op rather than a stale rejection.
            if (state.Phase is PhysicalDragPhase.ReleasePreparing
                or PhysicalDragPhase.SuccessorLoading)
            {
                return PhysicalDragReleasePreparationResult.Rejected(
                    PhysicalDragReleaseOutcome.RejectedDuplicateReleaseNoOp);
            }

            if (state.Phase != PhysicalDragPhase.PhysicalDragActive)
            {
                return PhysicalDragReleasePreparationResult.Rejected(
                    PhysicalDragReleaseOutcome.RejectedStaleSession);
            }

            // NativeCaptureLost is accepted only from DockNative and only when capture really is
            // gone; any other signal from DockNative needs capture still active. Sources other
            // than DockNative skip the capture check for other signals.
            if (signal == PhysicalDragReleaseSignal.NativeCaptureLost)
            {
                if (source != DragSource.DockNative
                    || captureLease.IsCaptureActive)
                {
                    return PhysicalDragReleasePreparationResult.Rejected(
                        PhysicalDragReleaseOutcome.RejectedStaleSession);
                }
            }
            else if (source == DragSource.DockNative
                && !captureLease.IsCaptureActive)
            {
                return PhysicalDragReleasePreparationResult.Rejected(
                    PhysicalDragReleaseOutcome.RejectedCaptureInactive);
            }

            PhysicalDragReleaseAuthorization authorization = new(
                _releaseAuthorizationOwner,
                new PhysicalDragStateStamp(_physicalDragStateRevision),
                state.Session,
                state.CaptureLease,
                endpointLifecycleGeneration,
                signal);
            return PhysicalDragReleasePreparationResult.Accepted(authorization);
        }
    }

    /// <summary>
    /// Rechecks the session identity against the authorization's session, including its start
    /// generation, because state may have changed since PrepareRelease.
    /// </summary>
    public PhysicalDragReleaseOutcome CommitRelease(
        PhysicalDragReleaseAuthorization authorization)
    {
        IPhysicalDragCaptureLease captureLease;
        lock (_gate)
        {
            SessionState? state = _current;
            if (authorization.CoordinatorOwner != _releaseAuthorizationOwner
                || state is null
                || state.Session.DragSessionId
                != authorization.Session.DragSessionId
                || state.Session.Source != authorization.Session.Source
                || !ReferenceEquals(
                    state.CaptureLease,
                    authorization.CaptureLease)
                || state.Session.StartedEndpointLifecycleGeneration
                != authorization.Session.StartedEndpointLifecycleGeneration)
            {
                return PhysicalDragReleaseOutcome.RejectedStaleSession;
            }

            if (state.Phase is PhysicalDragPhase.ReleasePreparing
                or PhysicalDragPhase.SuccessorLoading)
            {
                return PhysicalDragReleaseOutcome.RejectedDuplicateReleaseNoOp;
            }

            // The revision must still match the prepare-time stamp; for example an authorization
            // prepared at revision 5 commits only while the revision is 5, and the commit then
            // moves it to 6.
            if (state.Phase != PhysicalDragPhase.PhysicalDragActive
                || authorization.ExpectedStateStamp.Revision
                != _physicalDragStateRevision)
            {
                return PhysicalDragReleaseOutcome.RejectedStaleSession;
            }

            long nextStateRevision = NextStateRevision();
            // The phase changes before the lease is released outside the lock, so a concurrent
            // commit of the same session sees ReleasePreparing and becomes a no-op.
            state.Phase = PhysicalDragPhase.ReleasePreparing;
            _physicalDragStateRevision = nextStateRevision;
            captureLease = state.CaptureLease;
        }

        // The release result is ignored; the commit is accepted even if teardown fails.
        TryReleaseCaptureNoThrow(captureLease);
        return PhysicalDragReleaseOutcome.Accepted;
    }

    /// <summary>
    /// Succeeds only for an active session whose lease still has live capture. For DockNative, the
    /// start generation must equal the endpoint's current one, so an endpoint in a later generation
    /// cannot rebind.
    /// </summary>
    public bool TryGetRebindableSession(
        long dragSessionId,
        IPhysicalDragCaptureLease captureLease,
        long currentEndpointLifecycleGeneration,
        out PhysicalDragSession session)
    {
        ArgumentNullException.ThrowIfNull(captureLease);
        ArgumentOutOfRangeException.ThrowIfNegative(
            currentEndpointLifecycleGeneration);

        lock (_gate)
        {
            SessionState? state = _current;
            if (state is null
                || state.Phase != PhysicalDragPhase.PhysicalDragActive
                || state.Session.DragSessionId != dragSessionId
                || !ReferenceEquals(state.CaptureLease, captureLease)
                || !captureLease.IsCaptureActive
                || (state.Session.Source == DragSource.DockNative
                    && state.Session.StartedEndpointLifecycleGeneration
                    != currentEndpointLifecycleGeneration))
            {
                session = default;
                return false;
            }

            session = state.Session;
            return true;
        }
    }

    /// <summary>
    /// Only a session in ReleasePreparing can advance, and each advance bumps the revision.
    /// </summary>
    public bool TryAdvanceToSuccessorLoading(long dragSessionId)
    {
        lock (_gate)
        {
            SessionState? state = _current;
            if (state is null
                || state.Session.DragSessionId != dragSessionId
                || state.Phase != PhysicalDragPhase.ReleasePreparing)
            {
                return false;
            }

            long nextStateRevision = NextStateRevision();
            state.Phase = PhysicalDragPhase.SuccessorLoading;
            _physicalDragStateRevision = nextStateRevision;
            return true;
        }
    }

    /// <summary>
    /// Clears the session in any phase and then releases its lease outside the lock; pending
    /// cleanup claims are left untouched.
    /// </summary>
    public bool TryClear(long dragSessionId)
    {
        SessionState? removed;
        lock (_gate)
        {
            removed = _current;
            if (removed is null || removed.Session.DragSessionId != dragSessionId)
            {
                return false;
            }

            long nextStateRevision = NextStateRevision();
            _current = null;
            _physicalDragStateRevision = nextStateRevision;
        }

        TryReleaseCaptureNoThrow(removed.CaptureLease);
        // True reports removal only, not whether the capture was released.
        return true;
    }

    internal static bool TryReleaseCaptureNoThrow(
        IPhysicalDragCaptureLease captureLease)
    {
        try
        {
            return captureLease.TryReleaseCapture();
        }
        catch (Exception)
        {
            // Platform capture teardown is best-effort.
            return false;
        }
    }

    /// <summary>
    /// Returns false when the property throws, with captureActive set to true.
    /// </summary>
    private static bool TryObserveCaptureActive(
        IPhysicalDragCaptureLease captureLease,
        out bool captureActive)
    {
        try
        {
            captureActive = captureLease.IsCaptureActive;
            return true;
        }
        catch (Exception)
        {
            // An unknown capture state is treated as still active.
            captureActive = true;
            return false;
        }
    }

    private long NextStateRevision()
    {
        // The callers that change state call this before any mutation, so exhaustion throws with
        // no partial update.
        if (_physicalDragStateRevision >= long.MaxValue)
        {
            throw new InvalidOperationException(
                "Physical drag state revision is exhausted.");
        }

        return _physicalDragStateRevision + 1;
    }

    /// <summary>
    /// Session and lease are fixed; only Phase changes, and callers change it only while holding
    /// _gate.
    /// </summary>
    private sealed class SessionState(
        PhysicalDragSession session,
        IPhysicalDragCaptureLease captureLease,
        PhysicalDragPhase phase)
    {
        public PhysicalDragSession Session { get; } = session;
        public IPhysicalDragCaptureLease CaptureLease { get; } = captureLease;
        public PhysicalDragPhase Phase { get; set; } = phase;
    }
}
