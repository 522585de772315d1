/*
 * Tears down and rebuilds one renderer target's motion state when its model is recovered or its
 * motion source changes. BeginModelRecovery opens a renderer recovery barrier and records a
 * pending recovery. BeginMotionSourceActivation either joins that pending recovery or suspends
 * normal issuance and records a fresh pending activation. CompleteMotionSourceActivation, called
 * later with the same activation id, checks that the pending activation still matches, reactivates
 * the target, dispatches posture changes, may request stable convergence, and then releases the
 * renderer barrier or suspension. All per-target state from GetState is read and written under
 * _gate. Cancellation sources, renderer calls and drag cleanup are captured inside the lock and
 * run after it is released.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Desktop.Features.Motion.Services;

/// <summary>
/// 与渲染器无关的编排层，决定 Activity/Posture，并把渲染器层面的工作分派给 RendererMotionPlayer。
/// </summary>
public sealed partial class BodyMotionOrchestrator : IDisposable, IAsyncDisposable,
    IDragCompletionMotionPort, IStableConvergenceMotionPort, INativeWindowLandingPresentationMotionPort,
    IGroundingOperationCorrelationSource
{
    /// <summary>
    /// Accepts only Desktop or Preview requests, and returns early if the same request is already
    /// pending. The renderer barrier opens before any local state changes. If the local step
    /// throws, the catch closes the barrier again with TryCompleteNormalMotionRecovery and
    /// rethrows, so the renderer is not left in recovery.
    /// </summary>
    internal void BeginModelRecovery(RendererModelRecoveryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var target = request.Target;
        if (target is not (CharacterRendererTarget.Desktop or
                CharacterRendererTarget.Preview))
        {
            throw new ArgumentException(
                "Body model recovery belongs to the Desktop or Preview target.",
                nameof(request));
        }
        // The lease pairs the request's target with its owner lease generation; it becomes the
        // lease stored in the recovery operation and the one used to supersede player work.
        var ownerLease = new RendererOwnerLease(target, request.OwnerLeaseGeneration);

        // Duplicate check before the renderer call, so a repeated request returns without opening
        // the barrier a second time.
        lock (_gate)
        {
            if (_stopping)
            {
                throw new ObjectDisposedException(nameof(BodyMotionOrchestrator));
            }
            if (GetState(target).PendingModelRecovery?.Request == request)
            {
                return;
            }
        }
        // A false result is reported as a stale owner or endpoint, and no local state has been
        // changed yet.
        if (!_renderer.TryBeginNormalMotionRecovery(request))
        {
            throw new InvalidOperationException(
                "Model recovery owner or endpoint is stale.");
        }
        // Runs outside the lock. An EndpointReset cause aborts with DesktopBackendFailed; every
        // other cause aborts with AnimationFailed.
        AbortCurrentStableConvergence(target, request.Cause switch
        {
            RendererModelRecoveryCause.EndpointReset =>
                StableConvergenceAbortReason.DesktopBackendFailed,
            _ => StableConvergenceAbortReason.AnimationFailed
        });

        var state = GetState(target);
        // These locals are filled under the lock and acted on only after it is released.
        RendererOwnerLease? resumeSuspensionBeforeReturn = null;
        CancellationTokenSource? priorityCancellation;
        CancellationTokenSource? priorityOwner;
        CancellationTokenSource? retiredSuccessorTimer;
        DragCompletionCleanup? dragCompletionCleanup;
        try
        {
            // The lock was released during the renderer call, so the stopping and duplicate checks
            // are repeated here.
            lock (_gate)
            {
                if (_stopping)
                {
                    throw new ObjectDisposedException(nameof(BodyMotionOrchestrator));
                }
                if (state.PendingModelRecovery?.Request == request)
                {
                    return;
                }

                // Resolved before the drag fields below are cleared, so the retired stroke id
                // survives the reset.
                var retiredPhysicalDragSessionId =
                    ResolveRetiredPhysicalDragSessionIdLocked(state);
                priorityCancellation = state.PostureTransitionCancellation;
                priorityOwner = state.PriorityMotionOperationOwner;

                // A stop/restart or genuine Desktop endpoint loss invalidates the
                // old stroke.
                dragCompletionCleanup = null;
                // Any active drag completion is consumed with an abort reason that mirrors the
                // recovery cause. RequestConvergence is forced to false on the returned copy, so
                // the cleanup run after the lock does not ask for convergence.
                if (state.ActiveDragCompletion is { } staleCompletion)
                {
                    dragCompletionCleanup = ConsumeDragCompletionLocked(
                        state,
                        staleCompletion,
                        request.Cause == RendererModelRecoveryCause.EndpointReset
                            ? DragCompletionAbortReason.DesktopBackendFailed
                            : DragCompletionAbortReason.AnimationFailed) is { } consumedCleanup
                        ? consumedCleanup with
                        {
                            RequestConvergence = false
                        }
                        : null;
                }
                // When a drag completion cleanup was produced, the posture transition cancellation
                // source is left out of the cancellation calls after the lock.
                if (dragCompletionCleanup is not null)
                {
                    priorityCancellation = null;
                }
                // The successor deadline timer is detached now and cancelled after the lock.
                retiredSuccessorTimer =
                    DetachSuccessorDeadlineLocked(state.ActivePostureSuccessor);

                // Bumping Generation makes the later check in CompleteMotionSourceActivation
                // (state.Generation == generation) fail for any activation recorded before this
                // recovery.
                state.Generation++;
                state.PostureTransitionRequestId++;
                state.MotionIntentRevision++;
                state.PendingPriorityMotion = null;
                // The recovery keeps this generation. A joining activation copies it, and
                // completion compares the two.
                var recoveryGeneration = state.Generation;

                // The operation barrier survives target deactivation.
                state.IsActive = false;
                state.IsMotionIssuanceDeferred = true;
                // Resume-ready stays false until CompleteMotionSourceActivation has dispatched
                // posture changes for a committed activation.
                state.IsMotionIssuanceResumeReady = false;
                var model = new BodyModelRecoveryOperation(
                    request,
                    recoveryGeneration,
                    ownerLease);
                state.PendingModelRecovery = model;
                // An earlier plain activation that owned a normal-motion suspension is dropped
                // here. Its lease is remembered so that suspension can be resumed after the lock
                // instead of being left in place.
                if (state.PendingMotionSourceActivation is
                    { OwnsNormalMotionSuspension: true } crossedBarrier)
                {
                    resumeSuspensionBeforeReturn = crossedBarrier.OwnerLease;
                }
                state.PendingMotionSourceActivation = null;
                state.PendingPreviewIssuanceRecovery = null;
                state.ActivePreviewCalibrationOverride = null;
                state.OwnerLease = null;
                state.CurrentPlayback = null;
                state.ActiveTemporary = null;
                state.ActiveBaseTransaction = null;
                state.FailedMotionIntent = null;
                state.PreviewBaseMotionFailure = null;
                state.PreviewBaseMotionRetry = null;
                state.ActivePostureSuccessor = null;
                state.FailedPostureSuccessorIntent = null;
                state.TaggedPhysicalDragSession = null;
                state.TaggedPhysicalDragPhase = PhysicalDragPhase.Inactive;
                state.RetiredPhysicalDragSessionId = retiredPhysicalDragSessionId;
                // Recovery keeps the committed grounding and only restamps it with the new
                // generation.
                state.CommittedGrounding =
                    state.CommittedGrounding.CarryForwardTo(recoveryGeneration);
                state.IsDragActive = false;
                state.PostureTransitionCancellation = null;
                state.PriorityMotionOperationOwner = null;
                state.TransitionTarget = MotionPosture.Unspecified;
                // The waiting clock restarts only if the target is already Waiting; otherwise both
                // waiting timestamps are cleared.
                if (state.Activity == MotionActivity.Waiting)
                {
                    state.WaitingSince = DateTimeOffset.UtcNow;
                    state.NextSpecialWaitingAt = ResolveNextSpecialWaiting(
                        DateTimeOffset.UtcNow);
                }
                else
                {
                    state.WaitingSince = null;
                    state.NextSpecialWaitingAt = null;
                }
            }
        }
        catch
        {
            // Closes the barrier opened above when the locked step throws, including
            // ObjectDisposedException while stopping.
            _renderer.TryCompleteNormalMotionRecovery(request);
            throw;
        }

        // Cancellation happens outside the lock; any of these may be null.
        CancelPendingRequest(priorityCancellation);
        CancelPendingRequest(priorityOwner);
        CancelPendingRequest(retiredSuccessorTimer);
        // Only a model load supersedes renderer-side playback here. An endpoint reset has no live
        // renderer playback to supersede.
        if (request.Cause == RendererModelRecoveryCause.ModelLoad)
        {
            _rendererMotionPlayer.SupersedeForMotionSourceChange(ownerLease);
        }
        if (resumeSuspensionBeforeReturn is { } ownedSuspension)
        {
            // Releases the suspension owned by the activation that was discarded inside the lock.
            _renderer.ResumeNormalMotionIssuance(ownedSuspension);
        }
        // Playback is not cancelled by the drag cleanup; renderer-side supersession above has
        // already handled it where needed.
        ExecuteDragCompletionCleanup(
            target,
            dragCompletionCleanup,
            cancelPlayback: false);
    }

    /// <summary>
    /// Two paths exist. With modelRecovery the activation joins a recovery barrier and leaves
    /// playback alone. Without it, the activation suspends normal issuance, resets local state
    /// under a new generation, and supersedes renderer playback. Either way a
    /// PendingMotionSourceActivation is recorded, to be finished by CompleteMotionSourceActivation.
    /// </summary>
    internal void BeginMotionSourceActivation(
        CharacterRendererTarget target,
        RendererMotionSourceActivationId activationId,
        RendererMotionSourceActivationKind kind,
        RendererOwnerLease? ownerLease = null,
        RendererModelRecoveryActivation? modelRecovery = null)
    {
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        // currentLease is only read when no explicit ownerLease was passed.
        RendererOwnerLease currentLease = default;
        if (!ownerLease.HasValue &&
            !_renderer.TryGetCurrentOwnerLease(target, out currentLease))
        {
            throw new InvalidOperationException(
                "Motion-source activation requires an active renderer owner lease.");
        }
        var ownerLeaseValue = ownerLease ?? currentLease;
        // A lease for another target is rejected even if it is current. For example, a Preview
        // lease passed with target Desktop throws.
        if (ownerLeaseValue.Target != target ||
            !_renderer.IsCurrentOwnerLease(ownerLeaseValue))
        {
            throw new InvalidOperationException(
                "Motion-source activation owner lease is stale.");
        }

        // A MotionMapOnly change aborts convergence as MotionMapChanged; any other kind aborts as
        // AnimationFailed.
        AbortCurrentStableConvergence(target, kind ==
            RendererMotionSourceActivationKind.MotionMapOnly
                ? StableConvergenceAbortReason.MotionMapChanged
                : StableConvergenceAbortReason.AnimationFailed);

        if (modelRecovery is not null)
        {
            var crossedRecovery = modelRecovery;
            // The request is rebuilt for this target from the activation's fields. Its owner lease
            // generation must equal the lease being used, and the renderer barrier must accept it;
            // otherwise the activation throws before the lock.
            var transactionId = new RendererModelRecoveryRequest(
                crossedRecovery.OperationId,
                target,
                crossedRecovery.OwnerLeaseGeneration,
                crossedRecovery.EndpointLifecycleGeneration,
                crossedRecovery.Cause);
            if (transactionId.OwnerLeaseGeneration != ownerLeaseValue.Generation ||
                !_renderer.TryBeginNormalMotionRecovery(transactionId))
            {
                throw new InvalidOperationException(
                    "Motion-source activation does not match the pending model recovery barrier.");
            }
            try
            {
                lock (_gate)
                {
                    var crossedState = GetState(target);
                    var recovery = crossedState.PendingModelRecovery;
                    if (_stopping)
                    {
                        throw new ObjectDisposedException(nameof(BodyMotionOrchestrator));
                    }
                    // If no recovery is pending, the target is inactive and no activation is
                    // pending, the activation creates the recovery operation itself at the current
                    // generation.
                    if (recovery is null &&
                        !crossedState.IsActive &&
                        crossedState.PendingMotionSourceActivation is null)
                    {
                        recovery = new BodyModelRecoveryOperation(
                            transactionId,
                            crossedState.Generation,
                            ownerLeaseValue);
                        crossedState.PendingModelRecovery = recovery;
                    }
                    // A pending recovery with a different request or lease throws, and the catch
                    // below closes the barrier again.
                    if (recovery is null || recovery.Request != transactionId ||
                        recovery.OwnerLease != ownerLeaseValue)
                    {
                        throw new InvalidOperationException(
                            "Activation does not match the pending model recovery operation.");
                    }
                    // ResetResidentState is applied once per recovery; the ResidentStateReset flag
                    // stops a second activation from repeating it. The posture is forced to
                    // Standing, a posture change is queued only if it actually changed, and
                    // grounding restarts at the recovery's generation.
                    if (crossedRecovery.CommitMode ==
                        RendererModelRecoveryCommitMode.ResetResidentState &&
                        !recovery.ResidentStateReset)
                    {
                        if (crossedState.CurrentPosture != MotionPosture.Standing)
                        {
                            EnqueuePostureChangedLocked(target, MotionPosture.Standing);
                        }
                        crossedState.CurrentPosture = MotionPosture.Standing;
                        if (crossedState.DesiredPosture != MotionPosture.Standing)
                        {
                            crossedState.PostureIntentRevision++;
                        }
                        crossedState.DesiredPosture = MotionPosture.Standing;
                        crossedState.CommittedGrounding =
                            CommittedGroundingSnapshot.Initial(recovery.Generation);
                        recovery.ResidentStateReset = true;
                    }
                    // The activation reuses the recovery's generation without bumping it, and it
                    // owns no normal suspension. Completion therefore releases the recovery
                    // barrier instead of resuming a suspension.
                    crossedState.PendingMotionSourceActivation = new(
                        activationId,
                        kind,
                        recovery.Generation,
                        ownerLeaseValue,
                        crossedRecovery,
                        false);
                    crossedState.IsMotionIssuanceDeferred = true;
                    crossedState.IsMotionIssuanceResumeReady = false;
                    crossedState.PendingPreviewIssuanceRecovery = null;
                    crossedState.ActivePreviewCalibrationOverride = null;
                }
            }
            catch
            {
                // Closes the renderer barrier opened above when the activation is rejected.
                _renderer.TryCompleteNormalMotionRecovery(transactionId);
                throw;
            }
            // The recovery path returns without cancelling priority work, superseding the player
            // or cancelling playback.
            return;
        }

        // The normal path suspends issuance before touching local state; the catch below resumes
        // it if the locked step throws.
        if (!_renderer.SuspendNormalMotionIssuance(ownerLeaseValue))
        {
            throw new InvalidOperationException(
                "Motion-source activation owner lease is stale.");
        }

        var state = GetState(target);
        RendererOwnerLease? resumeSuspensionBeforeReturn = null;
        CancellationTokenSource? priorityCancellation;
        CancellationTokenSource? priorityOwner;
        CancellationTokenSource? retiredSuccessorTimer;
        DragCompletionCleanup? dragCompletionCleanup;
        try
        {
            lock (_gate)
            {
                if (_stopping)
                {
                    throw new ObjectDisposedException(nameof(BodyMotionOrchestrator));
                }

                // Capture before aborting: Paused/Unsupported/Failed/Invalidated
                // operations still own their retired physical stroke.
                var retiredPhysicalDragSessionId =
                    ResolveRetiredPhysicalDragSessionIdLocked(state);
                // These sources are cancelled after the lock, unless a drag cleanup takes over the
                // posture transition cancellation.
                priorityCancellation = state.PostureTransitionCancellation;
                priorityOwner = state.PriorityMotionOperationOwner;
                dragCompletionCleanup = null;
                if (state.ActiveDragCompletion is { } activeCompletion)
                {
                    dragCompletionCleanup = ConsumeDragCompletionLocked(
                        state,
                        activeCompletion,
                        kind == RendererMotionSourceActivationKind.MotionMapOnly
                            ? DragCompletionAbortReason.MotionMapChanged
                            : DragCompletionAbortReason.AnimationFailed);
                }
                if (dragCompletionCleanup is not null)
                {
                    priorityCancellation = null;
                }
                retiredSuccessorTimer =
                    DetachSuccessorDeadlineLocked(state.ActivePostureSuccessor);

                // Invalidate the currently active model plan first. A new model
                // recovery/source becomes observable only after this state write.
                state.Generation++;
                state.PostureTransitionRequestId++;
                state.MotionIntentRevision++;
                state.PendingPriorityMotion = null;
                var activationGeneration = state.Generation;
                state.IsActive = false;
                state.IsMotionIssuanceDeferred = true;
                state.IsMotionIssuanceResumeReady = false;
                // A previous activation's suspension is released after the lock, and the new
                // activation records ownership of the suspension taken above.
                if (state.PendingMotionSourceActivation is
                    { OwnsNormalMotionSuspension: true } crossedBarrier)
                {
                    resumeSuspensionBeforeReturn = crossedBarrier.OwnerLease;
                }
                state.PendingMotionSourceActivation = new(
                    activationId,
                    kind,
                    activationGeneration,
                    ownerLeaseValue,
                    ModelRecovery: null,
                    OwnsNormalMotionSuspension: true);
                // A plain activation replaces any pending model recovery record.
                state.PendingModelRecovery = null;
                state.PendingPreviewIssuanceRecovery = null;
                state.ActivePreviewCalibrationOverride = null;
                state.OwnerLease = null;
                // Only a resident model context change resets posture and activity; MotionMapOnly
                // keeps both.
                if (kind == RendererMotionSourceActivationKind.ResidentModelContext)
                {
                    // A replaced model starts over in Standing while waiting.
                    if (state.CurrentPosture != MotionPosture.Standing)
                    {
                        EnqueuePostureChangedLocked(target, MotionPosture.Standing);
                    }
                    state.CurrentPosture = MotionPosture.Standing;
                    if (state.DesiredPosture != MotionPosture.Standing)
                    {
                        state.PostureIntentRevision++;
                    }
                    state.DesiredPosture = MotionPosture.Standing;
                    state.Activity = MotionActivity.Waiting;
                }
                state.CurrentPlayback = null;
                state.ActiveTemporary = null;
                state.ActiveBaseTransaction = null;
                state.FailedMotionIntent = null;
                state.PreviewBaseMotionFailure = null;
                state.PreviewBaseMotionRetry = null;
                state.ActivePostureSuccessor = null;
                state.FailedPostureSuccessorIntent = null;
                state.TaggedPhysicalDragSession = null;
                state.TaggedPhysicalDragPhase = PhysicalDragPhase.Inactive;
                state.RetiredPhysicalDragSessionId = retiredPhysicalDragSessionId;
                // MotionMapOnly keeps committed grounding under the new generation; every other
                // kind restarts grounding from its initial snapshot.
                state.CommittedGrounding = kind ==
                    RendererMotionSourceActivationKind.MotionMapOnly
                        ? state.CommittedGrounding.CarryForwardTo(activationGeneration)
                        : CommittedGroundingSnapshot.Initial(activationGeneration);
                state.IsDragActive = false;
                state.PostureTransitionCancellation = null;
                state.PriorityMotionOperationOwner = null;
                state.TransitionTarget = MotionPosture.Unspecified;
                // The waiting clock restarts only for ResidentModelContext, which has just forced
                // Activity to Waiting.
                if (kind == RendererMotionSourceActivationKind.ResidentModelContext)
                {
                    state.WaitingSince = DateTimeOffset.UtcNow;
                    state.NextSpecialWaitingAt = ResolveNextSpecialWaiting(
                        DateTimeOffset.UtcNow);
                }
            }
        }
        catch
        {
            // Undoes the suspension taken above so a rejected activation does not leave issuance
            // blocked.
            _renderer.ResumeNormalMotionIssuance(ownerLeaseValue);
            throw;
        }

        CancelPendingRequest(priorityCancellation);
        CancelPendingRequest(priorityOwner);
        CancelPendingRequest(retiredSuccessorTimer);

        // Renderer-side cleanup follows local supersession. It is deliberately
        // outside the shared lock because bridge/audio operations may block.
        _rendererMotionPlayer.SupersedeForMotionSourceChange(ownerLeaseValue);
        // A motion map swap keeps the current playback; any other kind cancels all playback on the
        // target.
        if (kind != RendererMotionSourceActivationKind.MotionMapOnly)
        {
            CancelAllPlayback(target);
        }

        if (resumeSuspensionBeforeReturn is { } ownedSuspension)
        {
            _renderer.ResumeNormalMotionIssuance(ownedSuspension);
        }
        ExecuteDragCompletionCleanup(target, dragCompletionCleanup,
            cancelPlayback: false);
    }

    /// <summary>
    /// Returns false if there is no matching pending activation, the lease is stale, the
    /// orchestrator is stopping, or the recovery no longer matches. Returns true once the
    /// activation is committed. The pending fields are snapshotted, the lease is checked outside
    /// the lock, and the snapshot is checked again under the lock before committing.
    /// </summary>
    internal bool CompleteMotionSourceActivation(
        CharacterRendererTarget target,
        RendererMotionSourceActivationId activationId,
        PhysicalDragSession? rebindSession,
        Action? onStateCommitted = null)
    {
        RendererMotionSourceActivationKind kind;
        long generation;
        RendererOwnerLease ownerLease;
        RendererModelRecoveryActivation? modelRecovery;
        bool hasSuspension;
        lock (_gate)
        {
            var operation = GetState(target).PendingMotionSourceActivation;
            if (operation is null || operation.ActivationId != activationId)
            {
                return false;
            }
            kind = operation.Kind;
            generation = operation.Generation;
            ownerLease = operation.OwnerLease;
            modelRecovery = operation.ModelRecovery;
            hasSuspension = operation.OwnsNormalMotionSuspension;
        }
        // On a stale lease, the pending activation is cleared only if it still has this id, and a
        // suspension this activation owned is resumed.
        if (!_renderer.IsCurrentOwnerLease(ownerLease))
        {
            lock (_gate)
            {
                var state = GetState(target);
                if (state.PendingMotionSourceActivation?.ActivationId ==
                    activationId)
                {
                    state.PendingMotionSourceActivation = null;
                }
            }
            if (hasSuspension)
            {
                _renderer.ResumeNormalMotionIssuance(ownerLease);
            }
            return false;
        }

        // A Preview activation without a carried drag session records a
        // PendingPreviewIssuanceRecovery tied to this lease, generation and intent revision.
        var ownAdjustedPreviewMap = target == CharacterRendererTarget.Preview &&
            !rebindSession.HasValue;
        RendererOwnerLease? suspensionToResume = null;
        lock (_gate)
        {
            var state = GetState(target);
            var operation = state.PendingMotionSourceActivation;
            // The lock was released for the lease check, so every snapshotted field is compared
            // again.
            if (operation is null || operation.ActivationId != activationId ||
                operation.OwnerLease != ownerLease ||
                operation.ModelRecovery != modelRecovery ||
                operation.OwnsNormalMotionSuspension != hasSuspension ||
                _stopping)
            {
                return false;
            }
            if (modelRecovery is not null)
            {
                var crossedModel = modelRecovery;
                var recovery = state.PendingModelRecovery;
                // The pending recovery must match the activation's operation id, lease generation,
                // endpoint lifecycle generation, cause, generation and lease.
                if (recovery is null ||
                    recovery.Request.OperationId != crossedModel.OperationId ||
                    recovery.Request.OwnerLeaseGeneration !=
                        crossedModel.OwnerLeaseGeneration ||
                    recovery.Request.EndpointLifecycleGeneration !=
                        crossedModel.EndpointLifecycleGeneration ||
                    recovery.Request.Cause != crossedModel.Cause ||
                    recovery.Generation != generation ||
                    recovery.OwnerLease != ownerLease)
                {
                    return false;
                }
            }

            state.PendingMotionSourceActivation = null;
            if (modelRecovery is not null)
            {
                state.PendingModelRecovery = null;
            }

            // The target becomes active but issuance stays deferred; resume-ready is set only
            // after posture dispatch.
            state.IsActive = true;
            state.IsMotionIssuanceDeferred = true;
            state.IsMotionIssuanceResumeReady = false;
            state.OwnerLease = ownerLease;
            // A suspension left by a deactivation is taken out of state here and resumed later
            // only if it belongs to this same lease.
            suspensionToResume = state.DeactivationSuspensionOwnerLease;
            state.DeactivationSuspensionOwnerLease = null;

            state.PendingPreviewIssuanceRecovery = ownAdjustedPreviewMap
                ? new PendingPreviewIssuanceRecovery(
                    ownerLease,
                    generation,
                    state.MotionIntentRevision)
                : null;

            // A carried drag session is rebound only when nothing is tagged and its id equals the
            // retired id; that also clears the retired id. With no rebind session the retired id
            // is cleared. A carried session with a different id leaves the retired id in place.
            if (rebindSession is { } carriedSession &&
                state.TaggedPhysicalDragSession is null &&
                state.RetiredPhysicalDragSessionId == carriedSession.DragSessionId)
            {
                state.TaggedPhysicalDragSession = carriedSession;
                state.TaggedPhysicalDragPhase =
                    PhysicalDragPhase.PhysicalDragActive;
                state.RetiredPhysicalDragSessionId = null;
            }
            else if (rebindSession is null)
            {
                state.RetiredPhysicalDragSessionId = null;
            }
        }

        // Invoked after the commit and outside the lock.
        onStateCommitted?.Invoke();

        Exception? lookAtDispatchFailure = null;
        try
        {
            // Any failure is held until renderer issuance has been released below, then rethrown.
            DispatchPostureChanges();
        }
        catch (Exception failure)
        {
            // A failed posture dispatch must not leave the committed model source
            // suspended; the failure is rethrown after issuance is resumed.
            lookAtDispatchFailure = failure;
        }

        // Other calls may have run since the commit, so the generation, lease and active flag are
        // checked again.
        bool activationStillCommitted;
        lock (_gate)
        {
            var state = GetState(target);
            activationStillCommitted = state.IsActive &&
                state.Generation == generation &&
                state.OwnerLease == ownerLease;
        }

        // Stable convergence is requested only for a still-committed activation
        // without a carried drag session.
        if (!rebindSession.HasValue && activationStillCommitted)
        {
            // A recovery on Desktop converges as ModelRecovered, and MotionMapOnly without
            // recovery converges as MotionSourceActivated. Any other case requests nothing; a
            // recovery on Preview or a plain ResidentModelContext activation are examples.
            var convergenceOrigin = modelRecovery is not null &&
                target == CharacterRendererTarget.Desktop
                    ? SettleOrigin.ModelRecovered
                    : kind == RendererMotionSourceActivationKind.MotionMapOnly &&
                        modelRecovery is null
                            ? SettleOrigin.MotionSourceActivated
                            : (SettleOrigin?)null;
            // No key is requested when there is no origin.
            var convergenceKey = convergenceOrigin is { } origin
                ? BeginStableConvergence(target, generation, origin)
                : null;
            try
            {
                // A sink that declines the request aborts the convergence as Superseded. A
                // throwing sink aborts it as Failed, and that exception is not rethrown.
                if (convergenceOrigin is { } monitoredOrigin &&
                    convergenceKey is { } monitoredKey &&
                    !_stableConvergenceSink.RequestConvergence(new StableConvergenceRequest(
                        target,
                        monitoredOrigin,
                        generation,
                        monitoredKey)))
                {
                    AbortStableConvergence(
                        target,
                        monitoredKey,
                        StableConvergenceAbortReason.Superseded);
                }
            }
            catch (Exception)
            {
                if (convergenceKey is { } failedKey)
                {
                    AbortStableConvergence(
                        target,
                        failedKey,
                        StableConvergenceAbortReason.Failed);
                }
            }
        }

        // Posture changes have been dispatched; deferred motion issuance of this
        // committed activation may now resume.
        lock (_gate)
        {
            var state = GetState(target);
            // Resume-ready is set only if this activation is still committed and issuance is still
            // deferred.
            if (state.IsActive && state.Generation == generation &&
                state.OwnerLease == ownerLease && state.IsMotionIssuanceDeferred)
            {
                state.IsMotionIssuanceResumeReady = true;
            }
        }

        bool suspensionResumed;
        // A recovery activation closes its barrier. A plain activation resumes its suspension, and
        // one that owned no suspension counts as already resumed.
        if (modelRecovery is not null)
        {
            suspensionResumed = _renderer.TryCompleteNormalMotionRecovery(
                target,
                modelRecovery);
        }
        else
        {
            suspensionResumed = !hasSuspension ||
                _renderer.ResumeNormalMotionIssuance(ownerLease);
        }

        if (suspensionToResume is { } deactivatedSuspension)
        {
            // A deactivation suspension held under a different lease is not resumed here; it was
            // already removed from state during the commit.
            if (deactivatedSuspension == ownerLease)
            {
                suspensionResumed &=
                    _renderer.ResumeNormalMotionIssuance(ownerLease);
            }
        }
        // Deferred issuance resumes only when every renderer release above succeeded.
        if (suspensionResumed)
        {
            ResumeDeferredMotionIssuanceIfAvailable(target, ownerLease);
        }
        // The posture dispatch failure surfaces only after issuance has been released.
        if (lookAtDispatchFailure is not null)
        {
            throw lookAtDispatchFailure;
        }
        // Returns true even if a later call has already superseded the committed activation.
        return true;
    }
}
