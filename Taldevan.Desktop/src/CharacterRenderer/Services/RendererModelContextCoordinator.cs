/*
 * Tracks which character model the renderer should show, which one is loading, and which one is
 * resident, and decides which load, spec-apply or motion-source activation to issue next. Callers
 * publish desired state through UpdateDesired and get back an InFlightModelContext when a load is
 * needed. They report outcomes through CompleteLoad, CompleteSpecApply or
 * CompleteMotionSourceActivation, each of which checks the report against the stored request id,
 * generations and identity and ignores any that do not match. Each piece of work is stamped with
 * the endpoint lifecycle generation and owner lease generation it was made under, so advancing
 * either one makes older reports stop matching. Spec-apply work must settle before motion-source
 * activation is queued, and both only follow a resident model of the desired identity. The class
 * has no synchronization of its own.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

public sealed class RendererModelContextCoordinator
{
    /// <summary>
    /// Counter behind ModelLoadRequestId values. StartLoad pre-increments it under checked
    /// arithmetic, so the first id is 1, and going past long.MaxValue throws OverflowException
    /// instead of wrapping.
    /// </summary>
    private long _nextLoadRequestId;
    /// <summary>
    /// Spec-apply work handed out by TryBeginSpecApply and not yet reported or abandoned. While it
    /// is set, no second spec apply is dispatched.
    /// </summary>
    private PendingSpecApply? _dispatchedSpecApply;
    /// <summary>
    /// Last spec-apply work reported as failed. EnsurePendingSpecApply will not queue an equal item
    /// again, so the same revision is not retried automatically. Only the fresh load started by
    /// StartLoad clears it.
    /// </summary>
    private PendingSpecApply? _failedSpecApply;
    /// <summary>
    /// Motion activation handed out by TryBeginMotionSourceActivation. While it is set, no second
    /// activation is dispatched.
    /// </summary>
    private PendingMotionSourceActivation? _dispatchedMotionSourceActivation;
    /// <summary>
    /// Last motion activation reported as failed. An equal item is not queued again until a fresh
    /// load clears it.
    /// </summary>
    private PendingMotionSourceActivation? _failedMotionSourceActivation;
    /// <summary>
    /// Motion source taken from the desired context at dispatch time.
    /// CompleteMotionSourceActivation records the source that was actually sent, even if the
    /// desired source has changed since.
    /// </summary>
    private RendererMotionSourceSnapshot? _dispatchedMotionSource;

    /// <summary>
    /// Defaults describe an active owner with a ready endpoint at generation zero. Negative
    /// generations are rejected; later ActivateOwner and BeginEndpointReset calls accept only
    /// strictly larger values.
    /// </summary>
    public RendererModelContextCoordinator(
        long endpointLifecycleGeneration = 0,
        long ownerLeaseGeneration = 0,
        bool ownerActive = true,
        bool endpointReady = true)
    {
        if (endpointLifecycleGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(endpointLifecycleGeneration));
        }

        if (ownerLeaseGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ownerLeaseGeneration));
        }

        EndpointLifecycleGeneration = endpointLifecycleGeneration;
        OwnerLeaseGeneration = ownerLeaseGeneration;
        IsOwnerActive = ownerActive;
        IsEndpointReady = endpointReady;
    }

    public long EndpointLifecycleGeneration { get; private set; }

    public long OwnerLeaseGeneration { get; private set; }

    public bool IsOwnerActive { get; private set; }

    public bool IsEndpointReady { get; private set; }

    /// <summary>
    /// Latest state accepted by UpdateDesired, or rewritten by alias completion. It is cleared
    /// together with all other owner-scoped state.
    /// </summary>
    public CurrentDesiredModelContext? CurrentDesiredModelContext { get; private set; }

    /// <summary>
    /// Last successfully loaded context, advanced in place by spec-apply and motion completions. An
    /// endpoint reset does not clear it, which is why most reads go through ResidentModelContext.
    /// </summary>
    public ActiveModelContext? ActiveModelContext { get; private set; }

    /// <summary>
    /// Yields ActiveModelContext only when it was loaded under the current lease and endpoint
    /// generation while both owner and endpoint are ready. For example, after BeginEndpointReset(5)
    /// a context loaded at generation 4 stays in ActiveModelContext but reads as null here.
    /// </summary>
    public ActiveModelContext? ResidentModelContext =>
        IsOwnerActive
        && IsEndpointReady
        && ActiveModelContext?.OwnerLeaseGeneration == OwnerLeaseGeneration
        && ActiveModelContext.ResidentEndpointLifecycleGeneration == EndpointLifecycleGeneration
            ? ActiveModelContext
            : null;

    /// <summary>
    /// Issues a proof only when the resident model is the desired identity, nothing is loading, and
    /// no barrier or spec or motion work is pending, dispatched or failed. The proof carries the
    /// desired revisions rather than the resident ones.
    /// </summary>
    public bool TryCreateResidentContextProof(out RendererResidentContextProof? proof)
    {
        var desired = CurrentDesiredModelContext;
        var resident = ResidentModelContext;
        // Spec catch-up accepts an applied revision at or above the desired one, while the motion
        // source revision must match exactly.
        if (desired is null
            || resident is null
            || InFlightModelContext is not null
            || !Equals(resident.Identity, desired.Identity)
            || resident.AppliedVrmLoadSpecRevision < desired.VrmLoadSpecRevision
            || resident.MotionSourceRevision != desired.MotionSourceRevision
            || FailedModelIntentBarrier is not null
            || PendingSpecApply is not null
            || _dispatchedSpecApply is not null
            || _failedSpecApply is not null
            || PendingMotionSourceActivation is not null
            || _dispatchedMotionSourceActivation is not null
            || _failedMotionSourceActivation is not null)
        {
            proof = null;
            return false;
        }

        proof = new RendererResidentContextProof(
            resident.OwnerLeaseGeneration,
            resident.ResidentEndpointLifecycleGeneration,
            resident.Identity,
            desired.VrmLoadSpecRevision,
            desired.MotionSourceRevision);
        return true;
    }

    /// <summary>
    /// Reports ResidentModelContext rather than ActiveModelContext, so a context from an old
    /// endpoint or lease shows as null. Both catch-up states are recomputed on each call.
    /// </summary>
    public RendererModelContextSnapshot GetSnapshot() =>
        new(
            EndpointLifecycleGeneration,
            OwnerLeaseGeneration,
            IsOwnerActive,
            IsEndpointReady,
            CurrentDesiredModelContext,
            InFlightModelContext,
            ResidentModelContext,
            FailedModelIntentBarrier,
            CreateVrmSpecCatchUpSnapshot(),
            CreateMotionSourceCatchUpSnapshot());

    /// <summary>
    /// Load returned by StartLoad and not yet completed or abandoned. While it is set, new desired
    /// state goes to QueuedDesiredModelContext instead of starting another load.
    /// </summary>
    public InFlightModelContext? InFlightModelContext { get; private set; }

    /// <summary>
    /// Desired state that arrived during a load and names a different identity from the one
    /// loading. CompleteLoad uses it to decide whether to chain a follow-up load.
    /// </summary>
    public CurrentDesiredModelContext? QueuedDesiredModelContext { get; private set; }

    /// <summary>
    /// Spec-apply work computed by EnsurePendingSpecApply and waiting to be taken by
    /// TryBeginSpecApply.
    /// </summary>
    public PendingSpecApply? PendingSpecApply { get; private set; }

    public PendingSpecApply? DispatchedSpecApply => _dispatchedSpecApply;

    public PendingSpecApply? FailedSpecApply => _failedSpecApply;

    public PendingMotionSourceActivation? PendingMotionSourceActivation { get; private set; }

    public PendingMotionSourceActivation? DispatchedMotionSourceActivation =>
        _dispatchedMotionSourceActivation;

    /// <summary>
    /// Records an identity whose load failed under given generations. EvaluateCurrentDesired will
    /// not start that identity again under those same generations; a retry, reload, chained load or
    /// endpoint resume clears it.
    /// </summary>
    public FailedModelIntentBarrier? FailedModelIntentBarrier { get; private set; }

    /// <summary>
    /// Returns false for a stale lease or an owner that is already inactive, so only the current
    /// owner can deactivate. On success all owner-scoped state is dropped, and CompleteLoad rejects
    /// any later report because the owner is inactive.
    /// </summary>
    public bool DeactivateOwner(long ownerLeaseGeneration)
    {
        if (!IsOwnerActive || ownerLeaseGeneration != OwnerLeaseGeneration)
        {
            return false;
        }

        IsOwnerActive = false;
        ClearOwnerScopedState();
        return true;
    }

    /// <summary>
    /// Requires the previous owner to be deactivated and a strictly larger lease; for example, with
    /// current lease 3 it accepts 4 or more and rejects 3. Work stamped with the old lease no
    /// longer matches afterwards.
    /// </summary>
    public void ActivateOwner(long nextOwnerLeaseGeneration)
    {
        if (IsOwnerActive)
        {
            throw new InvalidOperationException("The current renderer owner must be deactivated first.");
        }

        if (nextOwnerLeaseGeneration <= OwnerLeaseGeneration)
        {
            throw new ArgumentOutOfRangeException(
                nameof(nextOwnerLeaseGeneration),
                "Owner lease generation must advance.");
        }

        OwnerLeaseGeneration = nextOwnerLeaseGeneration;
        IsOwnerActive = true;
        ClearOwnerScopedState();
    }

    /// <summary>
    /// Resets owner-scoped state while keeping the owner active and the lease unchanged. Returns
    /// false if the given lease is not the current active one.
    /// </summary>
    internal bool ClearActiveOwnerState(long ownerLeaseGeneration)
    {
        if (!IsOwnerActive || OwnerLeaseGeneration != ownerLeaseGeneration)
        {
            return false;
        }

        ClearOwnerScopedState();
        return true;
    }

    /// <summary>
    /// Checks the new state against the previous desired state before storing it: spec, intent and
    /// motion revisions may not decrease, and an unchanged spec or motion revision must carry equal
    /// content. Returns a load to send when one is needed now, otherwise null.
    /// </summary>
    public InFlightModelContext? UpdateDesired(CurrentDesiredModelContext desired)
    {
        ArgumentNullException.ThrowIfNull(desired);
        if (!IsOwnerActive)
        {
            throw new InvalidOperationException("An inactive renderer owner cannot publish desired model state.");
        }

        var previous = CurrentDesiredModelContext;
        if (previous is not null && desired.VrmLoadSpecRevision < previous.VrmLoadSpecRevision)
        {
            throw new ArgumentOutOfRangeException(
                nameof(desired),
                "VRM load spec revision must not move backwards.");
        }

        // Catch-up decisions compare revisions only, so reusing a revision for different content
        // is rejected. An equal revision with equal content is accepted as a repeat.
        if (previous is not null
            && desired.VrmLoadSpecRevision == previous.VrmLoadSpecRevision
            && !desired.LoadSpec.ContentEquals(previous.LoadSpec))
        {
            throw new ArgumentException(
                "A different VRM load payload requires a new spec revision.",
                nameof(desired));
        }

        if (previous is not null && desired.Identity.ModelIntentRevision < previous.Identity.ModelIntentRevision)
        {
            throw new ArgumentOutOfRangeException(
                nameof(desired),
                "Model intent revision must not move backwards.");
        }

        if (previous is not null && desired.MotionSourceRevision < previous.MotionSourceRevision)
        {
            throw new ArgumentOutOfRangeException(
                nameof(desired),
                "Motion source revision must not move backwards.");
        }

        // MotionSourcesEqual treats two nulls as equal, so a null source may be republished under
        // the same revision.
        if (previous is not null
            && desired.MotionSourceRevision == previous.MotionSourceRevision
            && !MotionSourcesEqual(desired.MotionSource, previous.MotionSource))
        {
            throw new ArgumentException(
                "A different motion source requires a new source revision.",
                nameof(desired));
        }

        // Desired state is stored before the in-flight check, so snapshots and the eventual load
        // completion see it even while a load is running.
        CurrentDesiredModelContext = desired;
        if (InFlightModelContext is not null)
        {
            // A desire for the identity already loading empties the queue, since that load covers
            // it. Any other identity replaces the queued one, so only the latest is kept.
            QueuedDesiredModelContext = Equals(desired.Identity, InFlightModelContext.Identity)
                ? null
                : desired;
            return null;
        }

        return EvaluateCurrentDesired();
    }

    /// <summary>
    /// Fills in the asset id on every stored identity that matches the expected character, intent
    /// revision and persistent path, so Equals comparisons between the stored contexts keep
    /// agreeing. Returns false when the desired identity does not match.
    /// </summary>
    public bool TryCompleteVrmIdentityAlias(
        ModelIntentIdentity expectedIdentity,
        Guid assetId)
    {
        ArgumentNullException.ThrowIfNull(expectedIdentity);

        // An empty GUID is rejected before it can be written into any identity.
        if (assetId == Guid.Empty)
        {
            throw new ArgumentException("VRM asset ID must not be empty.", nameof(assetId));
        }

        var desired = CurrentDesiredModelContext;
        if (desired is null
            || !MatchesAliasIntent(desired.Identity, expectedIdentity, assetId))
        {
            return false;
        }

        // If completion returns the same instance for the desired identity, it is treated as
        // already complete; the call returns true and leaves every other stored context untouched.
        if (ReferenceEquals(
            desired.Identity.VrmIdentity.CompleteAssetAlias(assetId),
            desired.Identity.VrmIdentity))
        {
            return true;
        }

        // Desired is rewritten first. Each block below applies the same completion to one stored
        // context and replaces it only when a new instance comes back, so contexts for other
        // intents keep their identities.
        CurrentDesiredModelContext = desired.WithIdentity(
            CompleteAlias(desired.Identity));

        var inFlight = InFlightModelContext;
        if (inFlight is not null)
        {
            var completed = CompleteAlias(inFlight.Identity);
            if (!ReferenceEquals(completed, inFlight.Identity))
            {
                InFlightModelContext = inFlight.WithIdentity(completed);
            }
        }

        var queued = QueuedDesiredModelContext;
        if (queued is not null)
        {
            var completed = CompleteAlias(queued.Identity);
            if (!ReferenceEquals(completed, queued.Identity))
            {
                QueuedDesiredModelContext = queued.WithIdentity(completed);
            }
        }

        var resident = ActiveModelContext;
        if (resident is not null)
        {
            var completed = CompleteAlias(resident.Identity);
            if (!ReferenceEquals(completed, resident.Identity))
            {
                ActiveModelContext = resident.WithIdentity(completed);
            }
        }

        var failedBarrier = FailedModelIntentBarrier;
        if (failedBarrier is not null)
        {
            var completed = CompleteAlias(failedBarrier.Identity);
            if (!ReferenceEquals(completed, failedBarrier.Identity))
            {
                FailedModelIntentBarrier = failedBarrier.WithIdentity(completed);
            }
        }

        var pendingSpec = PendingSpecApply;
        if (pendingSpec is not null)
        {
            var completed = CompleteAlias(pendingSpec.Identity);
            if (!ReferenceEquals(completed, pendingSpec.Identity))
            {
                PendingSpecApply = pendingSpec.WithIdentity(completed);
            }
        }

        var dispatchedSpec = _dispatchedSpecApply;
        if (dispatchedSpec is not null)
        {
            var completed = CompleteAlias(dispatchedSpec.Identity);
            if (!ReferenceEquals(completed, dispatchedSpec.Identity))
            {
                _dispatchedSpecApply = dispatchedSpec.WithIdentity(completed);
            }
        }

        var failedSpec = _failedSpecApply;
        if (failedSpec is not null)
        {
            var completed = CompleteAlias(failedSpec.Identity);
            if (!ReferenceEquals(completed, failedSpec.Identity))
            {
                _failedSpecApply = failedSpec.WithIdentity(completed);
            }
        }

        var pendingMotion = PendingMotionSourceActivation;
        if (pendingMotion is not null)
        {
            var completed = CompleteAlias(pendingMotion.Identity);
            if (!ReferenceEquals(completed, pendingMotion.Identity))
            {
                PendingMotionSourceActivation = pendingMotion.WithIdentity(completed);
            }
        }

        var dispatchedMotion = _dispatchedMotionSourceActivation;
        if (dispatchedMotion is not null)
        {
            var completed = CompleteAlias(dispatchedMotion.Identity);
            if (!ReferenceEquals(completed, dispatchedMotion.Identity))
            {
                _dispatchedMotionSourceActivation = dispatchedMotion.WithIdentity(completed);
            }
        }

        var failedMotion = _failedMotionSourceActivation;
        if (failedMotion is not null)
        {
            var completed = CompleteAlias(failedMotion.Identity);
            if (!ReferenceEquals(completed, failedMotion.Identity))
            {
                _failedMotionSourceActivation = failedMotion.WithIdentity(completed);
            }
        }

        return true;

        // Identities that do not match are returned unchanged, which lets each caller above detect
        // a no-op by reference.
        ModelIntentIdentity CompleteAlias(ModelIntentIdentity identity) =>
            MatchesAliasIntent(identity, expectedIdentity, assetId)
                ? identity.WithVrmIdentity(identity.VrmIdentity.CompleteAssetAlias(assetId))
                : identity;
    }

    /// <summary>
    /// Accepts a report only when it matches the in-flight request id, both the reported and the
    /// current endpoint generation, and the current lease, with the owner active. Anything else
    /// returns Accepted false and changes no state.
    /// </summary>
    public ModelLoadCompletionResult CompleteLoad(
        ModelLoadRequestId loadRequestId,
        long endpointLifecycleGeneration,
        bool succeeded)
    {
        var attempted = InFlightModelContext;
        if (attempted is null
            || attempted.LoadRequestId != loadRequestId
            || attempted.EndpointLifecycleGeneration != endpointLifecycleGeneration
            || attempted.EndpointLifecycleGeneration != EndpointLifecycleGeneration
            || attempted.OwnerLeaseGeneration != OwnerLeaseGeneration
            || !IsOwnerActive)
        {
            return new ModelLoadCompletionResult(Accepted: false, NextLoad: null);
        }

        // The queue is read before it is cleared because it decides below whether a follow-up load
        // is chained.
        var queued = QueuedDesiredModelContext;
        InFlightModelContext = null;
        QueuedDesiredModelContext = null;
        // Any spec or motion work belonged to the earlier resident, so it is dropped; on success
        // it is rebuilt from the new resident.
        ClearSpecApplyWork();
        ClearMotionSourceActivationWork();

        if (succeeded)
        {
            // The new active context starts at the attempt's spec and motion revisions, so later
            // spec applies cover only revisions published after the load began.
            ActiveModelContext = new ActiveModelContext(
                attempted.Identity,
                attempted.EndpointLifecycleGeneration,
                attempted.OwnerLeaseGeneration,
                attempted.VrmLoadSpecRevision,
                attempted.MotionSourceRevision,
                attempted.MotionSource);
            // A success for the barrier's identity lifts the barrier. A failure installs one, so
            // EvaluateCurrentDesired does not restart the same identity under the same
            // generations.
            if (FailedModelIntentBarrier?.Identity == attempted.Identity)
            {
                FailedModelIntentBarrier = null;
            }
        }
        else
        {
            FailedModelIntentBarrier = new FailedModelIntentBarrier(
                attempted.EndpointLifecycleGeneration,
                attempted.OwnerLeaseGeneration,
                attempted.Identity);
        }

        var desired = CurrentDesiredModelContext;
        if (desired is null)
        {
            return new ModelLoadCompletionResult(Accepted: true, NextLoad: null);
        }

        // When the desired identity is the one just loaded, a success queues catch-up for any spec
        // or motion revisions published meanwhile. A failure leaves the barrier in place and
        // issues nothing.
        if (Equals(desired.Identity, attempted.Identity))
        {
            if (succeeded)
            {
                EnsurePendingSpecApply();
                EnsurePendingMotionSourceActivation();
            }

            return new ModelLoadCompletionResult(Accepted: true, NextLoad: null);
        }

        // A follow-up load is chained only when the queue holds the current desired identity and
        // it differs from the attempted one. For example, while A is loading, B is published;
        // completing A starts B whether A succeeded or failed.
        var queuedDifferentIntent = queued is not null
            && Equals(queued.Identity, desired.Identity)
            && !Equals(queued.Identity, attempted.Identity);
        if (!queuedDifferentIntent || !CanIssueWork)
        {
            return new ModelLoadCompletionResult(Accepted: true, NextLoad: null);
        }

        // The barrier from a failed attempt is cleared before loading a different identity, since
        // it no longer names the desired one.
        FailedModelIntentBarrier = null;
        return new ModelLoadCompletionResult(
            Accepted: true,
            NextLoad: StartLoad(desired));
    }

    /// <summary>
    /// Treats a load that could not be sent as a failed completion, so it raises the barrier and
    /// may chain a queued load. It is subject to the same matching checks as CompleteLoad.
    /// </summary>
    public ModelLoadCompletionResult FailLoadEnqueue(InFlightModelContext attemptedLoad)
    {
        ArgumentNullException.ThrowIfNull(attemptedLoad);
        return CompleteLoad(
            attemptedLoad.LoadRequestId,
            attemptedLoad.EndpointLifecycleGeneration,
            succeeded: false);
    }

    /// <summary>
    /// Drops a matching in-flight load without raising a barrier or chaining a load. Unlike
    /// CompleteLoad, it does not check the current endpoint generation or whether the owner is
    /// active. Desired state stays, so a later UpdateDesired or ReloadCurrentDesired can start the
    /// load again.
    /// </summary>
    public bool AbandonLoadEnqueue(InFlightModelContext attemptedLoad)
    {
        ArgumentNullException.ThrowIfNull(attemptedLoad);
        var active = InFlightModelContext;
        if (active is null
            || active.LoadRequestId != attemptedLoad.LoadRequestId
            || active.EndpointLifecycleGeneration != attemptedLoad.EndpointLifecycleGeneration
            || active.OwnerLeaseGeneration != attemptedLoad.OwnerLeaseGeneration)
        {
            return false;
        }

        InFlightModelContext = null;
        QueuedDesiredModelContext = null;
        ClearSpecApplyWork();
        ClearMotionSourceActivationWork();
        return true;
    }

    /// <summary>
    /// True only for the caller's current generations, with work issuable, nothing loading, and a
    /// failure tied to the desired state. That failure is either a barrier on the desired identity
    /// or failed spec or motion work for the desired revisions.
    /// </summary>
    public bool CanRetryCurrentDesired(
        long endpointLifecycleGeneration,
        long ownerLeaseGeneration)
    {
        var desired = CurrentDesiredModelContext;
        var barrier = FailedModelIntentBarrier;
        var failedSpec = _failedSpecApply;
        var failedMotion = _failedMotionSourceActivation;
        return endpointLifecycleGeneration == EndpointLifecycleGeneration
            && ownerLeaseGeneration == OwnerLeaseGeneration
            && CanIssueWork
            && InFlightModelContext is null
            && desired is not null
            && ((barrier is not null
                    && barrier.EndpointLifecycleGeneration == endpointLifecycleGeneration
                    && barrier.OwnerLeaseGeneration == ownerLeaseGeneration
                    && Equals(barrier.Identity, desired.Identity))
                || (failedSpec is not null && IsSpecWorkForDesired(failedSpec, desired))
                || (failedMotion is not null && IsMotionSourceWorkForDesired(failedMotion, desired)));
    }

    /// <summary>
    /// Same checks as the retry test but without requiring a prior failure, so a reload can be
    /// forced even when the resident model already matches.
    /// </summary>
    public bool CanReloadCurrentDesired(
        long endpointLifecycleGeneration,
        long ownerLeaseGeneration) =>
        endpointLifecycleGeneration == EndpointLifecycleGeneration
        && ownerLeaseGeneration == OwnerLeaseGeneration
        && CanIssueWork
        && InFlightModelContext is null
        && CurrentDesiredModelContext is not null;

    /// <summary>
    /// Passes the current generations, so the generation checks always pass and only the remaining
    /// conditions apply.
    /// </summary>
    public InFlightModelContext? RetryCurrentDesired() =>
        RetryCurrentDesired(EndpointLifecycleGeneration, OwnerLeaseGeneration);

    /// <summary>
    /// A retry always reloads the whole model. StartLoad clears failed spec and motion work, so a
    /// failed spec apply is retried through a fresh load rather than a second apply.
    /// </summary>
    public InFlightModelContext? RetryCurrentDesired(
        long endpointLifecycleGeneration,
        long ownerLeaseGeneration)
    {
        if (!CanRetryCurrentDesired(
            endpointLifecycleGeneration,
            ownerLeaseGeneration))
        {
            return null;
        }

        FailedModelIntentBarrier = null;
        return StartLoad(CurrentDesiredModelContext!);
    }

    public InFlightModelContext? ReloadCurrentDesired() =>
        ReloadCurrentDesired(EndpointLifecycleGeneration, OwnerLeaseGeneration);

    public InFlightModelContext? ReloadCurrentDesired(
        long endpointLifecycleGeneration,
        long ownerLeaseGeneration)
    {
        if (!CanReloadCurrentDesired(
            endpointLifecycleGeneration,
            ownerLeaseGeneration))
        {
            return null;
        }

        FailedModelIntentBarrier = null;
        return StartLoad(CurrentDesiredModelContext!);
    }

    /// <summary>
    /// Hands out pending spec-apply work only when nothing is dispatched. Stale pending work is
    /// recomputed and the call returns false, leaving any fresh item for the next call.
    /// </summary>
    public bool TryBeginSpecApply(out SpecApplyDispatch? dispatch)
    {
        dispatch = null;
        if (_dispatchedSpecApply is not null || PendingSpecApply is null)
        {
            return false;
        }

        if (!IsPendingSpecApplyCurrent(PendingSpecApply))
        {
            PendingSpecApply = null;
            EnsurePendingSpecApply();
            return false;
        }

        var work = PendingSpecApply;
        _dispatchedSpecApply = work;
        PendingSpecApply = null;
        // IsPendingSpecApplyCurrent confirmed that desired is non-null and at the work's revision,
        // so these overrides belong to the revision being applied.
        dispatch = new SpecApplyDispatch(
            work,
            CurrentDesiredModelContext!.LoadSpec.ExpressionOverridesSnapshot);
        return true;
    }

    /// <summary>
    /// Matches the report to the dispatched item by generations, revision and identity, tolerating
    /// a missing asset id. Unmatched reports return false for both flags. The second flag says
    /// whether the resident's applied revision advanced.
    /// </summary>
    public SpecApplyCompletionResult CompleteSpecApply(
        PendingSpecApply work,
        bool succeeded)
    {
        ArgumentNullException.ThrowIfNull(work);
        var dispatched = _dispatchedSpecApply;
        if (dispatched is null || !SpecApplyKeysCorrelate(dispatched, work))
        {
            return new SpecApplyCompletionResult(false, false);
        }

        _dispatchedSpecApply = null;
        // A success counts only if the work is still current; a success for superseded work is
        // accepted but changes nothing. A failure is recorded even if the work was superseded.
        var observationMayUpdate = succeeded && IsPendingSpecApplyCurrent(dispatched);
        if (observationMayUpdate)
        {
            // IsPendingSpecApplyCurrent proved the resident is non-null, and ResidentModelContext
            // returns ActiveModelContext, so the null-forgiving access holds.
            ActiveModelContext = ActiveModelContext!.WithAppliedSpecRevision(
                dispatched.VrmLoadSpecRevision);
            _failedSpecApply = null;
        }
        else if (!succeeded)
        {
            _failedSpecApply = dispatched;
        }

        // Both queues are recomputed: a newer spec revision may be waiting, and motion activation
        // is gated on the spec being caught up with no spec work pending or dispatched.
        EnsurePendingSpecApply();
        EnsurePendingMotionSourceActivation();
        return new SpecApplyCompletionResult(true, observationMayUpdate);
    }

    /// <summary>
    /// Frees the dispatch slot without recording success or failure and without requeuing. A later
    /// call that reaches EnsurePendingSpecApply, such as UpdateDesired for the resident identity,
    /// queues the same work again.
    /// </summary>
    public bool AbandonSpecApply(PendingSpecApply work)
    {
        ArgumentNullException.ThrowIfNull(work);
        var dispatched = _dispatchedSpecApply;
        if (dispatched is null || !SpecApplyKeysCorrelate(dispatched, work))
        {
            return false;
        }

        _dispatchedSpecApply = null;
        return true;
    }

    /// <summary>
    /// Mirrors TryBeginSpecApply, and also keeps the desired motion source in
    /// _dispatchedMotionSource so the completion records what was sent.
    /// </summary>
    public bool TryBeginMotionSourceActivation(
        out MotionSourceActivationDispatch? dispatch)
    {
        dispatch = null;
        if (_dispatchedMotionSourceActivation is not null
            || PendingMotionSourceActivation is null)
        {
            return false;
        }

        if (!IsPendingMotionSourceActivationCurrent(PendingMotionSourceActivation))
        {
            PendingMotionSourceActivation = null;
            EnsurePendingMotionSourceActivation();
            return false;
        }

        var work = PendingMotionSourceActivation;
        _dispatchedMotionSourceActivation = work;
        _dispatchedMotionSource = CurrentDesiredModelContext!.MotionSource;
        PendingMotionSourceActivation = null;
        dispatch = new MotionSourceActivationDispatch(work, _dispatchedMotionSource);
        return true;
    }

    /// <summary>
    /// Uses the same correlation rules as spec apply plus the motion source revision. On a current
    /// success, the resident takes both the revision and the source kept at dispatch.
    /// </summary>
    public MotionSourceActivationCompletionResult CompleteMotionSourceActivation(
        PendingMotionSourceActivation work,
        bool succeeded)
    {
        ArgumentNullException.ThrowIfNull(work);
        var dispatched = _dispatchedMotionSourceActivation;
        if (dispatched is null || !MotionSourceActivationKeysCorrelate(dispatched, work))
        {
            return new MotionSourceActivationCompletionResult(false, false);
        }

        // Kept before the field is cleared so it can still be written into the active context
        // below.
        var publishedSource = _dispatchedMotionSource;
        _dispatchedMotionSourceActivation = null;
        _dispatchedMotionSource = null;
        var observationMayUpdate = succeeded && IsPendingMotionSourceActivationCurrent(dispatched);
        if (observationMayUpdate)
        {
            ActiveModelContext = ActiveModelContext!.WithMotionSource(
                dispatched.MotionSourceRevision,
                publishedSource);
            _failedMotionSourceActivation = null;
        }
        else if (!succeeded)
        {
            _failedMotionSourceActivation = dispatched;
        }

        // Only the motion queue is recomputed; this method leaves spec-apply state as it was.
        EnsurePendingMotionSourceActivation();
        return new MotionSourceActivationCompletionResult(
            true,
            observationMayUpdate);
    }

    /// <summary>
    /// Advances the endpoint generation and marks the endpoint not ready, dropping the in-flight
    /// load, the queue, the barrier and all spec and motion work. ActiveModelContext is kept but no
    /// longer reads as resident, and reports stamped with the old generation are rejected.
    /// </summary>
    public void BeginEndpointReset(long nextEndpointLifecycleGeneration)
    {
        if (nextEndpointLifecycleGeneration <= EndpointLifecycleGeneration)
        {
            throw new ArgumentOutOfRangeException(
                nameof(nextEndpointLifecycleGeneration),
                "Endpoint lifecycle generation must advance.");
        }

        EndpointLifecycleGeneration = nextEndpointLifecycleGeneration;
        IsEndpointReady = false;
        InFlightModelContext = null;
        QueuedDesiredModelContext = null;
        FailedModelIntentBarrier = null;
        ClearSpecApplyWork();
        ClearMotionSourceActivationWork();
    }

    /// <summary>
    /// A second call while the endpoint is ready does nothing. Because the old resident no longer
    /// counts, an active owner with desired state gets a fresh load, and any barrier is set aside.
    /// </summary>
    public InFlightModelContext? ResumeAfterEndpointReset()
    {
        if (IsEndpointReady)
        {
            return null;
        }

        IsEndpointReady = true;
        if (!IsOwnerActive || CurrentDesiredModelContext is null)
        {
            return null;
        }

        FailedModelIntentBarrier = null;
        return StartLoad(CurrentDesiredModelContext);
    }

    /// <summary>
    /// Shared gate for issuing any load, spec or motion work.
    /// </summary>
    private bool CanIssueWork => IsOwnerActive && IsEndpointReady;

    /// <summary>
    /// Reports how far the resident's applied spec revision lags the desired one, checking in
    /// order: no desired state, not resident, failed, dispatched, pending, then current. For
    /// example, desired 7 with applied 5 and pending work for 7 gives Pending; once applied reaches
    /// 7 it gives Current.
    /// </summary>
    private RendererModelContextRevisionSnapshot CreateVrmSpecCatchUpSnapshot()
    {
        var desired = CurrentDesiredModelContext;
        var resident = ResidentModelContext;
        long? desiredRevision = desired?.VrmLoadSpecRevision;
        long? appliedRevision = resident?.AppliedVrmLoadSpecRevision;
        if (desired is null)
        {
            return new RendererModelContextRevisionSnapshot(
                desiredRevision,
                appliedRevision,
                RendererModelContextCatchUpState.Unavailable);
        }

        if (InFlightModelContext is not null
            || resident is null
            || !Equals(resident.Identity, desired.Identity))
        {
            return new RendererModelContextRevisionSnapshot(
                desiredRevision,
                appliedRevision,
                RendererModelContextCatchUpState.AwaitingResident);
        }

        var failed = _failedSpecApply;
        if (failed is not null && IsSpecWorkForDesired(failed, desired))
        {
            return new RendererModelContextRevisionSnapshot(
                desiredRevision,
                appliedRevision,
                RendererModelContextCatchUpState.Failed);
        }

        var dispatched = _dispatchedSpecApply;
        if (dispatched is not null && IsSpecWorkForDesired(dispatched, desired))
        {
            return new RendererModelContextRevisionSnapshot(
                desiredRevision,
                appliedRevision,
                RendererModelContextCatchUpState.Dispatched);
        }

        var pending = PendingSpecApply;
        if (pending is not null && IsSpecWorkForDesired(pending, desired))
        {
            return new RendererModelContextRevisionSnapshot(
                desiredRevision,
                appliedRevision,
                RendererModelContextCatchUpState.Pending);
        }

        // With no matching work, a caught-up resident reports Current. A lag with no work behind
        // it, such as after an abandoned apply, reports Unavailable.
        return new RendererModelContextRevisionSnapshot(
            desiredRevision,
            appliedRevision,
            resident.AppliedVrmLoadSpecRevision >= desired.VrmLoadSpecRevision
                ? RendererModelContextCatchUpState.Current
                : RendererModelContextCatchUpState.Unavailable);
    }

    /// <summary>
    /// Follows the spec ladder with AwaitingSpec added: motion reports nothing beyond AwaitingSpec
    /// until the spec snapshot is Current, matching the gate in
    /// EnsurePendingMotionSourceActivation.
    /// </summary>
    private RendererModelContextRevisionSnapshot CreateMotionSourceCatchUpSnapshot()
    {
        var desired = CurrentDesiredModelContext;
        var resident = ResidentModelContext;
        long? desiredRevision = desired?.MotionSourceRevision;
        long? appliedRevision = resident?.MotionSourceRevision;
        if (desired is null)
        {
            return new RendererModelContextRevisionSnapshot(
                desiredRevision,
                appliedRevision,
                RendererModelContextCatchUpState.Unavailable);
        }

        if (InFlightModelContext is not null
            || resident is null
            || !Equals(resident.Identity, desired.Identity))
        {
            return new RendererModelContextRevisionSnapshot(
                desiredRevision,
                appliedRevision,
                RendererModelContextCatchUpState.AwaitingResident);
        }

        var vrmSpecSnapshot = CreateVrmSpecCatchUpSnapshot();
        if (vrmSpecSnapshot.State != RendererModelContextCatchUpState.Current)
        {
            return new RendererModelContextRevisionSnapshot(
                desiredRevision,
                appliedRevision,
                RendererModelContextCatchUpState.AwaitingSpec);
        }

        var failed = _failedMotionSourceActivation;
        if (failed is not null && IsMotionSourceWorkForDesired(failed, desired))
        {
            return new RendererModelContextRevisionSnapshot(
                desiredRevision,
                appliedRevision,
                RendererModelContextCatchUpState.Failed);
        }

        var dispatched = _dispatchedMotionSourceActivation;
        if (dispatched is not null && IsMotionSourceWorkForDesired(dispatched, desired))
        {
            return new RendererModelContextRevisionSnapshot(
                desiredRevision,
                appliedRevision,
                RendererModelContextCatchUpState.Dispatched);
        }

        var pending = PendingMotionSourceActivation;
        if (pending is not null && IsMotionSourceWorkForDesired(pending, desired))
        {
            return new RendererModelContextRevisionSnapshot(
                desiredRevision,
                appliedRevision,
                RendererModelContextCatchUpState.Pending);
        }

        // Exact equality is required here, unlike the spec check, which accepts an applied
        // revision at or above the desired one.
        return new RendererModelContextRevisionSnapshot(
            desiredRevision,
            appliedRevision,
            resident.MotionSourceRevision == desired.MotionSourceRevision
                ? RendererModelContextCatchUpState.Current
                : RendererModelContextCatchUpState.Unavailable);
    }

    /// <summary>
    /// Matches on character id compared ordinally, intent revision and persistent path. Either side
    /// may lack an asset id, but one that is present must equal assetId. For example, a candidate
    /// without an id matches; a candidate already holding a different id does not.
    /// </summary>
    private static bool MatchesAliasIntent(
        ModelIntentIdentity candidate,
        ModelIntentIdentity expected,
        Guid assetId) =>
        string.Equals(candidate.CharacterId, expected.CharacterId, StringComparison.Ordinal)
        && candidate.ModelIntentRevision == expected.ModelIntentRevision
        && candidate.VrmIdentity.HasSamePersistentPath(expected.VrmIdentity)
        && (expected.VrmIdentity.AssetId is null
            || expected.VrmIdentity.AssetId == assetId)
        && (candidate.VrmIdentity.AssetId is null
            || candidate.VrmIdentity.AssetId == assetId);

    /// <summary>
    /// The reference check covers two nulls and the same instance. Otherwise both must be non-null
    /// with equal content.
    /// </summary>
    private static bool MotionSourcesEqual(
        RendererMotionSourceSnapshot? left,
        RendererMotionSourceSnapshot? right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        return left is not null
            && right is not null
            && left.ContentEquals(right);
    }

    /// <summary>
    /// With no load running, this returns nothing if work cannot be issued or a barrier names this
    /// identity under the current generations. It queues spec or motion catch-up if the resident
    /// already matches, and otherwise starts a fresh load. A barrier for another identity or older
    /// generations is discarded along the way.
    /// </summary>
    private InFlightModelContext? EvaluateCurrentDesired()
    {
        var desired = CurrentDesiredModelContext;
        if (!CanIssueWork || desired is null || InFlightModelContext is not null)
        {
            return null;
        }

        var barrier = FailedModelIntentBarrier;
        if (barrier is not null)
        {
            if (barrier.EndpointLifecycleGeneration == EndpointLifecycleGeneration
                && barrier.OwnerLeaseGeneration == OwnerLeaseGeneration
                && Equals(barrier.Identity, desired.Identity))
            {
                return null;
            }

            FailedModelIntentBarrier = null;
        }

        var resident = ResidentModelContext;
        if (resident is not null && Equals(resident.Identity, desired.Identity))
        {
            EnsurePendingSpecApply();
            EnsurePendingMotionSourceActivation();
            return null;
        }

        return StartLoad(desired);
    }

    /// <summary>
    /// Each load discards all spec and motion work and the queue, since they refer to the earlier
    /// resident. The returned context is also stored as the in-flight load.
    /// </summary>
    private InFlightModelContext StartLoad(CurrentDesiredModelContext desired)
    {
        ClearSpecApplyWork();
        ClearMotionSourceActivationWork();
        QueuedDesiredModelContext = null;
        var loadRequestId = new ModelLoadRequestId(checked(_nextLoadRequestId += 1));
        var context = new InFlightModelContext(
            loadRequestId,
            EndpointLifecycleGeneration,
            OwnerLeaseGeneration,
            desired);
        InFlightModelContext = context;
        return context;
    }

    /// <summary>
    /// Derives the spec-apply work the resident needs, or null. For example, desired revision 7
    /// with applied 5 on the same identity queues work for 7, while applied 7 queues nothing. Work
    /// equal to the dispatched or failed item is not queued again.
    /// </summary>
    private void EnsurePendingSpecApply()
    {
        var desired = CurrentDesiredModelContext;
        var resident = ResidentModelContext;
        if (!CanIssueWork
            || InFlightModelContext is not null
            || desired is null
            || resident is null
            || !Equals(resident.Identity, desired.Identity)
            || desired.VrmLoadSpecRevision <= resident.AppliedVrmLoadSpecRevision)
        {
            PendingSpecApply = null;
            return;
        }

        var candidate = new PendingSpecApply(
            EndpointLifecycleGeneration,
            OwnerLeaseGeneration,
            desired.Identity,
            desired.VrmLoadSpecRevision);
        if (Equals(_dispatchedSpecApply, candidate) || Equals(_failedSpecApply, candidate))
        {
            PendingSpecApply = null;
            return;
        }

        PendingSpecApply = candidate;
    }

    /// <summary>
    /// Rechecks an item against live state, because desired state, resident or generations may have
    /// moved since it was made. The item must equal the desired revision and still be ahead of the
    /// applied one.
    /// </summary>
    private bool IsPendingSpecApplyCurrent(PendingSpecApply work)
    {
        var desired = CurrentDesiredModelContext;
        var resident = ResidentModelContext;
        return CanIssueWork
            && InFlightModelContext is null
            && desired is not null
            && resident is not null
            && work.EndpointLifecycleGeneration == EndpointLifecycleGeneration
            && work.OwnerLeaseGeneration == OwnerLeaseGeneration
            && Equals(work.Identity, resident.Identity)
            && Equals(work.Identity, desired.Identity)
            && work.VrmLoadSpecRevision == desired.VrmLoadSpecRevision
            && work.VrmLoadSpecRevision > resident.AppliedVrmLoadSpecRevision;
    }

    /// <summary>
    /// Motion activation is queued only after the desired spec revision is applied and no spec work
    /// is pending or dispatched. It carries that spec revision so the current check can confirm the
    /// spec is still applied.
    /// </summary>
    private void EnsurePendingMotionSourceActivation()
    {
        var desired = CurrentDesiredModelContext;
        var resident = ResidentModelContext;
        if (!CanIssueWork
            || InFlightModelContext is not null
            || desired is null
            || resident is null
            || !Equals(resident.Identity, desired.Identity)
            || desired.MotionSourceRevision <= resident.MotionSourceRevision
            || desired.VrmLoadSpecRevision > resident.AppliedVrmLoadSpecRevision
            || PendingSpecApply is not null
            || _dispatchedSpecApply is not null)
        {
            PendingMotionSourceActivation = null;
            return;
        }

        var candidate = new PendingMotionSourceActivation(
            EndpointLifecycleGeneration,
            OwnerLeaseGeneration,
            desired.Identity,
            desired.VrmLoadSpecRevision,
            desired.MotionSourceRevision);
        if (Equals(_dispatchedMotionSourceActivation, candidate)
            || Equals(_failedMotionSourceActivation, candidate))
        {
            PendingMotionSourceActivation = null;
            return;
        }

        PendingMotionSourceActivation = candidate;
    }

    /// <summary>
    /// Besides matching generations and identity, the item's spec revision must still be applied
    /// and its motion revision must equal the desired one while staying ahead of the resident's.
    /// </summary>
    private bool IsPendingMotionSourceActivationCurrent(
        PendingMotionSourceActivation work)
    {
        var desired = CurrentDesiredModelContext;
        var resident = ResidentModelContext;
        return CanIssueWork
            && InFlightModelContext is null
            && desired is not null
            && resident is not null
            && work.EndpointLifecycleGeneration == EndpointLifecycleGeneration
            && work.OwnerLeaseGeneration == OwnerLeaseGeneration
            && Equals(work.Identity, resident.Identity)
            && Equals(work.Identity, desired.Identity)
            && work.VrmLoadSpecRevision == desired.VrmLoadSpecRevision
            && work.VrmLoadSpecRevision <= resident.AppliedVrmLoadSpecRevision
            && work.MotionSourceRevision == desired.MotionSourceRevision
            && work.MotionSourceRevision > resident.MotionSourceRevision;
    }

    /// <summary>
    /// Leaves the generations, readiness flags and load id counter untouched, so request ids keep
    /// increasing across owners.
    /// </summary>
    private void ClearOwnerScopedState()
    {
        CurrentDesiredModelContext = null;
        ActiveModelContext = null;
        InFlightModelContext = null;
        QueuedDesiredModelContext = null;
        FailedModelIntentBarrier = null;
        ClearSpecApplyWork();
        ClearMotionSourceActivationWork();
    }

    private void ClearSpecApplyWork()
    {
        PendingSpecApply = null;
        _dispatchedSpecApply = null;
        _failedSpecApply = null;
    }

    /// <summary>
    /// _dispatchedMotionSource is cleared together with the dispatch it belongs to.
    /// </summary>
    private void ClearMotionSourceActivationWork()
    {
        PendingMotionSourceActivation = null;
        _dispatchedMotionSourceActivation = null;
        _failedMotionSourceActivation = null;
        _dispatchedMotionSource = null;
    }

    /// <summary>
    /// Compares identities with AliasFormsCorrelate rather than Equals, so work counts for the
    /// desired state even when one side lacks the asset id.
    /// </summary>
    private bool IsSpecWorkForDesired(
        PendingSpecApply work,
        CurrentDesiredModelContext desired) =>
        work.EndpointLifecycleGeneration == EndpointLifecycleGeneration
        && work.OwnerLeaseGeneration == OwnerLeaseGeneration
        && work.VrmLoadSpecRevision == desired.VrmLoadSpecRevision
        && AliasFormsCorrelate(work.Identity, desired.Identity);

    private bool IsMotionSourceWorkForDesired(
        PendingMotionSourceActivation work,
        CurrentDesiredModelContext desired) =>
        work.EndpointLifecycleGeneration == EndpointLifecycleGeneration
        && work.OwnerLeaseGeneration == OwnerLeaseGeneration
        && work.VrmLoadSpecRevision == desired.VrmLoadSpecRevision
        && work.MotionSourceRevision == desired.MotionSourceRevision
        && AliasFormsCorrelate(work.Identity, desired.Identity);

    /// <summary>
    /// Compares a reported key with the stored one while ignoring an asset id missing on either
    /// side. A report carrying the identity from before alias completion still matches the
    /// rewritten stored item.
    /// </summary>
    private static bool SpecApplyKeysCorrelate(
        PendingSpecApply current,
        PendingSpecApply observed) =>
        current.EndpointLifecycleGeneration == observed.EndpointLifecycleGeneration
        && current.OwnerLeaseGeneration == observed.OwnerLeaseGeneration
        && current.VrmLoadSpecRevision == observed.VrmLoadSpecRevision
        && AliasFormsCorrelate(current.Identity, observed.Identity);

    private static bool MotionSourceActivationKeysCorrelate(
        PendingMotionSourceActivation current,
        PendingMotionSourceActivation observed) =>
        current.EndpointLifecycleGeneration == observed.EndpointLifecycleGeneration
        && current.OwnerLeaseGeneration == observed.OwnerLeaseGeneration
        && current.VrmLoadSpecRevision == observed.VrmLoadSpecRevision
        && current.MotionSourceRevision == observed.MotionSourceRevision
        && AliasFormsCorrelate(current.Identity, observed.Identity);

    /// <summary>
    /// Unlike MatchesAliasIntent, this compares the two identities' asset ids with each other
    /// rather than with a given id. For example, null against G matches, G against G matches, and G
    /// against H does not.
    /// </summary>
    private static bool AliasFormsCorrelate(
        ModelIntentIdentity left,
        ModelIntentIdentity right) =>
        string.Equals(left.CharacterId, right.CharacterId, StringComparison.Ordinal)
        && left.ModelIntentRevision == right.ModelIntentRevision
        && left.VrmIdentity.HasSamePersistentPath(right.VrmIdentity)
        && (left.VrmIdentity.AssetId is null
            || right.VrmIdentity.AssetId is null
            || left.VrmIdentity.AssetId == right.VrmIdentity.AssetId);
}
