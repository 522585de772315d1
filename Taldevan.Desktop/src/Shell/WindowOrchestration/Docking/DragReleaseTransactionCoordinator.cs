using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Shell.Ports;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Carries one drag release at a time from the physical mouse-up to the body's terminal posture,
/// and one adopted stable convergence at a time to its terminal plan. Both settle the window
/// through posture docking: with auto-grounding on, a sit surface under the character is offered
/// as a landing (candidate projection, provisional snap, landing plan); otherwise, or when any
/// step fails, the character stands. Runs on the UI thread.
/// </summary>
internal sealed class DragReleaseTransactionCoordinator : IDisposable
{
    /// <summary>
    /// How long a settle waits for the renderer's projection before the character stands instead.
    /// </summary>
    private static readonly TimeSpan ProjectionTimeout = TimeSpan.FromSeconds(2);

    private readonly PhysicalDragSessionCoordinator _physicalDragSessions;
    private readonly IDragCompletionMotionPort _motion;
    private readonly IStableConvergenceMotionPort? _stableMotion;
    private readonly INativeWindowLandingPresentationMotionPort? _landingPresentationMotion;
    private readonly CharacterPostureDockingController _postureDocking;
    private readonly IGroundingStageProjectionObservationSource _projectionObservations;
    private readonly IDragReleaseDockingRuntime _dockingRuntime;
    private readonly LandingAttemptKeyIssuer _landingAttemptKeys;
    private readonly IDragReleaseTimeoutScheduler _timeoutScheduler;
    private readonly IUiDispatcher _uiDispatcher;
    private readonly CharacterRendererTarget _target;
    private readonly Action<string, Exception>? _reportException;
    /// <summary>
    /// Null until a source is attached. Without one, every landing presentation is rejected.
    /// </summary>
    private INativeWindowLandingPresentationReceiptSource? _receiptSource;
    /// <summary>
    /// There is at most one release and one convergence. A convergence is refused while a release
    /// exists, but a release may start while a convergence runs.
    /// </summary>
    private ReleaseTransaction? _release;
    private ConvergenceTransaction? _convergence;
    /// <summary>
    /// On by default. While it is off, every settle stands without offering a landing.
    /// </summary>
    private bool _autoGroundingEnabled = true;
    private bool _disposed;

    internal DragReleaseTransactionCoordinator(
        PhysicalDragSessionCoordinator physicalDragSessions,
        IDragCompletionMotionPort motion,
        CharacterPostureDockingController postureDocking,
        IGroundingStageProjectionObservationSource projectionObservations,
        IDragReleaseDockingRuntime dockingRuntime,
        LandingAttemptKeyIssuer landingAttemptKeys,
        IDragReleaseTimeoutScheduler timeoutScheduler,
        IUiDispatcher uiDispatcher,
        CharacterRendererTarget target,
        Action<string, Exception>? reportException)
    {
        _physicalDragSessions = physicalDragSessions ?? throw new ArgumentNullException(nameof(physicalDragSessions));
        _motion = motion ?? throw new ArgumentNullException(nameof(motion));
        _postureDocking = postureDocking ?? throw new ArgumentNullException(nameof(postureDocking));
        _projectionObservations = projectionObservations ?? throw new ArgumentNullException(nameof(projectionObservations));
        _dockingRuntime = dockingRuntime ?? throw new ArgumentNullException(nameof(dockingRuntime));
        _landingAttemptKeys = landingAttemptKeys ?? throw new ArgumentNullException(nameof(landingAttemptKeys));
        _timeoutScheduler = timeoutScheduler ?? throw new ArgumentNullException(nameof(timeoutScheduler));
        _uiDispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));
        if (!Enum.IsDefined(target))
        {
            throw new ArgumentOutOfRangeException(nameof(target));
        }

        _target = target;
        _reportException = reportException;
        // One motion owner usually fills every port; convergence and landing presentation are used
        // only when it supports them.
        _stableMotion = motion as IStableConvergenceMotionPort;
        _landingPresentationMotion = motion as INativeWindowLandingPresentationMotionPort;
        _motion.DragCompletionCommitted += OnDragCompletionCommitted;
        _motion.DragCompletionAborted += OnDragCompletionAborted;
        if (_stableMotion is not null)
        {
            _stableMotion.StableConvergenceCommitted += OnStableConvergenceCommitted;
            _stableMotion.StableConvergenceAborted += OnStableConvergenceAborted;
        }

        if (_landingPresentationMotion is not null)
        {
            _landingPresentationMotion.NativeWindowLandingPresentationPending += OnNativeWindowLandingPresentationPending;
        }

        _projectionObservations.ProjectionObserved += OnProjectionObserved;
    }

    public DragCompletionKey? ActiveKey => _release?.Key;

    public StableConvergenceKey? ActiveStableKey => _convergence?.Key;

    /// <summary>
    /// Landings then wait for the native window's presentation receipt; a source that is also the
    /// policy tells the motion side which targets wait.
    /// </summary>
    public void AttachNativeWindowLandingPresentationReceiptSource(
        INativeWindowLandingPresentationReceiptSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Attaching the same source again does nothing, so it is never subscribed twice.
        if (_disposed || ReferenceEquals(_receiptSource, source))
        {
            return;
        }

        if (_receiptSource is not null)
        {
            // Unsubscribed first, so receipts from the previous source are no longer applied.
            _receiptSource.ReceiptReported -= OnReceiptReported;
        }

        _receiptSource = source;
        _receiptSource.ReceiptReported += OnReceiptReported;
        if (source is INativeWindowLandingPresentationPolicy policy)
        {
            _landingPresentationMotion?.ConfigureNativeWindowLandingPresentationPolicy(policy);
        }
    }

    public void SetAutoGroundingEnabled(bool enabled)
    {
        // Stored even after disposal. Enabling affects only later settles and never restarts a
        // landing that was given up.
        _autoGroundingEnabled = enabled;
        if (enabled)
        {
            return;
        }

        // A landing still being prepared or waiting for the body is given up; the body then
        // recovers standing.
        if (_release is { } release && release.IsLanding)
        {
            EndRelease(release, DragCompletionAbortReason.GroundingDisabled);
        }

        if (_convergence is { } convergence && convergence.IsLanding)
        {
            EndConvergence(convergence, StableConvergenceAbortReason.GroundingDisabled);
        }
    }

    /// <summary>
    /// A new physical drag ends the previous release and any convergence, since the user now
    /// places the character, and puts posture docking into re-drag.
    /// </summary>
    public void ObservePhysicalDragStarted(PhysicalDragSession session)
    {
        session.Validate();
        if (_disposed)
        {
            return;
        }

        if (_release is { } release)
        {
            EndRelease(release, DragCompletionAbortReason.ReDrag);
        }

        if (_convergence is { } convergence)
        {
            EndConvergence(convergence, StableConvergenceAbortReason.ReDrag);
        }

        // Without a snapshot, posture docking is left in its current state.
        if (TryCaptureSnapshot(out var snapshot))
        {
            _postureDocking.EnterReDrag(snapshot, session);
        }
    }

    public DragReleaseTransactionStartResult BeginRelease(
        long dragSessionId,
        DragSource source,
        IPhysicalDragCaptureLease captureLease,
        long endpointLifecycleGeneration,
        PhysicalDragReleaseSignal signal,
        Func<DragReleasePostPhysicalReleaseContext, bool> completePresentation)
    {
        ArgumentNullException.ThrowIfNull(captureLease);
        ArgumentNullException.ThrowIfNull(completePresentation);
        if (_disposed)
        {
            return Rejected(BeginDragCompletionOutcome.RejectedCurrentSessionEnded);
        }

        var preparation = _physicalDragSessions.PrepareRelease(
            dragSessionId,
            source,
            captureLease,
            endpointLifecycleGeneration,
            signal);
        // A refused preparation touches neither the body nor the current release.
        if (preparation.Authorization is not { } authorization)
        {
            return Rejected(MapReleaseOutcome(preparation.Outcome));
        }

        // The completion is opened only after the session authorized the release, so a refused
        // preparation never opens one at the body.
        var begin = _motion.BeginDragCompletion(_target, dragSessionId);
        if (begin.Key is not { } key)
        {
            return Rejected(begin.Outcome);
        }

        // The body has opened the completion; if the physical release is refused now, the
        // completion is closed again so nothing waits on it.
        var commit = _physicalDragSessions.CommitRelease(authorization);
        if (commit != PhysicalDragReleaseOutcome.Accepted)
        {
            _motion.AbortDragCompletion(_target, key, DragCompletionAbortReason.ReleaseFailed);
            return Rejected(MapReleaseOutcome(commit));
        }

        // The previous release is ended only after the new one is committed, so a refused release
        // leaves it running.
        if (_release is { } previous)
        {
            EndRelease(previous, DragCompletionAbortReason.ReDrag);
        }

        var release = new ReleaseTransaction(key, dragSessionId);
        _release = release;
        // The context's check turns false once this release is ended, replaced or the coordinator
        // is disposed, so presentation code can tell its release is gone.
        var context = new DragReleasePostPhysicalReleaseContext(
            key,
            () => !_disposed && ReferenceEquals(_release, release));
        bool presented;
        try
        {
            presented = completePresentation(context);
        }
        catch (Exception exception)
        {
            Report("drag_release_presentation", exception);
            presented = false;
        }

        // The presentation callback may itself end or replace the release. The start still reports
        // accepted, because the physical release was already committed.
        if (!ReferenceEquals(_release, release))
        {
            return new DragReleaseTransactionStartResult(BeginDragCompletionOutcome.Accepted, true, key);
        }

        if (!presented)
        {
            EndRelease(release, DragCompletionAbortReason.ReleaseFailed);
        }
        else
        {
            StartSettle(release, SettleOrigin.ExternalProgrammaticMove);
        }

        return new DragReleaseTransactionStartResult(BeginDragCompletionOutcome.Accepted, true, key);
    }

    public bool AdoptStableConvergence(StableConvergenceRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.Validate();
        // A release in progress owns the window; the convergence is refused rather than moving the
        // character under it.
        if (_disposed ||
            _stableMotion is null ||
            request.Target != _target ||
            request.Key is not { } key ||
            _release is not null)
        {
            return false;
        }

        if (_convergence is { } current)
        {
            // Adopting the key already running keeps that transaction and reports success.
            if (current.Key == key)
            {
                return true;
            }

            EndConvergence(current, StableConvergenceAbortReason.Superseded);
        }

        var convergence = new ConvergenceTransaction(key);
        _convergence = convergence;
        StartSettle(convergence, request.Origin);
        // False when the settle already ended the convergence, for example because the body
        // refused its standing plan.
        return !convergence.Aborted;
    }

    /// <summary>
    /// Posture docking gives up what it held and the body is asked to stand. Refused while a
    /// release or convergence still settles the character.
    /// </summary>
    public bool AdoptStableStandingRecovery(StableStandingRecoveryRequest request)
    {
        request.Validate();
        if (_disposed || request.Target != _target || _release is not null || _convergence is not null)
        {
            return false;
        }

        // Standing convergence runs in two steps, each with a fresh snapshot. If a capture fails
        // or no key is issued, the body is still asked to stand.
        if (TryCaptureSnapshot(out var snapshot))
        {
            var transition = _postureDocking.BeginStandingConvergence(snapshot);
            if (transition.StandingConvergenceKey is { } standingKey && TryCaptureSnapshot(out var current))
            {
                _postureDocking.ConvergeToStanding(standingKey, current);
            }
        }

        _motion.RequestStandingConvergence(_target);
        return true;
    }

    /// <summary>
    /// An external move of the window ends a landing whose snap it overrides; a settle still
    /// waiting for its projection stands instead. Internal origins are this coordinator's own.
    /// </summary>
    public void ObserveSettleOrigin(SettleOrigin origin)
    {
        if (!Enum.IsDefined(origin))
        {
            throw new ArgumentOutOfRangeException(nameof(origin));
        }

        if (_disposed || !origin.IsExternal())
        {
            return;
        }

        if (_release is { } release)
        {
            // A release already handed on without a receipt is left to the body.
            if (release.Receipt is not null)
            {
                EndRelease(release, DragCompletionAbortReason.SurfaceInvalidated);
            }
            else if (!release.Completed)
            {
                CompleteStanding(release);
            }
        }

        if (_convergence is { } convergence)
        {
            if (convergence.Receipt is not null)
            {
                EndConvergence(convergence, StableConvergenceAbortReason.SurfaceInvalidated);
            }
            else if (!convergence.Completed)
            {
                CompleteStanding(convergence);
            }
        }

        // Revalidation runs only when no transaction remains, so it never competes with a settle
        // in progress.
        if (_release is null && _convergence is null && TryCaptureSnapshot(out var snapshot))
        {
            _postureDocking.RevalidateCurrentState(snapshot);
        }
    }

    public void Invalidate(DragCompletionAbortReason reason)
    {
        // Ends the current release whatever its key.
        if (_release is { } release)
        {
            EndRelease(release, reason);
        }
    }

    public void Invalidate(DragCompletionKey key, DragCompletionAbortReason reason)
    {
        if (_release is { } release && release.Key == key)
        {
            EndRelease(release, reason);
        }
    }

    /// <summary>
    /// A key that was never adopted is still aborted at the motion side, so its producer stops
    /// waiting.
    /// </summary>
    public void Invalidate(StableConvergenceKey key, StableConvergenceAbortReason reason)
    {
        if (_convergence is { } convergence && convergence.Key == key)
        {
            EndConvergence(convergence, reason);
            return;
        }

        _stableMotion?.AbortStableConvergence(_target, key, reason);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Aborts reach the body with Deactivated while the event handlers are still attached.
        if (_release is { } release)
        {
            EndRelease(release, DragCompletionAbortReason.Deactivated);
        }

        if (_convergence is { } convergence)
        {
            EndConvergence(convergence, StableConvergenceAbortReason.Deactivated);
        }

        _disposed = true;
        _motion.DragCompletionCommitted -= OnDragCompletionCommitted;
        _motion.DragCompletionAborted -= OnDragCompletionAborted;
        if (_stableMotion is not null)
        {
            _stableMotion.StableConvergenceCommitted -= OnStableConvergenceCommitted;
            _stableMotion.StableConvergenceAborted -= OnStableConvergenceAborted;
        }

        if (_landingPresentationMotion is not null)
        {
            _landingPresentationMotion.NativeWindowLandingPresentationPending -= OnNativeWindowLandingPresentationPending;
        }

        _projectionObservations.ProjectionObserved -= OnProjectionObserved;
        if (_receiptSource is not null)
        {
            _receiptSource.ReceiptReported -= OnReceiptReported;
        }
    }

    private void StartSettle(Transaction transaction, SettleOrigin origin)
    {
        // With grounding off or no snapshot, the settle stands at once without consulting posture
        // docking.
        if (!_autoGroundingEnabled || !TryCaptureSnapshot(out var snapshot))
        {
            CompleteStanding(transaction);
            return;
        }

        Advance(transaction, _postureDocking.BeginSettle(origin, snapshot), snapshot);
    }

    private void Advance(
        Transaction transaction,
        CharacterPostureDockingTransition transition,
        CharacterPostureDockingSnapshot snapshot)
    {
        // A transition for an ended or replaced transaction is dropped.
        if (!IsCurrent(transaction))
        {
            return;
        }

        switch (transition.Outcome)
        {
            // An outcome that lacks the data its guard requires falls through to standing.
            case CharacterPostureDockingTransitionOutcome.CandidateProjectionRequested
                when transition.CandidateProjectionKey is { } candidateKey:
                transaction.PendingCandidate = candidateKey;
                ScheduleProjectionTimeout(transaction);
                return;
            // A safe stage that carries this settle resumes it once its projection arrives.
            case CharacterPostureDockingTransitionOutcome.SafeStagePending
                when _postureDocking.PendingDeferredSettleOrigin is not null &&
                     _postureDocking.PendingSafeStageProjectionKey is not null:
                transaction.AwaitingSafeStage = true;
                ScheduleProjectionTimeout(transaction);
                return;
            case CharacterPostureDockingTransitionOutcome.LandingPrepared
                when transition.LandingPlan is { } landingPlan &&
                     transition.CandidateProjectionKey is { } preparedKey:
                AuthorizeLanding(transaction, preparedKey, landingPlan, snapshot);
                return;
            // Every other outcome, including refusals and failed issues, ends with the character
            // standing.
            default:
                CompleteStanding(transaction);
                return;
        }
    }

    /// <summary>
    /// Moves the window onto the surface and has posture docking accept it; a snap that cannot be
    /// accepted is rolled back and the character stands.
    /// </summary>
    private void AuthorizeLanding(
        Transaction transaction,
        GroundingCandidateProjectionKey candidateKey,
        NonDragLandingPlan landingPlan,
        CharacterPostureDockingSnapshot snapshot)
    {
        // A fresh attempt key for each landing, bound to the snapshot's target generation.
        var attemptKey = _landingAttemptKeys.Issue(_target, snapshot.Correlation.TargetGeneration);
        var authorized = _postureDocking.AuthorizeProvisionalLanding(candidateKey, attemptKey, landingPlan, snapshot);
        if (authorized.ProvisionalSnapAuthorization is not { } authorization)
        {
            CompleteStanding(transaction);
            return;
        }

        // The snap moves the window before posture docking accepts it, so every later failure in
        // this method must roll it back.
        var applied = _dockingRuntime.TryApplyProvisionalSnap(authorization, SettleOrigin.InternalProvisionalSnap);
        // The error is only reported; the receipt alone decides what happens next.
        if (applied.Error is { } error)
        {
            Report("drag_release_provisional_snap", error);
        }

        if (applied.Receipt is not { } receipt)
        {
            // Without a receipt nothing was applied, so there is nothing to roll back.
            if (IsCurrent(transaction))
            {
                CompleteStanding(transaction);
            }

            return;
        }

        // If the transaction ended during the snap, the applied move is undone and no plan is
        // handed on.
        if (!IsCurrent(transaction))
        {
            _dockingRuntime.TryRollbackProvisionalSnap(authorization, receipt, SettleOrigin.InternalRollback);
            return;
        }

        if (!TryCaptureSnapshot(out var afterSnap) ||
            _postureDocking.AcceptProvisionalLanding(authorization.OperationKey, receipt, afterSnap).Outcome
                != CharacterPostureDockingTransitionOutcome.ProvisionalLandingAccepted)
        {
            // The rollback runs whether or not the transaction is still current; only a current
            // one then stands.
            _dockingRuntime.TryRollbackProvisionalSnap(authorization, receipt, SettleOrigin.InternalRollback);
            if (IsCurrent(transaction))
            {
                CompleteStanding(transaction);
            }

            return;
        }

        // Set only after acceptance, so FinishLanding reports seated or failed only for landings
        // that posture docking accepted.
        transaction.LandingAttemptKey = attemptKey;
        transaction.Landing = landingPlan;
        transaction.Receipt = receipt;
        CompleteLanding(transaction);
    }

    private void CompleteStanding(Transaction transaction)
    {
        // Completed marks the plan as handed on, so a timeout firing afterwards is ignored.
        CancelWaits(transaction);
        transaction.Completed = true;
        switch (transaction)
        {
            case ReleaseTransaction release:
                HandOnRelease(release, new StandingPlan(release.DragSessionId));
                break;
            case ConvergenceTransaction convergence:
                HandOnConvergence(convergence, new StableStandingPlan());
                break;
        }
    }

    private void CompleteLanding(Transaction transaction)
    {
        CancelWaits(transaction);
        transaction.Completed = true;
        // AuthorizeLanding, the only caller, sets Landing and LandingAttemptKey just before this
        // call.
        var landing = transaction.Landing!;
        switch (transaction)
        {
            case ReleaseTransaction release:
                HandOnRelease(
                    release,
                    new LandingPlan(release.DragSessionId, landing.Surface, landing.Projection, landing.SnapWindowPosition));
                break;
            case ConvergenceTransaction convergence:
                HandOnConvergence(
                    convergence,
                    new StableLandingPlan(convergence.LandingAttemptKey!.Value, landing));
                break;
        }
    }

    /// <summary>
    /// The body loads the successor posture; the physical session waits for it in successor
    /// loading. A plan the body refuses has already been aborted there.
    /// </summary>
    private void HandOnRelease(ReleaseTransaction release, DragReleasePlan plan)
    {
        if (_motion.CompleteDrag(_target, release.Key, plan))
        {
            // Only a plan the body accepted advances the physical session.
            _physicalDragSessions.TryAdvanceToSuccessorLoading(release.DragSessionId);
        }
        else if (ReferenceEquals(_release, release))
        {
            EndRelease(release, DragCompletionAbortReason.ReleaseFailed);
        }
    }

    private void HandOnConvergence(ConvergenceTransaction convergence, StableConvergencePlan plan)
    {
        // Not null here, because a convergence is adopted only when _stableMotion exists.
        if (!_stableMotion!.CompleteStableConvergence(_target, convergence.Key, plan) &&
            ReferenceEquals(_convergence, convergence))
        {
            EndConvergence(convergence, StableConvergenceAbortReason.Failed);
        }
    }

    private void EndRelease(ReleaseTransaction release, DragCompletionAbortReason reason)
    {
        // Ending a release that is no longer current does nothing, so repeated aborts send only
        // one abort to the body.
        if (!ReferenceEquals(_release, release))
        {
            return;
        }

        // Cleared before the calls below, so any re-entrant call sees no current release.
        _release = null;
        release.Aborted = true;
        // An accepted landing is reported to posture docking as failed before the body hears the
        // abort.
        FinishLanding(release, seated: false);
        _motion.AbortDragCompletion(_target, release.Key, reason);
        _physicalDragSessions.TryClear(release.DragSessionId);
    }

    private void EndConvergence(ConvergenceTransaction convergence, StableConvergenceAbortReason reason)
    {
        if (!ReferenceEquals(_convergence, convergence))
        {
            return;
        }

        _convergence = null;
        convergence.Aborted = true;
        FinishLanding(convergence, seated: false);
        _stableMotion?.AbortStableConvergence(_target, convergence.Key, reason);
    }

    /// <summary>
    /// An accepted landing ends seated when the body commits it, and holds its position when the
    /// body gives it up.
    /// </summary>
    private void FinishLanding(Transaction transaction, bool seated)
    {
        CancelWaits(transaction);
        // The outstanding receipt request is cancelled, and because it is cleared first, a late
        // receipt finds no transaction.
        if (transaction.ReceiptRequest is { } request)
        {
            transaction.ReceiptRequest = null;
            _receiptSource?.CancelReceipt(request);
        }

        if (transaction.LandingAttemptKey is not { } attemptKey || !TryCaptureSnapshot(out var snapshot))
        {
            return;
        }

        if (seated)
        {
            _postureDocking.CommitSeated(attemptKey, snapshot);
        }
        else
        {
            _postureDocking.CompleteLandingFailure(attemptKey, snapshot);
        }
    }

    /// <summary>
    /// The body reports its terminal results from its own tasks; they are taken on the UI thread.
    /// </summary>
    private void OnDragCompletionCommitted(CharacterRendererTarget target, DragCompletionKey key, DragReleasePlan plan)
    {
        // Target and key are checked again on the UI thread, since the release may have ended
        // before the dispatch runs.
        _uiDispatcher.Dispatch(() => CommitRelease(target, key, plan));
    }

    private void CommitRelease(CharacterRendererTarget target, DragCompletionKey key, DragReleasePlan plan)
    {
        // Commits for another target, an ended release or an older key are ignored.
        if (target != _target || _release is not { } release || release.Key != key)
        {
            return;
        }

        _release = null;
        // Only a committed landing plan counts as seated. Any other commit finishes an accepted
        // landing as failed.
        FinishLanding(release, seated: plan is LandingPlan);
        _physicalDragSessions.TryClear(release.DragSessionId);
    }

    private void OnDragCompletionAborted(
        CharacterRendererTarget target,
        DragCompletionKey key,
        DragReleasePlan plan,
        DragCompletionAbortReason reason)
    {
        _uiDispatcher.Dispatch(() => AbortedRelease(target, key));
    }

    private void AbortedRelease(CharacterRendererTarget target, DragCompletionKey key)
    {
        if (target != _target || _release is not { } release || release.Key != key)
        {
            return;
        }

        // No abort is sent back, because the body already ended the completion itself.
        _release = null;
        FinishLanding(release, seated: false);
        _physicalDragSessions.TryClear(release.DragSessionId);
    }

    private void OnStableConvergenceCommitted(
        CharacterRendererTarget target,
        StableConvergenceKey key,
        StableConvergencePlan plan)
    {
        _uiDispatcher.Dispatch(() => CommitConvergence(target, key, plan));
    }

    private void CommitConvergence(CharacterRendererTarget target, StableConvergenceKey key, StableConvergencePlan plan)
    {
        if (target != _target || _convergence is not { } convergence || convergence.Key != key)
        {
            return;
        }

        _convergence = null;
        FinishLanding(convergence, seated: plan is StableLandingPlan);
    }

    private void OnStableConvergenceAborted(
        CharacterRendererTarget target,
        StableConvergenceKey key,
        StableConvergencePlan plan,
        StableConvergenceAbortReason reason)
    {
        _uiDispatcher.Dispatch(() => AbortedConvergence(target, key));
    }

    private void AbortedConvergence(CharacterRendererTarget target, StableConvergenceKey key)
    {
        if (target != _target || _convergence is not { } convergence || convergence.Key != key)
        {
            return;
        }

        _convergence = null;
        FinishLanding(convergence, seated: false);
    }

    /// <summary>
    /// Every projection that posture docking waits for is handed to it, whether or not a
    /// transaction waits as well; only a waiting transaction goes on from the result.
    /// </summary>
    private void OnProjectionObserved(GroundingStageProjectionObservation observation)
    {
        if (_disposed || !TryCaptureSnapshot(out var snapshot))
        {
            return;
        }

        // All four fields must match, so a projection for an older request or settle revision is
        // not taken as the candidate.
        if (_postureDocking.PendingCandidateProjectionKey is { } candidateKey &&
            observation.Purpose == GroundingStageProjectionPurpose.Candidate &&
            observation.Correlation == candidateKey.OperationKey.Correlation &&
            observation.SettleRevision == candidateKey.OperationKey.SettleRevision &&
            observation.RequestedProjectionRevision == candidateKey.RequestedProjectionRevision)
        {
            var transition = _postureDocking.ObserveCandidateProjection(candidateKey, snapshot, observation.Projection);
            var waiting = FindWaiting(transaction => transaction.PendingCandidate == candidateKey);
            if (waiting is not null)
            {
                // The wait is cleared before Advance, so the next transition can schedule its own
                // wait.
                waiting.PendingCandidate = null;
                CancelWaits(waiting);
                Advance(waiting, transition, snapshot);
            }

            return;
        }

        if (_postureDocking.PendingSafeStageProjectionKey is { } safeStageKey &&
            observation.Purpose != GroundingStageProjectionPurpose.Candidate &&
            observation.Correlation == safeStageKey.Correlation &&
            observation.RequestedProjectionRevision == safeStageKey.RequestedProjectionRevision)
        {
            var transition = _postureDocking.ObserveSafeStageProjection(safeStageKey, snapshot, observation.Projection);
            var waiting = FindWaiting(transaction => transaction.AwaitingSafeStage);
            if (waiting is not null)
            {
                waiting.AwaitingSafeStage = false;
                CancelWaits(waiting);
                Advance(waiting, transition, snapshot);
            }
        }
    }

    private void ScheduleProjectionTimeout(Transaction transaction)
    {
        // A new wait restarts the full two seconds instead of extending the old deadline.
        transaction.Timeout?.Dispose();
        transaction.Timeout = _timeoutScheduler.Schedule(ProjectionTimeout, () => OnProjectionTimeout(transaction));
    }

    private void OnProjectionTimeout(Transaction transaction)
    {
        // A timeout firing after its wait was answered, the plan was handed on or the transaction
        // ended does nothing.
        if (!IsCurrent(transaction) || transaction.Completed)
        {
            return;
        }

        // Posture docking hears of the timeout only for a candidate wait; a safe-stage wait simply
        // stands.
        if (transaction.PendingCandidate is { } candidateKey && TryCaptureSnapshot(out var snapshot))
        {
            _postureDocking.HandleProjectionTimeout(candidateKey, snapshot);
        }

        CompleteStanding(transaction);
    }

    private void OnNativeWindowLandingPresentationPending(NativeWindowLandingPresentationPending pending)
    {
        _uiDispatcher.Dispatch(() => RequestLandingPresentationReceipt(pending));
    }

    /// <summary>
    /// A pending presentation of a landing this coordinator made asks the native window for its
    /// receipt; any other, or one that cannot be asked, is rejected so the body does not wait.
    /// </summary>
    private void RequestLandingPresentationReceipt(NativeWindowLandingPresentationPending pending)
    {
        // Matched to the current release or convergence by key, so a key of an ended transaction
        // matches nothing.
        Transaction? transaction =
            pending.DragCompletionKey is { } dragKey && _release?.Key == dragKey ? _release
            : pending.StableConvergenceKey is { } stableKey && _convergence?.Key == stableKey ? _convergence
            : null;
        // Every condition here must hold, including a generation matching the pending
        // presentation; a rejection means the body does not wait for a receipt.
        if (_disposed ||
            _receiptSource is not { } source ||
            transaction?.LandingAttemptKey is not { } attemptKey ||
            attemptKey.TargetGeneration != pending.TargetGeneration ||
            transaction.Landing is not { } landing ||
            transaction.Receipt is not { } receipt)
        {
            _landingPresentationMotion?.RejectNativeWindowLandingPresentation(pending);
            return;
        }

        var request = new NativeWindowLandingPresentationRequest(
            pending,
            attemptKey,
            landing.Surface,
            receipt.AppliedWindow.WindowPoseRevision);
        // Stored before asking, so the reported receipt can be matched to this transaction by
        // reference.
        transaction.ReceiptRequest = request;
        if (!source.RequestReceipt(request))
        {
            transaction.ReceiptRequest = null;
            _landingPresentationMotion?.RejectNativeWindowLandingPresentation(pending);
        }
    }

    private void OnReceiptReported(NativeWindowLandingPresentationReceipt receipt)
    {
        _uiDispatcher.Dispatch(() => ApplyReceipt(receipt));
    }

    private void ApplyReceipt(NativeWindowLandingPresentationReceipt receipt)
    {
        // Matched by reference to the stored request, so a receipt for a cancelled or replaced
        // request is dropped.
        var transaction = FindWaiting(candidate => ReferenceEquals(candidate.ReceiptRequest, receipt.Request));
        if (transaction is null)
        {
            return;
        }

        transaction.ReceiptRequest = null;
        // Only Accepted lets the body go on; every other receipt outcome rejects the presentation.
        if (receipt.Outcome == NativeWindowLandingPresentationReceiptOutcome.Accepted)
        {
            _landingPresentationMotion?.AcceptNativeWindowLandingPresentation(receipt.Request.Pending);
        }
        else
        {
            _landingPresentationMotion?.RejectNativeWindowLandingPresentation(receipt.Request.Pending);
        }
    }

    private Transaction? FindWaiting(Func<Transaction, bool> predicate)
    {
        // The release is checked first, so it wins when both transactions match.
        if (_release is { } release && predicate(release))
        {
            return release;
        }

        return _convergence is { } convergence && predicate(convergence) ? convergence : null;
    }

    private bool IsCurrent(Transaction transaction) =>
        !_disposed && (ReferenceEquals(_release, transaction) || ReferenceEquals(_convergence, transaction));

    /// <summary>
    /// Runtime exceptions are reported and treated as "no snapshot", so callers never see them
    /// thrown from a capture.
    /// </summary>
    private bool TryCaptureSnapshot(out CharacterPostureDockingSnapshot snapshot)
    {
        try
        {
            if (_dockingRuntime.TryCaptureSnapshot(_physicalDragSessions.CaptureState(), out var captured))
            {
                snapshot = captured;
                return true;
            }
        }
        catch (Exception exception)
        {
            Report("drag_release_docking_snapshot", exception);
        }

        // Null whenever this returns false, so callers read it only after success.
        snapshot = null!;
        return false;
    }

    private static void CancelWaits(Transaction transaction)
    {
        transaction.Timeout?.Dispose();
        transaction.Timeout = null;
        transaction.PendingCandidate = null;
        transaction.AwaitingSafeStage = false;
    }

    private void Report(string operation, Exception exception)
    {
        _reportException?.Invoke(operation, exception);
    }

    private static DragReleaseTransactionStartResult Rejected(BeginDragCompletionOutcome outcome) =>
        new(outcome, physicalReleaseCommitted: false);

    /// <summary>
    /// Capture loss maps to "session ended". Every other refusal, including unexpected values, is
    /// treated as a stale session.
    /// </summary>
    private static BeginDragCompletionOutcome MapReleaseOutcome(PhysicalDragReleaseOutcome outcome) =>
        outcome switch
        {
            PhysicalDragReleaseOutcome.RejectedDuplicateReleaseNoOp => BeginDragCompletionOutcome.RejectedDuplicateReleaseNoOp,
            PhysicalDragReleaseOutcome.RejectedCaptureInactive => BeginDragCompletionOutcome.RejectedCurrentSessionEnded,
            _ => BeginDragCompletionOutcome.RejectedStaleSession
        };

    /// <summary>
    /// What one settle is waiting for and what it has landed on so far.
    /// </summary>
    private abstract class Transaction
    {
        /// <summary>
        /// Set while waiting for this candidate's projection; CancelWaits clears it.
        /// </summary>
        public GroundingCandidateProjectionKey? PendingCandidate { get; set; }

        public bool AwaitingSafeStage { get; set; }

        public IDisposable? Timeout { get; set; }

        public LandingAttemptKey? LandingAttemptKey { get; set; }

        public NonDragLandingPlan? Landing { get; set; }

        public ProvisionalSnapApplyReceipt? Receipt { get; set; }

        public NativeWindowLandingPresentationRequest? ReceiptRequest { get; set; }

        /// <summary>
        /// Set once the plan is handed to the body; the transaction then waits for its commit.
        /// </summary>
        public bool Completed { get; set; }

        /// <summary>
        /// Set when this coordinator ends the transaction before the body commits it.
        /// </summary>
        public bool Aborted { get; set; }

        /// <summary>
        /// True while a landing is being prepared or after one was accepted; disabling
        /// auto-grounding ends only such transactions.
        /// </summary>
        public bool IsLanding => PendingCandidate is not null || AwaitingSafeStage || Landing is not null;
    }

    private sealed class ReleaseTransaction(DragCompletionKey key, long dragSessionId) : Transaction
    {
        public DragCompletionKey Key { get; } = key;

        public long DragSessionId { get; } = dragSessionId;
    }

    private sealed class ConvergenceTransaction(StableConvergenceKey key) : Transaction
    {
        public StableConvergenceKey Key { get; } = key;
    }
}
