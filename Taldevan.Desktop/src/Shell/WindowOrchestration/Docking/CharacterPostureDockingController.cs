/*
 * Moves a character window between free, re-drag, landing-pending, seated and failure-hold docking
 * states, driven by caller snapshots and by stage projections that arrive later. An external
 * settle picks a sit-surface candidate and queues a candidate projection through the projection
 * port. When that projection is observed, a landing is prepared, authorized once, confirmed by an
 * apply receipt, and then committed as seated or as a failure hold. Free normalization registers a
 * zero-inset safe-stage projection and tries to queue it; that safe stage may carry a continuation
 * that resumes a settle, a re-drag or a drag fence. Most public entry points run the snapshot
 * through the drag-ownership check first, and monotonic revision counters stamp each record so
 * late callbacks can be recognised and ignored.
 */
using Avalonia;
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Holds every docking record in plain instance fields with no locking. Calls that arrive while
/// QueueProjection is running are tracked through the port-call fields, and an observation of the
/// request currently in flight is refused rather than applied.
/// </summary>
public sealed class CharacterPostureDockingController
{
    /// <summary>
    /// Queues candidate and safe-stage projection requests. Its return value is the projection
    /// revision to wait for; TryAcceptProjectionRevision rejects a null, non-positive or not-newer
    /// value.
    /// </summary>
    private readonly IGroundingStageProjectionPort _projectionPort;
    /// <summary>
    /// Chooses the candidate surface in EvaluateSettle and turns an observed candidate projection
    /// into a prepared snap; a fresh default evaluator is used when the constructor receives null.
    /// </summary>
    private readonly PostureDockingEvaluator _evaluator;
    /// <summary>
    /// Candidate whose projection has been queued and is awaited by ObserveCandidateProjection or
    /// HandleProjectionTimeout. It carries the non-drag ownership revision it was queued under, so
    /// a drag boundary makes it stale.
    /// </summary>
    private PendingCandidateProjection? _pendingCandidate;
    /// <summary>
    /// Safe-stage request that has been registered but not yet accepted by the port. It and
    /// _pendingSafeStage are never both set: registering clears the pending one, and a successful
    /// issue clears this one.
    /// </summary>
    private SafeStageIssueRequirement? _safeStageNeedsIssue;
    /// <summary>
    /// Snapshot stored with the unissued requirement so TryIssueReplacementSafeStageOrFail can
    /// retry a drag-fence issue without a caller snapshot; every path that clears
    /// _safeStageNeedsIssue clears this too.
    /// </summary>
    private CharacterPostureDockingSnapshot? _safeStageRequirementSnapshot;
    /// <summary>
    /// Safe stage accepted by the port and awaiting its projection, together with the continuation
    /// to run once the matching projection is displayed.
    /// </summary>
    private PendingSafeStageProjection? _pendingSafeStage;
    /// <summary>
    /// Landing prepared from an observed candidate projection. AuthorizeProvisionalLanding fills
    /// its Authorization once, and AcceptProvisionalLanding consumes it.
    /// </summary>
    private PreparedLanding? _preparedLanding;
    /// <summary>
    /// Key handed out by BeginStandingConvergence; ConvergeToStanding proceeds only for this exact
    /// key.
    /// </summary>
    private GroundingStandingConvergenceKey? _pendingStandingConvergenceKey;
    /// <summary>
    /// Ownership revision at the time the standing key was issued, so a drag boundary between begin
    /// and converge makes the key stale.
    /// </summary>
    private long? _pendingStandingOwnershipRevision;
    /// <summary>
    /// Ownership revision pinned when a provisional landing was accepted. CommitSeated and
    /// CompleteLandingFailure require it to still equal _nonDragOwnershipRevision, and both reset
    /// it to null.
    /// </summary>
    private long? _landingPendingOwnershipRevision;
    /// <summary>
    /// Generation of non-drag ownership, starting at 1. Records that captured an older value are
    /// stale. It advances on a newer drag-state stamp, except across the ReleasePreparing to
    /// SuccessorLoading step, and in InvalidateUnavailableRuntimeContext.
    /// </summary>
    private long _nonDragOwnershipRevision = 1;
    /// <summary>
    /// Settle counter. Each external settle takes the next value, and a safe stage without a
    /// deferred settle reuses the current value as its settle revision.
    /// </summary>
    private long _settleRevision;
    /// <summary>
    /// Advanced by every clamp-context replacement and every clear, and passed to
    /// GroundingClampContext.IsCurrent as the controller's live clamp revision.
    /// </summary>
    private long _clampContextRevision;
    /// <summary>
    /// Numbers each registered safe-stage requirement. IsCurrentSafeStageRequirement compares
    /// against it to detect that a newer requirement replaced one during a port call.
    /// </summary>
    private long _safeStageRequirementRevision;
    /// <summary>
    /// Counter behind standing convergence keys.
    /// </summary>
    private long _standingConvergenceRevision;
    /// <summary>
    /// Counter behind provisional snap operation keys, one per authorization.
    /// </summary>
    private long _provisionalSnapRevision;
    /// <summary>
    /// Highest drag-state stamp revision observed; ObservePhysicalDragOwnership rejects snapshots
    /// with a lower revision as stale.
    /// </summary>
    private long _physicalDragStateHighWater;
    /// <summary>
    /// Advanced on each newer drag-state stamp and on runtime invalidation. A safe-stage
    /// requirement records the epoch it was created in and cannot be issued once the epoch has
    /// moved on.
    /// </summary>
    private long _controllerMutationEpoch;
    /// <summary>
    /// Drag phase and active session recorded at the high-water revision; a snapshot at that same
    /// revision must repeat both to be accepted.
    /// </summary>
    private PhysicalDragPhase? _observedPhysicalDragPhase;
    private PhysicalDragSession? _observedActivePhysicalDragSession;
    /// <summary>
    /// True only while QueueProjection runs. Any issue attempted during that window fails instead
    /// of queueing a second request.
    /// </summary>
    private bool _projectionPortCallInProgress;
    /// <summary>
    /// Describes the request currently inside the port, so an observation of that same request can
    /// be recognised and refused.
    /// </summary>
    private ProjectionPortCallDescriptor? _projectionPortCall;
    /// <summary>
    /// Set when such an observation is refused. After the port returns, it makes the issue count as
    /// failed, because the delivery raced the returned revision.
    /// </summary>
    private bool _projectionObservationAttemptedDuringPortCall;
    /// <summary>
    /// Stops TryIssueReplacementSafeStageOrFail from re-entering itself through TryIssueSafeStage.
    /// </summary>
    private bool _safeStageCompensationInProgress;
    /// <summary>
    /// Highest projection revision seen per renderer target, from displayed projections and port
    /// returns; a newly returned revision is accepted only if it is above this.
    /// </summary>
    private readonly Dictionary<CharacterRendererTarget, long>
        _projectionRevisionHighWaterByTarget = new();

    /// <summary>
    /// Replaced as a whole on each transition. Free is the initial value and the value
    /// NormalizeFree sets.
    /// </summary>
    public CharacterPostureDockingState State { get; private set; } = new FreePostureDockingState();
    /// <summary>
    /// Clamp context most recently produced by ReplaceClampContext, or null after
    /// ClearClampContext.
    /// </summary>
    public GroundingClampContext? CurrentClampContext { get; private set; }
    public long ClampContextRevision => _clampContextRevision;
    public long SettleRevision => _settleRevision;
    /// <summary>
    /// Revision the caller should wait for on the candidate projection; null when no candidate is
    /// pending.
    /// </summary>
    public long? PendingProjectionRevision => _pendingCandidate?.Key.RequestedProjectionRevision;
    public GroundingCandidateProjectionKey? PendingCandidateProjectionKey =>
        _pendingCandidate?.Key;
    public GroundingSafeStageProjectionKey? PendingSafeStageProjectionKey =>
        _pendingSafeStage?.Key;
    public bool NeedsSafeStageIssue => _safeStageNeedsIssue is not null;
    /// <summary>
    /// Origin of the settle that will resume after a safe stage. The unissued register is read
    /// first, but only one of the two registers is ever set, so the order does not change the
    /// result.
    /// </summary>
    public SettleOrigin? PendingDeferredSettleOrigin =>
        GetDeferredSettle(_safeStageNeedsIssue?.Continuation)?.Origin
        ?? GetDeferredSettle(_pendingSafeStage?.Continuation)?.Origin;
    /// <summary>
    /// Plan exposed between LandingPrepared and acceptance of the provisional landing; null at
    /// other times.
    /// </summary>
    public NonDragLandingPlan? PreparedLandingPlan => _preparedLanding?.LandingPlan;
    public GroundingStandingConvergenceKey? PendingStandingConvergenceKey =>
        _pendingStandingConvergenceKey;
    /// <summary>
    /// Revision the port returned for the latest safe-stage issue, even if it was then rejected as
    /// not newer. It is set to null when the port threw or an observation arrived during the call.
    /// </summary>
    public long? LastSafeStageProjectionRevision { get; private set; }

    public CharacterPostureDockingController(
        IGroundingStageProjectionPort projectionPort,
        PostureDockingEvaluator? evaluator = null)
    {
        // The port is required; the evaluator falls back to a default instance.
        ArgumentNullException.ThrowIfNull(projectionPort);
        _projectionPort = projectionPort;
        _evaluator = evaluator ?? new PostureDockingEvaluator();
    }

    /// <summary>
    /// Starts a settle for the window. Internal origins never start one and only keep an
    /// outstanding drag fence moving. An external origin drops candidate and landing work, then
    /// either defers the settle behind an outstanding safe stage or evaluates it immediately.
    /// </summary>
    public CharacterPostureDockingTransition BeginSettle(
        SettleOrigin origin,
        CharacterPostureDockingSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // A snapshot older than the drag high water, or one at an equal revision with a different
        // phase or session, ends the call with no change.
        if (!ObservePhysicalDragOwnership(snapshot))
            return IgnoreStaleOperation();

        if (!origin.IsExternal())
        {
            var fence = TryMaintainPhysicalDragFence(snapshot);
            if (fence is not null)
                return fence;

            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.IgnoredInternalOrigin);
        }

        // A new external settle supersedes any outstanding standing convergence key.
        ClearStandingConvergence();
        // During an active drag the settle is not recorded; the drag path decides what to issue.
        if (snapshot.ActivePhysicalDragSession is { } activeSession)
            return MaintainActivePhysicalDrag(snapshot, activeSession);

        // Captures the current ownership revision so EvaluateSettle can reject this settle if a
        // drag boundary passes before it resumes.
        var operation = new DeferredSettle(
            new GroundingSettleOperationKey(
                snapshot.Correlation,
                NextRevision(ref _settleRevision, "Grounding settle revision")),
            origin,
            _nonDragOwnershipRevision);
        // Drag-owned safe-stage work (a re-drag or fence continuation) is replaced. NormalizeFree
        // registers a new requirement that carries this settle, which overwrites the drag-owned
        // register.
        if (HasDragOwnedSafeStage())
            return NormalizeFree(snapshot, operation);

        // When the candidate, prepared landing, clamp context or bound state no longer matches the
        // snapshot, the result is also a free normalization with the settle attached.
        if (HasInvalidatedProjectionBoundOwnership(snapshot))
            return NormalizeFree(snapshot, operation);

        // From here on the new settle supersedes any earlier candidate or prepared landing.
        _pendingCandidate = null;
        _preparedLanding = null;
        // An unissued safe stage is re-registered with this settle attached and issued now, so the
        // settle resumes only after that stage is seen.
        if (_safeStageNeedsIssue is not null)
        {
            var requirement = RequireSafeStageIssue(snapshot, operation);
            return TryIssueSafeStage(
                snapshot,
                requirement,
                CharacterPostureDockingTransitionOutcome.SafeStagePending);
        }
        // For an accepted safe stage still in flight, a correlation, screen or scaling change
        // normalizes. If the display has not caught up, this settle becomes the stage's
        // continuation and the call waits.
        if (_pendingSafeStage is { } pending)
        {
            if (!SafeStageKeyMatchesSnapshotContext(pending.Key, snapshot))
                return NormalizeFree(snapshot, operation);
            if (!IsMatchingSafeStageProjection(
                    pending.Key,
                    snapshot,
                    snapshot.DisplayedProjection))
            {
                // Example: the key awaits revision 12, and the display already shows 12 or 13
                // without matching, say with a nonzero floor inset. Waiting cannot succeed, so a
                // fresh safe stage is issued carrying the settle.
                if (HasReachedOrPassedSafeStageRevision(pending.Key, snapshot))
                {
                    var requirement = RequireSafeStageIssue(snapshot, operation);
                    return TryIssueSafeStage(
                        snapshot,
                        requirement,
                        CharacterPostureDockingTransitionOutcome.SafeStagePending);
                }
                // The display has not yet reached the awaited revision. The newest settle replaces
                // any earlier continuation, so only one settle resumes.
                _pendingSafeStage = pending with
                {
                    Continuation = new DeferredSettleContinuation(operation)
                };
                return CreateSafeStagePendingTransition(pending.Key);
            }
            // The pending safe stage is already displayed, so it is discarded and the settle runs
            // now.
            _pendingSafeStage = null;
        }

        // Candidate selection needs a displayed projection. Without one, free normalization issues
        // a safe stage that carries the settle.
        if (!snapshot.HasCurrentDisplayedProjection)
            return NormalizeFree(snapshot, operation);

        // preserveForSafeStageResume lets a failure below queue a safe stage that resumes this
        // settle one time.
        return EvaluateSettle(operation, snapshot, preserveForSafeStageResume: true);
    }

    /// <summary>
    /// Selects a sit-surface candidate and queues its candidate projection. Before queueing, it
    /// registers a safe-stage requirement as a fallback. Any failure or rejected revision issues
    /// that safe stage, and only an accepted candidate revision withdraws it. When resumed from a
    /// safe stage, preserveForSafeStageResume is false, so a second failure issues a safe stage
    /// with no continuation and the settle cannot loop.
    /// </summary>
    private CharacterPostureDockingTransition EvaluateSettle(
        DeferredSettle operation,
        CharacterPostureDockingSnapshot snapshot,
        bool preserveForSafeStageResume)
    {
        var key = operation.OperationKey;
        // A settle from another correlation, from before a drag ownership boundary, or arriving
        // with no displayed projection is dropped without side effects.
        if (key.Correlation != snapshot.Correlation
            || operation.OwnershipRevision != _nonDragOwnershipRevision
            || !snapshot.HasCurrentDisplayedProjection)
        {
            return IgnoreStaleOperation();
        }

        // The evaluator sees only the candidate part of each projectable surface.
        var candidate = _evaluator.SelectCandidate(
            snapshot.Window,
            snapshot.DisplayedProjection,
            snapshot.Surfaces.Select(static item => item.Candidate).ToArray());
        if (candidate is null)
            return NormalizeFree(snapshot);

        // The chosen candidate must map to exactly one surface whose geometry, ordering revision
        // and front-to-back index still match; otherwise the call normalizes.
        var candidateSurface = FindProjectableSurface(snapshot.Surfaces, candidate);
        if (candidateSurface is null)
            return NormalizeFree(snapshot);

        // Registered before the port call so the fallback already exists if the call fails or a
        // nested call interrupts it.
        var safeStageRequirement = RequireSafeStageIssue(
            snapshot,
            preserveForSafeStageResume ? operation : null);
        // The clamp context is cleared and the state set to free before the request is queued, so
        // no landing state survives a new settle.
        ClearClampContext();
        State = new FreePostureDockingState();
        // Converts the physical inset to stage units by dividing by scaling. For example, 30
        // physical pixels at scaling 1.5 request an inset of 20.
        var requestedFloorInset = candidateSurface.RawInsetPhysical / snapshot.Window.Scaling;
        // A scaling of zero gives infinity or NaN. In that case the candidate is abandoned and the
        // fallback safe stage is issued with outcome NormalizedFree.
        if (!double.IsFinite(requestedFloorInset))
            return TryIssueSafeStage(
                snapshot,
                safeStageRequirement,
                CharacterPostureDockingTransitionOutcome.NormalizedFree);
        var projectionRequest = new GroundingStageProjectionRequest(
            snapshot.Correlation,
            key.SettleRevision,
            new StageGroundingProjectionContext(
                snapshot.Window.ScreenIdentity,
                snapshot.Window.Scaling),
            requestedFloorInset,
            GroundingStageProjectionPurpose.Candidate);
        // The revision floor is taken before queueing, as the larger of the stored per-target high
        // water and the displayed projection's revision.
        var projectionRevisionFloor = CaptureProjectionRevisionHighWater(
            snapshot.Correlation,
            snapshot);
        // A settle nested inside another port call cannot queue. The fallback requirement stays
        // registered for a later issue.
        if (_projectionPortCallInProgress)
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.CandidateProjectionIssueFailed);
        // Arms the synchronous-observation guard for this exact correlation, settle revision and
        // candidate purpose.
        _projectionObservationAttemptedDuringPortCall = false;
        _projectionPortCall = new ProjectionPortCallDescriptor(
            projectionRequest.Correlation,
            projectionRequest.SettleRevision,
            projectionRequest.Purpose,
            null);
        _projectionPortCallInProgress = true;
        long? requestedProjectionRevision;
        var queueFailed = false;
        try
        {
            // Any exception from the port is absorbed and treated as a failed queue; the finally
            // block disarms the guard in every case.
            requestedProjectionRevision = _projectionPort.QueueProjection(projectionRequest);
        }
        catch (Exception)
        {
            requestedProjectionRevision = null;
            queueFailed = true;
        }
        finally
        {
            _projectionPortCallInProgress = false;
            _projectionPortCall = null;
        }
        // If an observation was refused during the call, delivery raced the returned revision, so
        // the queued candidate is not trusted.
        var observationAlreadyDelivered = _projectionObservationAttemptedDuringPortCall;
        _projectionObservationAttemptedDuringPortCall = false;
        // Runs before the failure checks, so a positive returned revision still raises the
        // per-target high water even if the candidate is then abandoned.
        var acceptedProjection = TryAcceptProjectionRevision(
            snapshot.Correlation,
            projectionRevisionFloor,
            requestedProjectionRevision,
            out var acceptedProjectionRevision);
        // On failure, the fallback is issued if it is still the current requirement. If a nested
        // call replaced it, only a drag-fence replacement can be retried.
        if (queueFailed || observationAlreadyDelivered)
        {
            if (IsCurrentSafeStageRequirement(safeStageRequirement))
                return TryIssueSafeStage(
                    snapshot,
                    safeStageRequirement,
                    CharacterPostureDockingTransitionOutcome.SafeStagePending);
            return TryIssueReplacementSafeStageOrFail();
        }

        // A drag-state observation nested in the port call advances the epoch and registers a
        // fence requirement. That invalidates the fallback, and the candidate is abandoned with
        // it.
        if (!IsCurrentSafeStageRequirement(safeStageRequirement))
            return TryIssueReplacementSafeStageOrFail();
        // Example: the high water is 7 and the port returns 7 or less. That cannot be told apart
        // from an older projection, so the fallback safe stage is issued instead.
        if (!acceptedProjection)
            return TryIssueSafeStage(
                snapshot,
                safeStageRequirement,
                CharacterPostureDockingTransitionOutcome.NormalizedFree);

        var candidateKey = new GroundingCandidateProjectionKey(
            key,
            acceptedProjectionRevision);
        // An accepted candidate revision withdraws the fallback requirement; the candidate now
        // owns the pending work.
        _safeStageNeedsIssue = null;
        _safeStageRequirementSnapshot = null;
        _pendingCandidate = new PendingCandidateProjection(
            candidateKey,
            candidate,
            _nonDragOwnershipRevision);
        return new CharacterPostureDockingTransition(
            CharacterPostureDockingTransitionOutcome.CandidateProjectionRequested,
            projectionRevision: acceptedProjectionRevision,
            candidateProjectionKey: candidateKey);
    }

    /// <summary>
    /// Handles the candidate projection delivered after queueing. The key and revision must match
    /// both before and after the drag-ownership check, because that check can clear the pending
    /// candidate. The snapshot must then display exactly this projection. The evaluator prepares a
    /// snap, and a prepared landing is stored with a provisional-landing clamp context.
    /// </summary>
    public CharacterPostureDockingTransition ObserveCandidateProjection(
        GroundingCandidateProjectionKey candidateProjectionKey,
        CharacterPostureDockingSnapshot snapshot,
        StageGroundingProjection candidateProjection)
    {
        candidateProjectionKey.Validate();
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(candidateProjection);
        candidateProjection.Validate();
        // Throws if called while QueueProjection for this same candidate is still running.
        RejectSynchronousProjectionObservation(candidateProjectionKey);
        // A wrong key, or a projection whose revision differs from the one requested, is ignored
        // without touching drag state.
        if (_pendingCandidate is not { } pending
            || pending.Key != candidateProjectionKey
            || candidateProjection.Identity.ProjectionRevision
                != candidateProjectionKey.RequestedProjectionRevision)
        {
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.IgnoredStaleProjection);
        }
        if (!ObservePhysicalDragOwnership(snapshot))
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.IgnoredStaleProjection);
        // An outstanding drag fence takes precedence and is advanced instead of landing.
        var fence = TryMaintainPhysicalDragFence(snapshot);
        if (fence is not null)
            return fence;
        if (snapshot.ActivePhysicalDragSession is not null)
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.StateMaintained);

        // Re-read after the fence, because a newer drag stamp clears the candidate or advances the
        // ownership revision.
        if (_pendingCandidate is not { } pendingAfterFence
            || pendingAfterFence.Key != candidateProjectionKey
            || pendingAfterFence.OwnershipRevision != _nonDragOwnershipRevision)
        {
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.IgnoredStaleProjection);
        }
        // The candidate is consumed from here on; each later failure normalizes to free.
        _pendingCandidate = null;
        if (pending.Key.OperationKey.Correlation != snapshot.Correlation
            || !snapshot.HasCurrentDisplayedProjection
            || snapshot.DisplayedProjection != candidateProjection)
            return NormalizeFree(snapshot);

        // The snap uses the candidate chosen at settle time and the surface list as it stands now.
        var prepared = _evaluator.PrepareSnap(
            pending.Candidate,
            pending.Key.RequestedProjectionRevision,
            candidateProjection,
            snapshot.DisplayedProjection.Identity,
            snapshot.Window,
            snapshot.Surfaces.Select(static item => item.Candidate).ToArray());
        if (prepared is null)
            return NormalizeFree(snapshot);

        var landingPlan = prepared.CreateNonDragLandingPlan();
        // The clamp context binds the plan's surface, its projection identity and the projection's
        // effective physical inset.
        var clampContext = ReplaceClampContext(
            snapshot.Correlation,
            GroundingClampDisposition.ProvisionalLanding,
            landingPlan.Surface,
            landingPlan.ProjectionIdentity,
            candidateProjection.EffectiveFloorInsetPhysical);
        _preparedLanding = new PreparedLanding(
            pending.Key,
            prepared,
            landingPlan,
            clampContext,
            pending.OwnershipRevision);
        // The state stays free while a landing is only prepared; the plan is returned for the
        // caller to authorize.
        State = new FreePostureDockingState();
        return new CharacterPostureDockingTransition(
            CharacterPostureDockingTransitionOutcome.LandingPrepared,
            pending.Key.RequestedProjectionRevision,
            landingPlan,
            pending.Key,
            null);
    }

    /// <summary>
    /// Handles a delivered safe-stage projection. It applies the same key, revision and ownership
    /// gates as the candidate path. Re-drag and drag-fence continuations go to their own handlers.
    /// Otherwise the projection must match the key's context and be the displayed zero-inset
    /// projection, after which a deferred settle, if any, is evaluated with no further resume.
    /// </summary>
    public CharacterPostureDockingTransition ObserveSafeStageProjection(
        GroundingSafeStageProjectionKey safeStageProjectionKey,
        CharacterPostureDockingSnapshot snapshot,
        StageGroundingProjection safeStageProjection)
    {
        safeStageProjectionKey.Validate();
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(safeStageProjection);
        safeStageProjection.Validate();
        RejectSynchronousProjectionObservation(safeStageProjectionKey);
        if (_pendingSafeStage is not { } pending
            || pending.Key != safeStageProjectionKey
            || safeStageProjection.Identity.ProjectionRevision
                != safeStageProjectionKey.RequestedProjectionRevision)
        {
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.IgnoredStaleProjection);
        }
        if (!ObservePhysicalDragOwnership(snapshot))
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.IgnoredStaleProjection);
        // If the drag-ownership check replaced the pending safe stage, the result is whatever drag
        // fence is now outstanding, or a stale report.
        if (_pendingSafeStage is not { } pendingAfterFence
            || pendingAfterFence.Key != safeStageProjectionKey)
        {
            var fence = TryMaintainPhysicalDragFence(snapshot);
            if (fence is not null)
                return fence;
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.IgnoredStaleProjection);
        }

        if (pendingAfterFence.Continuation is ReDragContinuation reDragContinuation)
        {
            return ObserveReDragSafeStageProjection(
                pendingAfterFence,
                reDragContinuation,
                snapshot,
                safeStageProjection);
        }

        if (pendingAfterFence.Continuation is PhysicalDragFenceContinuation dragFenceContinuation)
        {
            return ObservePhysicalDragFenceSafeStageProjection(
                pendingAfterFence,
                dragFenceContinuation,
                snapshot,
                safeStageProjection);
        }

        // Settle and bare safe stages are not completed while a drag is active; they wait for a
        // later call.
        if (snapshot.ActivePhysicalDragSession is not null)
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.StateMaintained);

        // The context has changed. The deferred settle is carried into normalization only if it
        // belongs to the snapshot's correlation.
        if (!SafeStageKeyMatchesSnapshotContext(safeStageProjectionKey, snapshot))
        {
            var pendingContextSettle = GetDeferredSettle(pendingAfterFence.Continuation);
            var bindableSettle = pendingContextSettle is not null
                && pendingContextSettle.OperationKey.Correlation == snapshot.Correlation
                    ? pendingContextSettle
                    : null;
            return NormalizeFree(snapshot, bindableSettle);
        }
        var validProjection = IsMatchingSafeStageProjection(
            safeStageProjectionKey,
            snapshot,
            safeStageProjection);
        // A mismatched projection keeps its deferred settle and issues a fresh safe stage through
        // normalization. The new registration overwrites _pendingSafeStage.
        if (!validProjection)
        {
            var invalidSettle = GetDeferredSettle(pendingAfterFence.Continuation);
            return NormalizeFree(snapshot, invalidSettle);
        }

        // A matching projection completes the safe stage. Without a settle, the caller just learns
        // that it is ready.
        _pendingSafeStage = null;
        var settle = GetDeferredSettle(pendingAfterFence.Continuation);
        if (settle is null)
        {
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.SafeStageProjectionReady,
                projectionRevision: safeStageProjectionKey.RequestedProjectionRevision,
                safeStageProjectionKey: safeStageProjectionKey);
        }

        if (settle.OperationKey.Correlation != snapshot.Correlation)
            return IgnoreStaleOperation();
        // Resumes the settle with preserveForSafeStageResume false, so if it fails again the new
        // safe stage carries no settle and no loop forms.
        return EvaluateSettle(
            settle,
            snapshot,
            preserveForSafeStageResume: false);
    }

    /// <summary>
    /// Grants a single authorization to move the window to the plan's snap position. The prepared
    /// landing must have the same key, plan and ownership revision and must not be authorized yet.
    /// The attempt key must have a positive landing revision and the same target generation. These
    /// checks run before and after the drag-ownership check, because that check can drop the
    /// prepared landing.
    /// </summary>
    public CharacterPostureDockingTransition AuthorizeProvisionalLanding(
        GroundingCandidateProjectionKey candidateProjectionKey,
        LandingAttemptKey landingAttemptKey,
        NonDragLandingPlan landingPlan,
        CharacterPostureDockingSnapshot snapshot)
    {
        candidateProjectionKey.Validate();
        landingAttemptKey.Validate();
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(landingPlan);
        if (_preparedLanding is not { } prepared
            || prepared.Key != candidateProjectionKey
            || prepared.OwnershipRevision != _nonDragOwnershipRevision
            || prepared.LandingPlan != landingPlan
            || prepared.Authorization is not null
            || landingAttemptKey.LandingRevision <= 0
            || landingAttemptKey.TargetGeneration
                != prepared.Key.OperationKey.Correlation.TargetGeneration)
        {
            return IgnoreStaleOperation();
        }
        if (!ObservePhysicalDragOwnership(snapshot))
            return IgnoreStaleOperation();
        if (snapshot.ActivePhysicalDragSession is not null)
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.StateMaintained);
        if (_preparedLanding is not { } preparedAfterFence
            || preparedAfterFence.Key != candidateProjectionKey
            || preparedAfterFence.OwnershipRevision != _nonDragOwnershipRevision
            || preparedAfterFence.LandingPlan != landingPlan
            || preparedAfterFence.Authorization is not null
            || landingAttemptKey.LandingRevision <= 0
            || landingAttemptKey.TargetGeneration
                != preparedAfterFence.Key.OperationKey.Correlation.TargetGeneration)
        {
            return IgnoreStaleOperation();
        }
        prepared = preparedAfterFence;
        // The candidate surface, the exact window pose captured when the snap was prepared, and
        // the clamp context must all still be current; otherwise the landing is abandoned.
        if (prepared.Key.OperationKey.Correlation != snapshot.Correlation
            || !ContainsCurrentCandidate(snapshot.Surfaces, prepared.PreparedSnap.Candidate)
            || !HasSameWindowPose(prepared.PreparedSnap.Window, snapshot.Window)
            || !IsClampContextCurrent(prepared.ClampContext, snapshot))
        {
            return NormalizeFree(snapshot);
        }

        // Each authorization gets a fresh provisional snap revision, so receipts for an earlier
        // authorization no longer match.
        var operation = new ProvisionalSnapOperationKey(
            candidateProjectionKey,
            landingAttemptKey,
            NextRevision(ref _provisionalSnapRevision, "Provisional snap operation revision"));
        // Records the window the snap starts from and the target position, which
        // AcceptProvisionalLanding checks the receipt against.
        var authorization = new ProvisionalSnapAuthorization(
            operation,
            prepared.PreparedSnap.Window,
            landingPlan.SnapWindowPosition);
        ClearStandingConvergence();
        // Storing the authorization makes any second authorization for this prepared landing fail
        // the Authorization is not null check.
        _preparedLanding = prepared with
        {
            Authorization = authorization
        };
        return new CharacterPostureDockingTransition(
            CharacterPostureDockingTransitionOutcome.ProvisionalSnapAuthorized,
            landingPlan: landingPlan,
            candidateProjectionKey: candidateProjectionKey,
            provisionalSnapAuthorization: authorization);
    }

    /// <summary>
    /// Turns an applied provisional snap into the LandingPending state. The receipt must carry the
    /// authorized operation key, and IsValidAppliedProvisionalSnap must show that the window moved
    /// to the target with no other change. The prepared landing is then consumed, and the ownership
    /// revision is pinned for the later commit.
    /// </summary>
    public CharacterPostureDockingTransition AcceptProvisionalLanding(
        ProvisionalSnapOperationKey operationKey,
        ProvisionalSnapApplyReceipt receipt,
        CharacterPostureDockingSnapshot snapshot)
    {
        operationKey.Validate();
        ArgumentNullException.ThrowIfNull(receipt);
        receipt.Validate();
        ArgumentNullException.ThrowIfNull(snapshot);
        if (receipt.OperationKey != operationKey
            || _preparedLanding is not { } earlyPrepared
            || earlyPrepared.OwnershipRevision != _nonDragOwnershipRevision
            || earlyPrepared.Authorization is not { } earlyAuthorization
            || earlyAuthorization.OperationKey != operationKey)
        {
            return IgnoreStaleOperation();
        }
        if (!ObservePhysicalDragOwnership(snapshot))
            return IgnoreStaleOperation();
        if (snapshot.ActivePhysicalDragSession is not null)
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.StateMaintained);
        if (_preparedLanding is not { } prepared
            || prepared.OwnershipRevision != _nonDragOwnershipRevision
            || prepared.Authorization is not { } authorization
            || authorization.OperationKey != operationKey)
        {
            return IgnoreStaleOperation();
        }
        var key = prepared.Key;
        var operation = key.OperationKey;

        // Drift in correlation, candidate surface, applied geometry or clamp context abandons the
        // landing.
        if (operation.Correlation != snapshot.Correlation
            || !ContainsCurrentCandidate(snapshot.Surfaces, prepared.PreparedSnap.Candidate)
            || !IsValidAppliedProvisionalSnap(authorization, receipt, snapshot.Window)
            || !IsClampContextCurrent(prepared.ClampContext, snapshot))
        {
            return NormalizeFree(snapshot);
        }

        var attemptKey = operationKey.LandingAttemptKey;
        var landingPlan = prepared.LandingPlan;
        ClearStandingConvergence();
        _preparedLanding = null;
        // Pinned so CommitSeated and CompleteLandingFailure refuse to finish if a drag boundary
        // falls in between.
        _landingPendingOwnershipRevision = _nonDragOwnershipRevision;
        // The snapped window is stored so the finishing calls can require that the window has not
        // changed since.
        State = new LandingPendingPostureDockingState(
            attemptKey,
            landingPlan,
            prepared.ClampContext,
            snapshot.Window);
        return new CharacterPostureDockingTransition(
            CharacterPostureDockingTransitionOutcome.ProvisionalLandingAccepted,
            landingPlan: landingPlan);
    }

    /// <summary>
    /// Finishes a pending landing as seated. It needs the same attempt key and pinned ownership
    /// revision before and after the drag-ownership check, no active drag, the window exactly as it
    /// was when the snap was accepted, and a current clamp context. It then replaces the clamp
    /// context with a Seated one that keeps the same surface, projection and inset.
    /// </summary>
    public CharacterPostureDockingTransition CommitSeated(
        LandingAttemptKey landingAttemptKey,
        CharacterPostureDockingSnapshot snapshot)
    {
        landingAttemptKey.Validate();
        ArgumentNullException.ThrowIfNull(snapshot);
        if (State is not LandingPendingPostureDockingState earlyPending
            || earlyPending.LandingAttemptKey != landingAttemptKey
            || _landingPendingOwnershipRevision != _nonDragOwnershipRevision)
        {
            return IgnoreStaleOperation();
        }
        if (!ObservePhysicalDragOwnership(snapshot))
            return IgnoreStaleOperation();
        if (State is not LandingPendingPostureDockingState pending
            || pending.LandingAttemptKey != landingAttemptKey
            || _landingPendingOwnershipRevision != _nonDragOwnershipRevision
            || snapshot.ActivePhysicalDragSession is not null)
        {
            return IgnoreStaleOperation();
        }
        // Any difference from the snapped window, or a clamp context that is no longer current,
        // normalizes to free.
        if (snapshot.Window != pending.SnappedWindow
            || !IsClampContextCurrent(pending.ClampContext, snapshot))
        {
            return NormalizeFree(snapshot);
        }

        var clampContext = ReplaceClampContext(
            snapshot.Correlation,
            GroundingClampDisposition.Seated,
            pending.LandingPlan.Surface,
            pending.LandingPlan.ProjectionIdentity,
            pending.ClampContext.EffectiveInsetPhysical);
        State = new SeatedPostureDockingState(
            landingAttemptKey,
            pending.LandingPlan,
            clampContext,
            snapshot.Window);
        _landingPendingOwnershipRevision = null;
        return new CharacterPostureDockingTransition(
            CharacterPostureDockingTransitionOutcome.Seated,
            landingPlan: pending.LandingPlan);
    }

    /// <summary>
    /// Finishes a pending landing that did not seat, under the same checks as CommitSeated. The
    /// FailurePositionHold clamp context also binds the current window position. The state keeps
    /// the landing plan, so ConvergeToStanding can maintain the hold while the window and clamp
    /// stay unchanged.
    /// </summary>
    public CharacterPostureDockingTransition CompleteLandingFailure(
        LandingAttemptKey landingAttemptKey,
        CharacterPostureDockingSnapshot snapshot)
    {
        landingAttemptKey.Validate();
        ArgumentNullException.ThrowIfNull(snapshot);
        if (State is not LandingPendingPostureDockingState earlyPending
            || earlyPending.LandingAttemptKey != landingAttemptKey
            || _landingPendingOwnershipRevision != _nonDragOwnershipRevision)
        {
            return IgnoreStaleOperation();
        }
        if (!ObservePhysicalDragOwnership(snapshot))
            return IgnoreStaleOperation();
        if (State is not LandingPendingPostureDockingState pending
            || pending.LandingAttemptKey != landingAttemptKey
            || _landingPendingOwnershipRevision != _nonDragOwnershipRevision
            || snapshot.ActivePhysicalDragSession is not null)
        {
            return IgnoreStaleOperation();
        }
        if (snapshot.Window != pending.SnappedWindow
            || !IsClampContextCurrent(pending.ClampContext, snapshot))
        {
            return NormalizeFree(snapshot);
        }

        var clampContext = ReplaceClampContext(
            snapshot.Correlation,
            GroundingClampDisposition.FailurePositionHold,
            pending.LandingPlan.Surface,
            pending.LandingPlan.ProjectionIdentity,
            pending.ClampContext.EffectiveInsetPhysical,
            snapshot.Window.Position);
        State = new FailurePositionHoldPostureDockingState(
            landingAttemptKey,
            pending.LandingPlan,
            clampContext,
            snapshot.Window);
        _landingPendingOwnershipRevision = null;
        return new CharacterPostureDockingTransition(
            CharacterPostureDockingTransitionOutcome.LandingFailed,
            landingPlan: pending.LandingPlan);
    }

    /// <summary>
    /// Moves into re-drag for the snapshot's active session. Entering again with the same session
    /// only maintains it. Otherwise all non-fence work and the clamp context are dropped, and the
    /// state inherits the displayed projection; if none is displayed, it waits on a re-drag safe
    /// stage or on an outstanding drag fence.
    /// </summary>
    public CharacterPostureDockingTransition EnterReDrag(
        CharacterPostureDockingSnapshot snapshot,
        PhysicalDragSession session)
    {
        session.Validate();
        ArgumentNullException.ThrowIfNull(snapshot);
        // The session must be the one the snapshot reports as active.
        if (snapshot.ActivePhysicalDragSession != session)
            return IgnoreStaleOperation();
        if (!ObservePhysicalDragOwnership(snapshot))
            return IgnoreStaleOperation();
        ClearStandingConvergence();

        if (State is ReDragPostureDockingState { Session: var existingSession }
            && existingSession == session
            || State is ReDragAwaitingSafeStagePostureDockingState { Session: var awaitingSession }
            && awaitingSession == session)
        {
            return MaintainActivePhysicalDrag(snapshot, session);
        }

        // Re-drag drops candidate, non-fence safe-stage, landing and clamp work; only a drag fence
        // survives.
        _pendingCandidate = null;
        ClearSafeStageExceptPhysicalDragFence();
        _preparedLanding = null;
        _landingPendingOwnershipRevision = null;
        ClearClampContext();
        // With no displayed projection there is nothing to inherit, so the state waits for a safe
        // stage.
        if (!snapshot.HasCurrentDisplayedProjection)
        {
            State = new ReDragAwaitingSafeStagePostureDockingState(
                snapshot.Correlation,
                session,
                snapshot.PhysicalDragStateStamp);
            if (HasPhysicalDragFence())
                return FinalizeReDragTransition(
                    snapshot,
                    session,
                    TryMaintainPhysicalDragFence(snapshot)!);
            return FinalizeReDragTransition(
                snapshot,
                session,
                RequestReDragSafeStage(snapshot, session));
        }

        // The displayed projection identity becomes the one IsReDragCurrent later compares
        // against.
        State = new ReDragPostureDockingState(
            snapshot.Correlation,
            session,
            snapshot.PhysicalDragStateStamp,
            snapshot.DisplayedProjection.Identity);
        var fence = TryMaintainPhysicalDragFence(snapshot);
        if (fence is not null)
            return FinalizeReDragTransition(snapshot, session, fence);

        return FinalizeReDragTransition(
            snapshot,
            session,
            new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.ReDragEntered));
    }

    /// <summary>
    /// Guards against a drag-state change observed while the transition was being built. If the
    /// drag high water and observed session still match this snapshot, the transition stands. If
    /// not, and the state is still the exact re-drag state this call created, it falls back to free
    /// so the state built from the superseded stamp is not kept.
    /// </summary>
    private CharacterPostureDockingTransition FinalizeReDragTransition(
        CharacterPostureDockingSnapshot snapshot,
        PhysicalDragSession session,
        CharacterPostureDockingTransition transition)
    {
        if (_physicalDragStateHighWater == snapshot.PhysicalDragStateStamp.Revision
            && _observedActivePhysicalDragSession == session)
        {
            return transition;
        }
        if (State is ReDragPostureDockingState { Session: var enteredSession, DragStateStamp: var enteredStamp }
            && enteredSession == session
            && enteredStamp == snapshot.PhysicalDragStateStamp
            || State is ReDragAwaitingSafeStagePostureDockingState { Session: var awaitingSession, DragStateStamp: var awaitingStamp }
            && awaitingSession == session
            && awaitingStamp == snapshot.PhysicalDragStateStamp)
        {
            State = new FreePostureDockingState();
        }

        return transition;
    }

    /// <summary>
    /// Issues a new standing convergence key tied to the correlation and the current ownership
    /// revision; nothing changes until ConvergeToStanding presents that key. An outstanding drag
    /// fence or an active drag prevents issuing one.
    /// </summary>
    public CharacterPostureDockingTransition BeginStandingConvergence(
        CharacterPostureDockingSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!ObservePhysicalDragOwnership(snapshot))
            return IgnoreStaleOperation();
        var fence = TryMaintainPhysicalDragFence(snapshot);
        if (fence is not null)
            return fence;
        if (snapshot.ActivePhysicalDragSession is not null)
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.StateMaintained);

        var key = new GroundingStandingConvergenceKey(
            snapshot.Correlation,
            NextRevision(ref _standingConvergenceRevision, "Grounding standing convergence revision"));
        _pendingStandingConvergenceKey = key;
        _pendingStandingOwnershipRevision = _nonDragOwnershipRevision;
        return new CharacterPostureDockingTransition(
            CharacterPostureDockingTransitionOutcome.StandingConvergencePending,
            standingConvergenceKey: key);
    }

    /// <summary>
    /// The unkeyed overload performs no convergence: after the null check it reports a stale
    /// operation.
    /// </summary>
    public CharacterPostureDockingTransition ConvergeToStanding(
        CharacterPostureDockingSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return IgnoreStaleOperation();
    }

    /// <summary>
    /// Completes standing convergence for the key last issued. Once the drag-ownership check
    /// passes, the key is consumed. A failure hold with an unchanged window and clamp, or a current
    /// re-drag, is kept; anything else normalizes to free.
    /// </summary>
    public CharacterPostureDockingTransition ConvergeToStanding(
        GroundingStandingConvergenceKey standingConvergenceKey,
        CharacterPostureDockingSnapshot snapshot)
    {
        standingConvergenceKey.Validate();
        ArgumentNullException.ThrowIfNull(snapshot);
        if (_pendingStandingConvergenceKey != standingConvergenceKey
            || _pendingStandingOwnershipRevision != _nonDragOwnershipRevision)
            return IgnoreStaleOperation();
        if (!ObservePhysicalDragOwnership(snapshot)
            || _pendingStandingConvergenceKey != standingConvergenceKey
            || _pendingStandingOwnershipRevision != _nonDragOwnershipRevision)
            return IgnoreStaleOperation();
        // Consumed here even if the checks below reject the call, so each key can be used only
        // once.
        ClearStandingConvergence();
        if (standingConvergenceKey.Correlation != snapshot.Correlation
            || snapshot.ActivePhysicalDragSession is not null)
            return IgnoreStaleOperation();

        if (State is FailurePositionHoldPostureDockingState failure
            && failure.BoundWindow == snapshot.Window
            && IsClampContextCurrent(failure.ClampContext, snapshot))
        {
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.StateMaintained,
                landingPlan: failure.LandingPlan);
        }

        if (State is ReDragPostureDockingState reDrag
            && IsReDragCurrent(reDrag, snapshot))
        {
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.StateMaintained);
        }

        return NormalizeFree(snapshot);
    }

    /// <summary>
    /// Re-checks pending work against a new snapshot in priority order: active drag, drag-owned
    /// safe stage, unissued safe stage, in-flight safe stage, pending candidate, prepared landing,
    /// then the state itself. The first register that is set decides the outcome. Stalled safe
    /// stages are re-issued, and other mismatches normalize to free.
    /// </summary>
    public CharacterPostureDockingTransition RevalidateCurrentState(
        CharacterPostureDockingSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!ObservePhysicalDragOwnership(snapshot))
            return IgnoreStaleOperation();
        InvalidateStandingConvergenceForCorrelationChange(snapshot);
        if (snapshot.ActivePhysicalDragSession is { } activeSession)
            return MaintainActivePhysicalDrag(snapshot, activeSession);
        if (HasDragOwnedSafeStage())
            return NormalizeFree(snapshot);

        // An unissued safe stage is retried, keeping its settle only if that settle belongs to
        // this correlation.
        if (_safeStageNeedsIssue is not null)
        {
            var operation = GetDeferredSettle(_safeStageNeedsIssue.Continuation);
            var bindableSettle = operation is not null
                && operation.OperationKey.Correlation == snapshot.Correlation
                    ? operation
                    : null;
            var requirement = RequireSafeStageIssue(snapshot, bindableSettle);
            return TryIssueSafeStage(
                snapshot,
                requirement,
                CharacterPostureDockingTransitionOutcome.SafeStagePending);
        }
        if (_pendingSafeStage is { } pendingSafeStage)
        {
            if (!SafeStageKeyMatchesSnapshotContext(pendingSafeStage.Key, snapshot))
            {
                var invalidatedSettle = GetDeferredSettle(pendingSafeStage.Continuation);
                var bindableSettle = invalidatedSettle is not null
                    && invalidatedSettle.OperationKey.Correlation == snapshot.Correlation
                        ? invalidatedSettle
                        : null;
                return NormalizeFree(snapshot, bindableSettle);
            }
            // If the awaited safe stage is already displayed, it is completed as though the
            // projection had just been delivered.
            if (IsMatchingSafeStageProjection(
                    pendingSafeStage.Key,
                    snapshot,
                    snapshot.DisplayedProjection))
            {
                return ObserveSafeStageProjection(
                    pendingSafeStage.Key,
                    snapshot,
                    snapshot.DisplayedProjection!);
            }
            // The display is past the awaited revision without matching, so it never will match. A
            // new safe stage is issued with the same settle.
            if (HasReachedOrPassedSafeStageRevision(pendingSafeStage.Key, snapshot))
            {
                var requirement = RequireSafeStageIssue(
                    snapshot,
                    GetDeferredSettle(pendingSafeStage.Continuation));
                return TryIssueSafeStage(
                    snapshot,
                    requirement,
                    CharacterPostureDockingTransitionOutcome.SafeStagePending);
            }
            return CreateSafeStagePendingTransition(pendingSafeStage.Key);
        }
        if (_pendingCandidate is { } pendingCandidate)
        {
            if (!IsPendingCandidateCurrent(pendingCandidate, snapshot))
            {
                _pendingCandidate = null;
                return NormalizeFree(snapshot);
            }
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.StateMaintained,
                projectionRevision: pendingCandidate.Key.RequestedProjectionRevision,
                candidateProjectionKey: pendingCandidate.Key);
        }

        if (_preparedLanding is { } preparedLanding)
        {
            if (!IsPreparedLandingCurrent(preparedLanding, snapshot))
            {
                _preparedLanding = null;
                return NormalizeFree(snapshot);
            }
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.StateMaintained,
                landingPlan: preparedLanding.LandingPlan);
        }

        // With nothing pending, landing-pending, seated, failure-hold and re-drag states must
        // still be bound to this snapshot; free always passes.
        if (!IsCurrentStateBoundToSnapshot(snapshot))
            return NormalizeFree(snapshot);

        return new CharacterPostureDockingTransition(
            CharacterPostureDockingTransitionOutcome.StateMaintained);
    }

    /// <summary>
    /// Drops a candidate whose projection did not arrive in time. An outstanding drag fence takes
    /// over if present. An active drag, or an ownership change since the candidate was queued,
    /// leaves the state as it is; otherwise the window normalizes to free and a safe stage is
    /// issued.
    /// </summary>
    public CharacterPostureDockingTransition HandleProjectionTimeout(
        GroundingCandidateProjectionKey candidateProjectionKey,
        CharacterPostureDockingSnapshot snapshot)
    {
        candidateProjectionKey.Validate();
        ArgumentNullException.ThrowIfNull(snapshot);
        if (_pendingCandidate is not { } earlyPending
            || earlyPending.Key != candidateProjectionKey)
        {
            return IgnoreStaleOperation();
        }

        if (!ObservePhysicalDragOwnership(snapshot))
            return IgnoreStaleOperation();
        var fence = TryMaintainPhysicalDragFence(snapshot);
        if (fence is not null)
            return fence;
        if (_pendingCandidate is not { } pending
            || pending.Key != candidateProjectionKey)
        {
            return IgnoreStaleOperation();
        }

        _pendingCandidate = null;
        _preparedLanding = null;
        if (snapshot.ActivePhysicalDragSession is not null
            || pending.OwnershipRevision != _nonDragOwnershipRevision)
        {
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.StateMaintained);
        }
        return NormalizeFree(snapshot);
    }

    /// <summary>
    /// Public free normalization; during an active drag it defers to the drag path instead.
    /// </summary>
    public CharacterPostureDockingTransition NormalizeToFree(CharacterPostureDockingSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!ObservePhysicalDragOwnership(snapshot))
            return IgnoreStaleOperation();
        if (snapshot.ActivePhysicalDragSession is { } session)
            return MaintainActivePhysicalDrag(snapshot, session);
        _pendingCandidate = null;
        _preparedLanding = null;
        return NormalizeFree(snapshot);
    }

    /// <summary>
    /// Resets without a snapshot. Advancing the epoch, settle and ownership revisions makes every
    /// outstanding key, requirement and ownership-stamped record stale, and every register is
    /// cleared. No safe stage is issued, and the drag and projection high waters are kept.
    /// </summary>
    internal CharacterPostureDockingTransition InvalidateUnavailableRuntimeContext()
    {
        NextRevision(ref _controllerMutationEpoch, "Controller mutation epoch");
        NextRevision(ref _settleRevision, "Settle revision");
        NextRevision(ref _nonDragOwnershipRevision, "Non-drag ownership revision");
        _pendingCandidate = null;
        _safeStageNeedsIssue = null;
        _safeStageRequirementSnapshot = null;
        _pendingSafeStage = null;
        _preparedLanding = null;
        _landingPendingOwnershipRevision = null;
        ClearStandingConvergence();
        ClearClampContext();
        State = new FreePostureDockingState();
        return new CharacterPostureDockingTransition(
            CharacterPostureDockingTransitionOutcome.NormalizedFree);
    }

    /// <summary>
    /// Common fallback. It registers a safe-stage requirement, with the given settle as
    /// continuation if there is one, clears clamp, candidate and landing work, sets the state to
    /// free and tries to issue the safe stage. A standing key for the same correlation survives.
    /// </summary>
    private CharacterPostureDockingTransition NormalizeFree(
        CharacterPostureDockingSnapshot snapshot,
        DeferredSettle? deferredSettle = null)
    {
        InvalidateStandingConvergenceForCorrelationChange(snapshot);
        var safeStageRequirement = RequireSafeStageIssue(snapshot, deferredSettle);
        ClearClampContext();
        _pendingCandidate = null;
        _preparedLanding = null;
        State = new FreePostureDockingState();
        return TryIssueSafeStage(
            snapshot,
            safeStageRequirement,
            CharacterPostureDockingTransitionOutcome.NormalizedFree);
    }

    /// <summary>
    /// Keeps an active drag moving. If the state is not re-drag for this session, only non-fence
    /// work is dropped and the fence, if any, advances. Otherwise the fence comes first; then the
    /// session's re-drag safe stage is issued, completed or re-requested, a current re-drag is
    /// kept, and anything else requests a new re-drag safe stage.
    /// </summary>
    private CharacterPostureDockingTransition MaintainActivePhysicalDrag(
        CharacterPostureDockingSnapshot snapshot,
        PhysicalDragSession activeSession)
    {
        activeSession.Validate();
        ClearStandingConvergence();
        if (State is not ReDragPostureDockingState reDrag
            || reDrag.Session != activeSession)
        {
            if (State is not ReDragAwaitingSafeStagePostureDockingState awaitingReDrag
                || awaitingReDrag.Session != activeSession)
            {
                InvalidatePendingOperationsForActiveSession();
                var dragFence = TryMaintainPhysicalDragFence(snapshot);
                if (dragFence is not null)
                    return dragFence;
                return new CharacterPostureDockingTransition(
                    CharacterPostureDockingTransitionOutcome.StateMaintained);
            }
        }

        var fence = TryMaintainPhysicalDragFence(snapshot);
        if (fence is not null)
            return fence;
        // An unissued re-drag safe stage for this session is registered again with the current
        // drag stamp and issued.
        if (_safeStageNeedsIssue?.Continuation is ReDragContinuation
            {
                Session: var issueSession
            }
            && issueSession == activeSession)
        {
            return RequestReDragSafeStage(snapshot, activeSession);
        }

        if (_pendingSafeStage is { } pendingSafeStage
            && pendingSafeStage.Continuation is ReDragContinuation
            {
                Session: var pendingSession
            }
            && pendingSession == activeSession)
        {
            if (IsMatchingSafeStageProjection(
                    pendingSafeStage.Key,
                    snapshot,
                    snapshot.DisplayedProjection))
            {
                return ObserveSafeStageProjection(
                    pendingSafeStage.Key,
                    snapshot,
                    snapshot.DisplayedProjection!);
            }
            // A changed screen, scaling or correlation, or a display already past the awaited
            // revision, means the request is replaced.
            if (!SafeStageKeyMatchesSnapshotContext(pendingSafeStage.Key, snapshot)
                || HasReachedOrPassedSafeStageRevision(pendingSafeStage.Key, snapshot))
            {
                return RequestReDragSafeStage(snapshot, activeSession);
            }
            return CreateSafeStagePendingTransition(pendingSafeStage.Key);
        }

        if (State is ReDragPostureDockingState currentReDrag
            && IsReDragCurrent(currentReDrag, snapshot))
        {
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.StateMaintained);
        }

        return RequestReDragSafeStage(snapshot, activeSession);
    }

    /// <summary>
    /// Advances an outstanding drag fence and returns its transition, or returns null when there is
    /// no fence. A fence is rebuilt from the snapshot whenever its session, stamp, correlation or
    /// screen context no longer matches. A pending fence whose projection is displayed is completed
    /// through ObserveSafeStageProjection.
    /// </summary>
    private CharacterPostureDockingTransition? TryMaintainPhysicalDragFence(
        CharacterPostureDockingSnapshot snapshot)
    {
        var currentSession = snapshot.ActivePhysicalDragSession;
        if (_safeStageNeedsIssue is { } issue
            && issue.Continuation is PhysicalDragFenceContinuation issueFence)
        {
            // A session change rebuilds the requirement from the snapshot, which the check below
            // then sees as matching.
            if (issueFence.Session != currentSession)
            {
                issue = RegisterSafeStageRequirement(
                    snapshot,
                    new PhysicalDragFenceContinuation(
                        currentSession,
                        snapshot.PhysicalDragStateStamp));
                issueFence = (PhysicalDragFenceContinuation)issue.Continuation;
            }

            var expectedProjectionContext = new StageGroundingProjectionContext(
                snapshot.Window.ScreenIdentity,
                snapshot.Window.Scaling);
            // Drift in stamp, correlation, screen or scaling also rebuilds it, so the issued
            // request reflects the current snapshot.
            if (issue.Correlation != snapshot.Correlation
                || issue.ProjectionContext != expectedProjectionContext
                || issueFence.DragStateStamp != snapshot.PhysicalDragStateStamp)
            {
                issue = RegisterSafeStageRequirement(
                    snapshot,
                    new PhysicalDragFenceContinuation(
                        currentSession,
                        snapshot.PhysicalDragStateStamp));
            }

            return TryIssueSafeStage(
                snapshot,
                issue,
                CharacterPostureDockingTransitionOutcome.SafeStagePending);
        }

        if (_pendingSafeStage is not { } pending
            || pending.Continuation is not PhysicalDragFenceContinuation fence)
        {
            return null;
        }

        if (fence.Session != currentSession)
        {
            var replacement = RegisterSafeStageRequirement(
                snapshot,
                new PhysicalDragFenceContinuation(
                    currentSession,
                    snapshot.PhysicalDragStateStamp));
            return TryIssueSafeStage(
                snapshot,
                replacement,
                CharacterPostureDockingTransitionOutcome.SafeStagePending);
        }
        if (fence.DragStateStamp != snapshot.PhysicalDragStateStamp
            || !SafeStageKeyMatchesSnapshotContext(pending.Key, snapshot))
        {
            var replacement = RegisterSafeStageRequirement(
                snapshot,
                new PhysicalDragFenceContinuation(
                    currentSession,
                    snapshot.PhysicalDragStateStamp));
            return TryIssueSafeStage(
                snapshot,
                replacement,
                CharacterPostureDockingTransitionOutcome.SafeStagePending);
        }
        if (IsMatchingSafeStageProjection(
                pending.Key,
                snapshot,
                snapshot.DisplayedProjection))
        {
            return ObserveSafeStageProjection(
                pending.Key,
                snapshot,
                snapshot.DisplayedProjection!);
        }
        // Example: the fence awaits revision 9, and revision 9 or later is shown without matching.
        // Waiting is pointless, so a new fence is issued.
        if (HasReachedOrPassedSafeStageRevision(pending.Key, snapshot))
        {
            var replacement = RegisterSafeStageRequirement(
                snapshot,
                new PhysicalDragFenceContinuation(
                    currentSession,
                    snapshot.PhysicalDragStateStamp));
            return TryIssueSafeStage(
                snapshot,
                replacement,
                CharacterPostureDockingTransitionOutcome.SafeStagePending);
        }
        return CreateSafeStagePendingTransition(pending.Key);
    }

    /// <summary>
    /// Throws when a candidate observation for the request currently inside QueueProjection arrives
    /// during that call, and flags it so the caller treats the queue as failed. Observations of
    /// other requests pass through.
    /// </summary>
    private void RejectSynchronousProjectionObservation(
        GroundingCandidateProjectionKey key)
    {
        if (_projectionPortCall is not { } call
            || call.Purpose != GroundingStageProjectionPurpose.Candidate
            || call.Correlation != key.OperationKey.Correlation
            || call.SettleRevision != key.OperationKey.SettleRevision)
        {
            return;
        }
        _projectionObservationAttemptedDuringPortCall = true;
        throw new InvalidOperationException(
            "A candidate projection observation must be delivered after " +
            "QueueProjection returns.");
    }

    /// <summary>
    /// Safe-stage variant. The requirement revision must also match the in-flight call, because
    /// several safe stages can share a correlation and settle revision.
    /// </summary>
    private void RejectSynchronousProjectionObservation(
        GroundingSafeStageProjectionKey key)
    {
        if (_projectionPortCall is not { } call
            || call.Purpose != GroundingStageProjectionPurpose.SafeStage
            || call.Correlation != key.Correlation
            || call.SettleRevision != key.SettleRevision
            || call.SafeStageRequirementRevision != key.RequirementRevision)
        {
            return;
        }
        _projectionObservationAttemptedDuringPortCall = true;
        throw new InvalidOperationException(
            "A safe-stage projection observation must be delivered after " +
            "QueueProjection returns.");
    }

    /// <summary>
    /// Orders snapshots by drag-state stamp. Lower revisions are stale, and an equal revision must
    /// repeat the recorded phase and session. A higher revision becomes the new high water and
    /// advances the epoch. After the first observation, it also drops standing, candidate and
    /// non-drag safe-stage work and advances ownership. An interrupted port call or dropped
    /// non-drag work is replaced by a drag-fence safe-stage requirement.
    /// </summary>
    private bool ObservePhysicalDragOwnership(
        CharacterPostureDockingSnapshot snapshot)
    {
        var stamp = snapshot.PhysicalDragStateStamp;
        if (stamp.Revision < _physicalDragStateHighWater)
            return false;
        if (stamp.Revision == _physicalDragStateHighWater)
        {
            return _observedPhysicalDragPhase == snapshot.PhysicalDragPhase
                && _observedActivePhysicalDragSession
                    == snapshot.ActivePhysicalDragSession;
        }

        // The first observation, at high water 0, only records; there is nothing earlier to
        // invalidate.
        var hadObservation = _physicalDragStateHighWater > 0;
        // Example: high water 4 was recorded in ReleasePreparing, and a snapshot at 5 in
        // SuccessorLoading is the exempt step. At 6, or from any other phase, ownership advances.
        // The MaxValue check keeps the plus one from overflowing.
        var hasConsecutivePublicationGap = hadObservation
            && _physicalDragStateHighWater < long.MaxValue
            && stamp.Revision == _physicalDragStateHighWater + 1
            && _observedPhysicalDragPhase == PhysicalDragPhase.ReleasePreparing
            && snapshot.PhysicalDragPhase == PhysicalDragPhase.SuccessorLoading;
        // Captured before the clearing below, so work that is about to be dropped still produces a
        // fence.
        var hadNonDragPendingWork = _pendingCandidate is not null
            || HasNonDragSafeStageBarrier();
        _physicalDragStateHighWater = stamp.Revision;
        _observedPhysicalDragPhase = snapshot.PhysicalDragPhase;
        _observedActivePhysicalDragSession =
            snapshot.ActivePhysicalDragSession;
        NextRevision(ref _controllerMutationEpoch, "Controller mutation epoch");

        if (hadObservation)
        {
            // A drag-state stamp is also the release/start ownership boundary.
            // Independent ReleasePreparing→cutover and cutover→Active stamps
            // preserve pre-release non-drag ownership only across that exact
            // adjacent sequence. An external settle between them must remain
            // non-drag-owned: cutover completion is not a drag-session replacement.
            ClearStandingConvergence();
            _pendingCandidate = null;
            ClearNonDragSafeStage();
            // This method drops the prepared landing only outside the exempt step, so a landing
            // prepared before release survives it.
            if (!hasConsecutivePublicationGap)
            {
                NextRevision(
                    ref _nonDragOwnershipRevision,
                    "Non-drag ownership revision");
                _preparedLanding = null;
            }
        }

        // A port call in progress means this observation interrupted it. Registering the fence
        // advances the requirement revision, which makes the outer call's requirement stale.
        if (_projectionPortCallInProgress || hadNonDragPendingWork)
        {
            RegisterSafeStageRequirement(
                snapshot,
                new PhysicalDragFenceContinuation(
                    snapshot.ActivePhysicalDragSession,
                    snapshot.PhysicalDragStateStamp));
        }

        return true;
    }

    /// <summary>
    /// True when either safe-stage register holds a settle continuation or no continuation at all,
    /// that is, work not owned by a drag.
    /// </summary>
    private bool HasNonDragSafeStageBarrier()
    {
        if (_safeStageNeedsIssue is { } issue
            && !IsPhysicalDragOwnedContinuation(issue.Continuation))
        {
            return true;
        }
        return _pendingSafeStage is { } pending
            && !IsPhysicalDragOwnedContinuation(pending.Continuation);
    }

    private void ClearStandingConvergence()
    {
        _pendingStandingConvergenceKey = null;
        _pendingStandingOwnershipRevision = null;
    }

    /// <summary>
    /// Drops only non-drag safe stages; re-drag and fence work are kept.
    /// </summary>
    private void ClearNonDragSafeStage()
    {
        if (_safeStageNeedsIssue is { } issue
            && !IsPhysicalDragOwnedContinuation(issue.Continuation))
        {
            _safeStageNeedsIssue = null;
            _safeStageRequirementSnapshot = null;
        }
        if (_pendingSafeStage is { } pending
            && !IsPhysicalDragOwnedContinuation(pending.Continuation))
        {
            _pendingSafeStage = null;
        }
    }

    /// <summary>
    /// Stricter than ClearNonDragSafeStage: re-drag safe stages are dropped too, and only a drag
    /// fence survives.
    /// </summary>
    private void ClearSafeStageExceptPhysicalDragFence()
    {
        if (_safeStageNeedsIssue?.Continuation is not PhysicalDragFenceContinuation)
        {
            _safeStageNeedsIssue = null;
            _safeStageRequirementSnapshot = null;
        }
        if (_pendingSafeStage?.Continuation is not PhysicalDragFenceContinuation)
            _pendingSafeStage = null;
    }

    private bool HasPhysicalDragFence()
    {
        return _safeStageNeedsIssue?.Continuation is PhysicalDragFenceContinuation
            || _pendingSafeStage?.Continuation is PhysicalDragFenceContinuation;
    }

    /// <summary>
    /// Registers a re-drag requirement for the session, stamped with the current drag state, and
    /// issues it.
    /// </summary>
    private CharacterPostureDockingTransition RequestReDragSafeStage(
        CharacterPostureDockingSnapshot snapshot,
        PhysicalDragSession session)
    {
        var requirement = RequireReDragSafeStageIssue(snapshot, session);
        return TryIssueSafeStage(
            snapshot,
            requirement,
            CharacterPostureDockingTransitionOutcome.SafeStagePending);
    }

    /// <summary>
    /// Completes a re-drag safe stage only while the same session is active at the same stamp and
    /// the state is still re-drag for that session. A new stamp re-requests the stage; a different
    /// session or state goes to HandleInvalidatedReDragSafeStage. On success, the re-drag state
    /// adopts the safe-stage projection identity.
    /// </summary>
    private CharacterPostureDockingTransition ObserveReDragSafeStageProjection(
        PendingSafeStageProjection pending,
        ReDragContinuation continuation,
        CharacterPostureDockingSnapshot snapshot,
        StageGroundingProjection safeStageProjection)
    {
        var session = continuation.Session;
        if (snapshot.ActivePhysicalDragSession != session)
            return HandleInvalidatedReDragSafeStage(
                pending,
                snapshot,
                safeStageProjection);
        if (snapshot.PhysicalDragStateStamp != continuation.DragStateStamp)
            return RequestReDragSafeStage(snapshot, session);
        var current = State is ReDragPostureDockingState { Session: var reDragSession }
            && reDragSession == session
            || State is ReDragAwaitingSafeStagePostureDockingState { Session: var awaitingSession }
            && awaitingSession == session;
        if (!current)
            return HandleInvalidatedReDragSafeStage(
                pending,
                snapshot,
                safeStageProjection);

        if (!SafeStageKeyMatchesSnapshotContext(pending.Key, snapshot)
            || !IsMatchingSafeStageProjection(
                pending.Key,
                snapshot,
                safeStageProjection))
        {
            return RequestReDragSafeStage(snapshot, session);
        }

        _pendingSafeStage = null;
        State = new ReDragPostureDockingState(
            snapshot.Correlation,
            session,
            snapshot.PhysicalDragStateStamp,
            safeStageProjection.Identity);
        return new CharacterPostureDockingTransition(
            CharacterPostureDockingTransitionOutcome.SafeStageProjectionReady,
            projectionRevision: pending.Key.RequestedProjectionRevision,
            safeStageProjectionKey: pending.Key);
    }

    /// <summary>
    /// Handles a re-drag safe stage whose session or state has moved on.
    /// </summary>
    private CharacterPostureDockingTransition HandleInvalidatedReDragSafeStage(
        PendingSafeStageProjection pending,
        CharacterPostureDockingSnapshot snapshot,
        StageGroundingProjection safeStageProjection)
    {
        // A passive inactive observer must not unblock a new active session.
        // Only the current active session may clear fence-owned work or reclassify
        // already-matching safe-stage bytes as its own ReDrag projection.
        if (SafeStageKeyMatchesSnapshotContext(pending.Key, snapshot)
            && IsMatchingSafeStageProjection(
                pending.Key,
                snapshot,
                safeStageProjection))
        {
            // Only non-fence work is dropped, including this pending re-drag stage, and the
            // projection is reported as stale.
            InvalidatePendingOperationsForActiveSession();
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.IgnoredStaleProjection);
        }

        // A non-matching projection is replaced by a drag fence for whatever session is active
        // now, possibly none.
        return ReplaceReDragSafeStageWithPhysicalFence(snapshot);
    }

    /// <summary>
    /// Drops non-fence work, then registers and issues a fence for the snapshot's active session,
    /// which may be null.
    /// </summary>
    private CharacterPostureDockingTransition ReplaceReDragSafeStageWithPhysicalFence(
        CharacterPostureDockingSnapshot snapshot)
    {
        InvalidatePendingOperationsForActiveSession();
        var requirement = RegisterSafeStageRequirement(
            snapshot,
            new PhysicalDragFenceContinuation(
                snapshot.ActivePhysicalDragSession,
                snapshot.PhysicalDragStateStamp));
        return TryIssueSafeStage(
            snapshot,
            requirement,
            CharacterPostureDockingTransitionOutcome.SafeStagePending);
    }

    /// <summary>
    /// Completes a fence safe stage once the same session and stamp are current and the displayed
    /// zero-inset projection matches; any mismatch issues a replacement fence. If the fence
    /// belonged to a session that is in a re-drag state, that state is rebuilt around the
    /// safe-stage projection.
    /// </summary>
    private CharacterPostureDockingTransition ObservePhysicalDragFenceSafeStageProjection(
        PendingSafeStageProjection pending,
        PhysicalDragFenceContinuation continuation,
        CharacterPostureDockingSnapshot snapshot,
        StageGroundingProjection safeStageProjection)
    {
        if (snapshot.ActivePhysicalDragSession != continuation.Session
            || snapshot.PhysicalDragStateStamp != continuation.DragStateStamp)
        {
            var replacement = RegisterSafeStageRequirement(
                snapshot,
                new PhysicalDragFenceContinuation(
                    snapshot.ActivePhysicalDragSession,
                    snapshot.PhysicalDragStateStamp));
            return TryIssueSafeStage(
                snapshot,
                replacement,
                CharacterPostureDockingTransitionOutcome.SafeStagePending);
        }
        if (!SafeStageKeyMatchesSnapshotContext(pending.Key, snapshot)
            || !IsMatchingSafeStageProjection(
                pending.Key,
                snapshot,
                safeStageProjection))
        {
            var replacement = RegisterSafeStageRequirement(
                snapshot,
                new PhysicalDragFenceContinuation(
                    continuation.Session,
                    snapshot.PhysicalDragStateStamp));
            return TryIssueSafeStage(
                snapshot,
                replacement,
                CharacterPostureDockingTransitionOutcome.SafeStagePending);
        }

        _pendingSafeStage = null;
        var dragSession = continuation.Session;
        // A fence for no session, or for a session not in re-drag, completes without changing the
        // state.
        if (dragSession is { } enteredSession && (
            State is ReDragPostureDockingState { Session: var active }
                && active == enteredSession
            || State is ReDragAwaitingSafeStagePostureDockingState { Session: var awaiting }
                && awaiting == enteredSession))
        {
            State = new ReDragPostureDockingState(
                snapshot.Correlation,
                enteredSession,
                snapshot.PhysicalDragStateStamp,
                safeStageProjection.Identity);
        }
        return new CharacterPostureDockingTransition(
            CharacterPostureDockingTransitionOutcome.SafeStageProjectionReady,
            projectionRevision: pending.Key.RequestedProjectionRevision,
            safeStageProjectionKey: pending.Key);
    }

    /// <summary>
    /// True when either register holds a re-drag or fence continuation.
    /// </summary>
    private bool HasDragOwnedSafeStage()
    {
        return IsPhysicalDragOwnedContinuation(_safeStageNeedsIssue?.Continuation)
            || IsPhysicalDragOwnedContinuation(_pendingSafeStage?.Continuation);
    }

    /// <summary>
    /// Drops candidate and landing work and every safe stage except a drag fence.
    /// </summary>
    private void InvalidatePendingOperationsForActiveSession()
    {
        _pendingCandidate = null;
        _preparedLanding = null;
        if (_safeStageNeedsIssue?.Continuation is not PhysicalDragFenceContinuation)
        {
            _safeStageNeedsIssue = null;
            _safeStageRequirementSnapshot = null;
        }
        if (_pendingSafeStage?.Continuation is not PhysicalDragFenceContinuation)
            _pendingSafeStage = null;
    }

    /// <summary>
    /// A standing key survives free normalization only for the same correlation.
    /// </summary>
    private void InvalidateStandingConvergenceForCorrelationChange(
        CharacterPostureDockingSnapshot snapshot)
    {
        if (_pendingStandingConvergenceKey is { } key
            && key.Correlation != snapshot.Correlation)
        {
            ClearStandingConvergence();
        }
    }

    /// <summary>
    /// Wraps the optional settle as a continuation; a null settle registers a bare safe stage.
    /// </summary>
    private SafeStageIssueRequirement RequireSafeStageIssue(
        CharacterPostureDockingSnapshot snapshot,
        DeferredSettle? deferredSettle)
    {
        return RegisterSafeStageRequirement(
            snapshot,
            deferredSettle is null ? null : new DeferredSettleContinuation(deferredSettle));
    }

    private SafeStageIssueRequirement RequireReDragSafeStageIssue(
        CharacterPostureDockingSnapshot snapshot,
        PhysicalDragSession session)
    {
        session.Validate();
        return RegisterSafeStageRequirement(
            snapshot,
            new ReDragContinuation(session, snapshot.PhysicalDragStateStamp));
    }

    /// <summary>
    /// Replaces any unissued or pending safe stage with a new requirement. The requirement takes
    /// the next requirement revision, the settle revision of the continuation's settle (or else the
    /// current settle counter), the window's screen and scaling, and the current epoch and
    /// ownership revision. The snapshot is stored for later compensation.
    /// </summary>
    private SafeStageIssueRequirement RegisterSafeStageRequirement(
        CharacterPostureDockingSnapshot snapshot,
        SafeStageContinuation? continuation)
    {
        var requirementRevision = NextRevision(
            ref _safeStageRequirementRevision,
            "Safe-stage requirement revision");
        var requirement = new SafeStageIssueRequirement(
            requirementRevision,
            snapshot.Correlation,
            GetDeferredSettle(continuation)?.OperationKey.SettleRevision ?? _settleRevision,
            new StageGroundingProjectionContext(
                snapshot.Window.ScreenIdentity,
                snapshot.Window.Scaling),
            continuation,
            _controllerMutationEpoch,
            _nonDragOwnershipRevision);
        _safeStageNeedsIssue = requirement;
        _safeStageRequirementSnapshot = snapshot;
        // Clearing the pending stage keeps the two registers exclusive, so late deliveries for the
        // replaced key fail the key check.
        _pendingSafeStage = null;
        return requirement;
    }

    /// <summary>
    /// Queues a zero-inset safe-stage projection for a registered requirement. The requirement must
    /// still be current, and no other port call may be running. On acceptance, the requirement
    /// moves into _pendingSafeStage under a key that includes the returned revision. On rejection,
    /// it stays registered and the outcome is SafeStageIssueFailed, so a later call can retry.
    /// </summary>
    private CharacterPostureDockingTransition TryIssueSafeStage(
        CharacterPostureDockingSnapshot snapshot,
        SafeStageIssueRequirement requirement,
        CharacterPostureDockingTransitionOutcome successOutcome)
    {
        // The floor is captured before the call, as in the candidate path.
        var projectionRevisionFloor = CaptureProjectionRevisionHighWater(
            requirement.Correlation,
            snapshot);
        if (!IsCurrentSafeStageRequirement(requirement) || _projectionPortCallInProgress)
        {
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.SafeStageIssueFailed);
        }

        // Requested floor inset is 0; IsMatchingSafeStageProjection later requires the displayed
        // effective inset to be exactly 0.
        var request = new GroundingStageProjectionRequest(
            requirement.Correlation,
            requirement.SettleRevision,
            requirement.ProjectionContext,
            0,
            GroundingStageProjectionPurpose.SafeStage);
        _projectionObservationAttemptedDuringPortCall = false;
        // The requirement revision is recorded so that only this safe stage's own observation is
        // refused during the call.
        _projectionPortCall = new ProjectionPortCallDescriptor(
            request.Correlation,
            request.SettleRevision,
            request.Purpose,
            requirement.RequirementRevision);
        _projectionPortCallInProgress = true;
        var portCallFailed = false;
        long? requestedProjectionRevision;
        try
        {
            requestedProjectionRevision = _projectionPort.QueueProjection(request);
        }
        catch (Exception)
        {
            requestedProjectionRevision = null;
            portCallFailed = true;
        }
        finally
        {
            _projectionPortCallInProgress = false;
            _projectionPortCall = null;
        }
        var observationAlreadyDelivered = _projectionObservationAttemptedDuringPortCall;
        _projectionObservationAttemptedDuringPortCall = false;

        var acceptedProjection = TryAcceptProjectionRevision(
            requirement.Correlation,
            projectionRevisionFloor,
            requestedProjectionRevision,
            out var acceptedProjectionRevision);
        if (portCallFailed || observationAlreadyDelivered)
        {
            // If a nested call replaced the requirement, only a drag-fence replacement can be
            // retried.
            if (!IsCurrentSafeStageRequirement(requirement))
                return TryIssueReplacementSafeStageOrFail();

            LastSafeStageProjectionRevision = null;
            // Zero accepted bytes or ambiguous delivery are not proof of issue. Keep
            // an exact-match register without proof until a real outcome arrives.
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.SafeStageIssueFailed);
        }
        // A drag observation or registration nested in a successful call also supersedes this
        // requirement.
        if (!IsCurrentSafeStageRequirement(requirement))
            return TryIssueReplacementSafeStageOrFail();
        // Recorded even when the revision is then rejected as not newer.
        LastSafeStageProjectionRevision = requestedProjectionRevision;
        if (acceptedProjection)
        {
            var safeStageKey = new GroundingSafeStageProjectionKey(
                requirement.Correlation,
                requirement.SettleRevision,
                requirement.RequirementRevision,
                acceptedProjectionRevision,
                requirement.ProjectionContext);
            _safeStageNeedsIssue = null;
            _safeStageRequirementSnapshot = null;
            _pendingSafeStage = new PendingSafeStageProjection(
                safeStageKey,
                requirement.Continuation,
                requirement.ControllerMutationEpoch,
                requirement.NonDragOwnershipRevision);
            return new CharacterPostureDockingTransition(
                successOutcome,
                projectionRevision: acceptedProjectionRevision,
                safeStageProjectionKey: safeStageKey);
        }
        // For a rejected revision, the requirement remains registered and the port's value is
        // still reported.
        return new CharacterPostureDockingTransition(
            CharacterPostureDockingTransitionOutcome.SafeStageIssueFailed,
            projectionRevision: requestedProjectionRevision);
    }

    /// <summary>
    /// Retries the requirement that superseded the one just issued. This happens only when that
    /// requirement is a drag fence with a stored snapshot and no port call or earlier retry is
    /// running; otherwise the result is SafeStageIssueFailed.
    /// </summary>
    private CharacterPostureDockingTransition TryIssueReplacementSafeStageOrFail()
    {
        if (_safeStageCompensationInProgress
            || _projectionPortCallInProgress
            || _safeStageNeedsIssue is not { Continuation: PhysicalDragFenceContinuation } requirement
            || _safeStageRequirementSnapshot is not { } snapshot)
        {
            return new CharacterPostureDockingTransition(
                CharacterPostureDockingTransitionOutcome.SafeStageIssueFailed);
        }

        // Preserve the successor repair register across exceptional queue loss.
        // This compensation is deliberately one-shot and does not recurse.
        _safeStageCompensationInProgress = true;
        try
        {
            return TryIssueSafeStage(
                snapshot,
                requirement,
                CharacterPostureDockingTransitionOutcome.SafeStagePending);
        }
        finally
        {
            _safeStageCompensationInProgress = false;
        }
    }

    /// <summary>
    /// A requirement is current only if it is still the registered one and the epoch has not
    /// advanced since it was created; either change makes the issue and fallback paths treat it as
    /// superseded.
    /// </summary>
    private bool IsCurrentSafeStageRequirement(
        SafeStageIssueRequirement requirement)
    {
        return _safeStageNeedsIssue?.RequirementRevision == requirement.RequirementRevision
            && _controllerMutationEpoch == requirement.ControllerMutationEpoch;
    }

    private static DeferredSettle? GetDeferredSettle(
        SafeStageContinuation? continuation)
    {
        return continuation is DeferredSettleContinuation deferred
            ? deferred.Settle
            : null;
    }

    private static bool IsPhysicalDragOwnedContinuation(
        SafeStageContinuation? continuation)
    {
        return continuation is ReDragContinuation or PhysicalDragFenceContinuation;
    }

    /// <summary>
    /// Returns the highest known projection revision for the correlation's target: the stored
    /// value, raised to the displayed projection's revision when the displayed correlation targets
    /// the same renderer. A positive result is stored back. Example: stored 5 and displayed 7
    /// returns and stores 7; no entry and no matching display returns 0 and stores nothing.
    /// </summary>
    private long CaptureProjectionRevisionHighWater(
        GroundingOperationCorrelation correlation,
        CharacterPostureDockingSnapshot snapshot)
    {
        _projectionRevisionHighWaterByTarget.TryGetValue(
            correlation.Target,
            out var revision);
        if (snapshot.DisplayedProjectionCorrelation is { } displayedCorrelation
            && displayedCorrelation.Target == correlation.Target
            && snapshot.DisplayedProjection is { } displayedProjection)
        {
            revision = Math.Max(
                revision,
                displayedProjection.Identity.ProjectionRevision);
        }

        if (revision > 0)
            _projectionRevisionHighWaterByTarget[correlation.Target] = revision;
        return revision;
    }

    /// <summary>
    /// Accepts a returned projection revision only if it is positive and above both the captured
    /// floor and the stored high water. A positive revision above the stored high water is recorded
    /// before the floor comparison. Example: floor 7, stored 7; a return of 8 is accepted and
    /// stored, 7 is rejected, and null yields 0 and false.
    /// </summary>
    private bool TryAcceptProjectionRevision(
        GroundingOperationCorrelation correlation,
        long projectionRevisionFloor,
        long? requestedProjectionRevision,
        out long acceptedProjectionRevision)
    {
        _projectionRevisionHighWaterByTarget.TryGetValue(
            correlation.Target,
            out var localHighWater);
        // The stored value is re-read after the port call, so revisions raised by nested calls
        // also count toward the floor.
        var floor = Math.Max(projectionRevisionFloor, localHighWater);
        if (requestedProjectionRevision is not { } requested
            || requested <= 0)
        {
            acceptedProjectionRevision = 0;
            return false;
        }

        if (requested > localHighWater)
        {
            _projectionRevisionHighWaterByTarget[correlation.Target] = requested;
        }
        if (requested <= floor)
        {
            acceptedProjectionRevision = 0;
            return false;
        }
        acceptedProjectionRevision = requested;
        return true;
    }

    private static CharacterPostureDockingTransition IgnoreStaleOperation()
    {
        return new CharacterPostureDockingTransition(
            CharacterPostureDockingTransitionOutcome.IgnoredStaleOperation);
    }

    private static CharacterPostureDockingTransition CreateSafeStagePendingTransition(
        GroundingSafeStageProjectionKey key)
    {
        return new CharacterPostureDockingTransition(
            CharacterPostureDockingTransitionOutcome.SafeStagePending,
            projectionRevision: key.RequestedProjectionRevision,
            safeStageProjectionKey: key);
    }

    /// <summary>
    /// Compares the correlation, the exact ordinal screen identity and the scaling. Scaling uses
    /// Equals, so two NaN scalings compare equal.
    /// </summary>
    private static bool SafeStageKeyMatchesSnapshotContext(
        GroundingSafeStageProjectionKey key,
        CharacterPostureDockingSnapshot snapshot)
    {
        return key.Correlation == snapshot.Correlation
               && string.Equals(
                   key.ProjectionContext.ScreenIdentity,
                   snapshot.Window.ScreenIdentity,
                   StringComparison.Ordinal)
               && key.ProjectionContext.Scaling.Equals(snapshot.Window.Scaling);
    }

    /// <summary>
    /// A projection counts as the awaited safe stage only if it is the one displayed now, carries
    /// the requested revision, was produced for the key's screen and scaling, and has an effective
    /// floor inset of exactly 0 CSS pixels.
    /// </summary>
    private static bool IsMatchingSafeStageProjection(
        GroundingSafeStageProjectionKey key,
        CharacterPostureDockingSnapshot snapshot,
        StageGroundingProjection? projection)
    {
        return projection is not null
               && SafeStageKeyMatchesSnapshotContext(key, snapshot)
               && snapshot.HasCurrentDisplayedProjection
               && snapshot.DisplayedProjection == projection
               && projection.Identity.ProjectionRevision == key.RequestedProjectionRevision
               && string.Equals(
                   projection.Identity.ScreenIdentity,
                   key.ProjectionContext.ScreenIdentity,
                   StringComparison.Ordinal)
               && projection.Identity.Scaling.Equals(key.ProjectionContext.Scaling)
               && projection.EffectiveFloorInsetCssPx.Equals(0d);
    }

    /// <summary>
    /// True once the display shows the awaited revision or a later one. Callers use it after a
    /// failed match to decide that waiting cannot succeed.
    /// </summary>
    private static bool HasReachedOrPassedSafeStageRevision(
        GroundingSafeStageProjectionKey key,
        CharacterPostureDockingSnapshot snapshot)
    {
        return snapshot.HasCurrentDisplayedProjection
               && snapshot.DisplayedProjection.Identity.ProjectionRevision
                   >= key.RequestedProjectionRevision;
    }

    /// <summary>
    /// Creates and publishes a new clamp context with the next clamp revision, taking the floor
    /// line from the surface's physical Y. In this class, only the failure hold passes a window
    /// position.
    /// </summary>
    private GroundingClampContext ReplaceClampContext(
        GroundingOperationCorrelation correlation,
        GroundingClampDisposition disposition,
        SitSurfaceSnapshot surface,
        StageProjectionIdentity projection,
        int effectiveInsetPhysical,
        PixelPoint? boundWindowPosition = null)
    {
        var revision = NextRevision(ref _clampContextRevision, "Grounding clamp context revision");
        var context = new GroundingClampContext(
            correlation,
            revision,
            disposition,
            surface,
            projection,
            surface.YPhysical,
            effectiveInsetPhysical,
            boundWindowPosition);
        CurrentClampContext = context;
        return context;
    }

    /// <summary>
    /// Also advances the clamp revision, so ClampContextRevision changes even when there was no
    /// context to clear.
    /// </summary>
    private void ClearClampContext()
    {
        NextRevision(ref _clampContextRevision, "Grounding clamp context revision");
        CurrentClampContext = null;
    }

    /// <summary>
    /// Delegates to GroundingClampContext.IsCurrent with the live correlation, the clamp revision,
    /// the screen context, the surface looked up by identity (null if missing or duplicated), the
    /// displayed projection identity and the window position. No displayed projection means not
    /// current.
    /// </summary>
    private bool IsClampContextCurrent(
        GroundingClampContext context,
        CharacterPostureDockingSnapshot snapshot)
    {
        var currentProjectionContext = FindSingleSurface(
            snapshot.Surfaces,
            context.Surface.Identity);
        if (!snapshot.HasCurrentDisplayedProjection)
            return false;

        return context.IsCurrent(new GroundingClampCurrentState(
            snapshot.Correlation,
            _clampContextRevision,
            new StageGroundingProjectionContext(
                snapshot.Window.ScreenIdentity,
                snapshot.Window.Scaling),
            currentProjectionContext,
            snapshot.DisplayedProjection.Identity,
            snapshot.Window.Position));
    }

    /// <summary>
    /// True if any projection-bound record or the bound state no longer matches the snapshot;
    /// BeginSettle then normalizes instead of evaluating.
    /// </summary>
    private bool HasInvalidatedProjectionBoundOwnership(
        CharacterPostureDockingSnapshot snapshot)
    {
        if (_pendingCandidate is { } pending
            && !IsPendingCandidateCurrent(pending, snapshot))
        {
            return true;
        }
        if (_preparedLanding is { } prepared
            && !IsPreparedLandingCurrent(prepared, snapshot))
        {
            return true;
        }
        var clampContext = CurrentClampContext;
        if (clampContext is not null
            && !IsClampContextCurrent(clampContext, snapshot))
        {
            return true;
        }
        return !IsCurrentNonDragProjectionBoundState(snapshot);
    }

    /// <summary>
    /// A pending candidate stays current only while correlation, ownership, exact window pose,
    /// candidate surface and displayed projection are all unchanged since selection.
    /// </summary>
    private bool IsPendingCandidateCurrent(
        PendingCandidateProjection pending,
        CharacterPostureDockingSnapshot snapshot)
    {
        return pending.Key.OperationKey.Correlation == snapshot.Correlation
               && pending.OwnershipRevision == _nonDragOwnershipRevision
               && HasSameWindowPose(pending.Candidate.InitialWindow, snapshot.Window)
               && ContainsCurrentCandidate(snapshot.Surfaces, pending.Candidate)
               && snapshot.HasCurrentDisplayedProjection
               && snapshot.DisplayedProjection == pending.Candidate.DisplayedProjection;
    }

    /// <summary>
    /// Same idea for a prepared landing, with the clamp-context check in place of the
    /// displayed-projection check.
    /// </summary>
    private bool IsPreparedLandingCurrent(
        PreparedLanding prepared,
        CharacterPostureDockingSnapshot snapshot)
    {
        return prepared.Key.OperationKey.Correlation == snapshot.Correlation
               && prepared.OwnershipRevision == _nonDragOwnershipRevision
               && HasSameWindowPose(prepared.PreparedSnap.Window, snapshot.Window)
               && ContainsCurrentCandidate(snapshot.Surfaces, prepared.PreparedSnap.Candidate)
               && IsClampContextCurrent(prepared.ClampContext, snapshot);
    }

    /// <summary>
    /// Re-drag states are checked against the active session, and the awaiting state accepts newer
    /// drag stamps; every other state falls to the non-drag check.
    /// </summary>
    private bool IsCurrentStateBoundToSnapshot(CharacterPostureDockingSnapshot snapshot)
    {
        return State switch
        {
            ReDragPostureDockingState reDrag => IsReDragCurrent(reDrag, snapshot),
            ReDragAwaitingSafeStagePostureDockingState awaitingReDrag =>
                awaitingReDrag.Correlation == snapshot.Correlation
                && awaitingReDrag.Session == snapshot.ActivePhysicalDragSession
                && awaitingReDrag.DragStateStamp.Revision <= snapshot.PhysicalDragStateStamp.Revision,
            _ => IsCurrentNonDragProjectionBoundState(snapshot)
        };
    }

    /// <summary>
    /// Landing pending also needs the pinned ownership revision. Free and re-drag states return
    /// true here.
    /// </summary>
    private bool IsCurrentNonDragProjectionBoundState(
        CharacterPostureDockingSnapshot snapshot) => State switch
    {
        LandingPendingPostureDockingState pending =>
            _landingPendingOwnershipRevision == _nonDragOwnershipRevision
            && HasSameWindowPose(pending.SnappedWindow, snapshot.Window)
            && IsClampContextCurrent(pending.ClampContext, snapshot),
        SeatedPostureDockingState seated =>
            HasSameWindowPose(seated.SeatedWindow, snapshot.Window)
            && IsClampContextCurrent(seated.ClampContext, snapshot),
        FailurePositionHoldPostureDockingState failed =>
            HasSameWindowPose(failed.BoundWindow, snapshot.Window)
            && IsClampContextCurrent(failed.ClampContext, snapshot),
        _ => true
    };

    /// <summary>
    /// A re-drag stays current across newer drag stamps as long as the session, correlation and
    /// inherited projection identity match.
    /// </summary>
    private static bool IsReDragCurrent(
        ReDragPostureDockingState reDrag,
        CharacterPostureDockingSnapshot snapshot)
    {
        return reDrag.Correlation == snapshot.Correlation
               && snapshot.ActivePhysicalDragSession == reDrag.Session
               && reDrag.DragStateStamp.Revision <= snapshot.PhysicalDragStateStamp.Revision
               && snapshot.HasCurrentDisplayedProjection
               && reDrag.InheritedProjection == snapshot.DisplayedProjection.Identity;
    }

    /// <summary>
    /// Finds the single surface with the candidate's identity and confirms its geometry, ordering
    /// revision and front-to-back index. No match, or two surfaces sharing the identity, returns
    /// null.
    /// </summary>
    private static ProjectableSitSurfaceSnapshot? FindProjectableSurface(
        IReadOnlyList<ProjectableSitSurfaceSnapshot> surfaces,
        PostureDockingCandidate expected)
    {
        ProjectableSitSurfaceSnapshot? match = null;
        foreach (var surface in surfaces)
        {
            if (surface.Surface.Identity != expected.Surface.Identity)
                continue;
            if (match is not null)
                return null;
            match = surface;
        }

        if (match is null
            || !HasSameSurfaceGeometry(match.Surface, expected.Surface)
            || match.OrderingRevision != expected.OrderingRevision
            || match.FrontToBackIndex != expected.FrontToBackIndex)
        {
            return null;
        }
        return match;
    }

    private static bool ContainsCurrentCandidate(
        IReadOnlyList<ProjectableSitSurfaceSnapshot> surfaces,
        PostureDockingCandidate expected) =>
        FindProjectableSurface(surfaces, expected) is not null;

    /// <summary>
    /// Same uniqueness rule as FindProjectableSurface, without the geometry and ordering checks.
    /// </summary>
    private static SitSurfaceSnapshot? FindSingleSurface(
        IReadOnlyList<ProjectableSitSurfaceSnapshot> surfaces,
        SurfaceIdentity identity)
    {
        SitSurfaceSnapshot? match = null;
        foreach (var surface in surfaces)
        {
            if (surface.Surface.Identity != identity)
                continue;
            if (match is not null)
                return null;
            match = surface.Surface;
        }
        return match;
    }

    /// <summary>
    /// Exact comparison of identity, geometry revision, ordinal screen identity, physical Y and the
    /// X range.
    /// </summary>
    private static bool HasSameSurfaceGeometry(
        SitSurfaceSnapshot left,
        SitSurfaceSnapshot right)
    {
        return left.Identity == right.Identity
               && left.GeometryRevision == right.GeometryRevision
               && string.Equals(left.ScreenIdentity, right.ScreenIdentity, StringComparison.Ordinal)
               && left.YPhysical == right.YPhysical
               && left.XStartPhysical == right.XStartPhysical
               && left.XEndPhysical == right.XEndPhysical;
    }

    /// <summary>
    /// Exact pose equality including the pose revision, so any window update between capture and
    /// use counts as a different pose.
    /// </summary>
    private static bool HasSameWindowPose(
        DockingWindowGeometrySnapshot left,
        DockingWindowGeometrySnapshot right)
    {
        return left.Position == right.Position
               && left.PhysicalSize == right.PhysicalSize
               && left.WindowPoseRevision == right.WindowPoseRevision
               && string.Equals(left.ScreenIdentity, right.ScreenIdentity, StringComparison.Ordinal)
               && left.Scaling.Equals(right.Scaling);
    }

    /// <summary>
    /// The receipt must name the authorization and start from the same source pose revision. Its
    /// applied window must equal the one the snapshot shows now, sit at the target position, keep
    /// the same size, screen and scaling, and have a higher pose revision. Example: source revision
    /// 10, target (100,340); an applied window at (100,340) with revision 11 passes, and one at
    /// revision 10 fails.
    /// </summary>
    private static bool IsValidAppliedProvisionalSnap(
        ProvisionalSnapAuthorization authorization,
        ProvisionalSnapApplyReceipt receipt,
        DockingWindowGeometrySnapshot currentWindow)
    {
        var source = authorization.SourceWindow;
        var applied = receipt.AppliedWindow;
        return receipt.OperationKey == authorization.OperationKey
               && receipt.SourceWindowPoseRevision == source.WindowPoseRevision
               && applied == currentWindow
               && applied.Position == authorization.TargetPosition
               && applied.PhysicalSize == source.PhysicalSize
               && applied.WindowPoseRevision > source.WindowPoseRevision
               && string.Equals(applied.ScreenIdentity, source.ScreenIdentity, StringComparison.Ordinal)
               && applied.Scaling.Equals(source.Scaling);
    }

    /// <summary>
    /// Pre-increments and returns the counter, throwing rather than wrapping at long.MaxValue. From
    /// 0 the first value is 1; _nonDragOwnershipRevision starts at 1, so its first advance gives 2.
    /// </summary>
    private static long NextRevision(ref long revision, string name)
    {
        if (revision == long.MaxValue)
            throw new InvalidOperationException(name + " is exhausted.");
        return ++revision;
    }

    /// <summary>
    /// Candidate awaiting its projection, with the ownership revision it was queued under.
    /// </summary>
    private sealed record PendingCandidateProjection(
        GroundingCandidateProjectionKey Key,
        PostureDockingCandidate Candidate,
        long OwnershipRevision);

    /// <summary>
    /// Identity of the request inside QueueProjection; SafeStageRequirementRevision is null for
    /// candidate requests.
    /// </summary>
    private sealed record ProjectionPortCallDescriptor(
        GroundingOperationCorrelation Correlation,
        long SettleRevision,
        GroundingStageProjectionPurpose Purpose,
        long? SafeStageRequirementRevision);

    /// <summary>
    /// Unissued safe-stage request. It holds its own revision; the correlation, settle revision and
    /// screen context that go into the request; the continuation; and the epoch and ownership
    /// revision used for staleness.
    /// </summary>
    private sealed record SafeStageIssueRequirement(
        long RequirementRevision,
        GroundingOperationCorrelation Correlation,
        long SettleRevision,
        StageGroundingProjectionContext ProjectionContext,
        SafeStageContinuation? Continuation,
        long ControllerMutationEpoch,
        long NonDragOwnershipRevision);

    /// <summary>
    /// Issued safe stage, whose key carries the revision the port returned.
    /// </summary>
    private sealed record PendingSafeStageProjection(
        GroundingSafeStageProjectionKey Key,
        SafeStageContinuation? Continuation,
        long ControllerMutationEpoch,
        long NonDragOwnershipRevision);

    /// <summary>
    /// Continuation run when a safe stage completes; null means a bare safe stage.
    /// </summary>
    private abstract record SafeStageContinuation;
    /// <summary>
    /// Resumes a deferred settle through EvaluateSettle.
    /// </summary>
    private sealed record DeferredSettleContinuation(DeferredSettle Settle)
        : SafeStageContinuation;
    /// <summary>
    /// Completes re-drag for a session at a given drag stamp.
    /// </summary>
    private sealed record ReDragContinuation(
        PhysicalDragSession Session,
        PhysicalDragStateStamp DragStateStamp)
        : SafeStageContinuation;
    /// <summary>
    /// Drag fence; the session is null when no drag was active at registration.
    /// </summary>
    private sealed record PhysicalDragFenceContinuation(
        PhysicalDragSession? Session,
        PhysicalDragStateStamp DragStateStamp)
        : SafeStageContinuation;

    /// <summary>
    /// External settle waiting to be evaluated, stamped with its settle key and the ownership
    /// revision at creation.
    /// </summary>
    private sealed record DeferredSettle(
        GroundingSettleOperationKey OperationKey,
        SettleOrigin Origin,
        long OwnershipRevision);

    /// <summary>
    /// Prepared landing; Authorization stays null until AuthorizeProvisionalLanding fills it.
    /// </summary>
    private sealed record PreparedLanding(
        GroundingCandidateProjectionKey Key,
        PreparedPostureDockingSnap PreparedSnap,
        NonDragLandingPlan LandingPlan,
        GroundingClampContext ClampContext,
        long OwnershipRevision,
        ProvisionalSnapAuthorization? Authorization = null);
}
