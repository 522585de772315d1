/*
 * Ends drags, retries failed preview base motions, recovers targets and runs preview calibration
 * overrides over the per-target state guarded by _gate. Most operations follow one pattern:
 * validate and reserve under the lock, call the renderer or playback outside it, then re-enter the
 * lock and recheck that generation, owner lease and operation identity still match before
 * committing. On a mismatch the reservation is consumed under the lock and its cleanup runs after
 * the lock is released. Drag completion turns a release plan into a posture successor transaction
 * and starts its async execution. A calibration override defers motion issuance while a preview
 * base plays, and its completion either lets that base resume or schedules issuance recovery.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Desktop.Features.Motion.Services;

/// <summary>
/// 站立姿態的表演與待機關係提供者；Control 只負責 transport 與狀態事件。
/// </summary>
public sealed partial class BodyMotionOrchestrator : IDisposable, IAsyncDisposable, IDragCompletionMotionPort, IStableConvergenceMotionPort, INativeWindowLandingPresentationMotionPort, IGroundingOperationCorrelationSource
{
    /// <summary>
    /// Returns true only when the started successor transaction has already committed, or is still
    /// the current successor and not aborted when checked right after being started.
    /// </summary>
    internal bool CompleteDrag(CharacterRendererTarget target, DragCompletionKey key, DragReleasePlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // StandingPlan maps to Standing and LandingPlan to Sitting; any other plan type yields
        // Unspecified, which is handled as a failed release.
        var plannedPosture = plan is StandingPlan
            ? MotionPosture.Standing
            : plan is LandingPlan ? MotionPosture.Sitting : MotionPosture.Unspecified;
        // A plan from another drag session is rejected too; AbortDragCompletion itself returns
        // without cleanup if the key no longer matches the active operation.
        if (plannedPosture == MotionPosture.Unspecified || plan.DragSessionId != key.DragSessionId)
        {
            AbortDragCompletion(target, key, DragCompletionAbortReason.ReleaseFailed);
            return false;
        }

        // These locals carry values captured in the first locked section across the unlocked
        // renderer calls into the second locked section, which compares generation and lease
        // against them.
        IReadOnlyList<MotionStateDefinition>? plannedMotion = null;
        DragCompletionCleanup? releaseFailedCleanup = null;
        MotionStateDefinition? terminal = null;
        long plannedGeneration = 0;
        long plannedRevision = 0;
        RendererOwnerLease plannedLease = default;
        lock (_gate)
        {
            var state = GetState(target);
            var operation = state.ActiveDragCompletion;
            // No active operation, or one with another key, means this completion was already
            // consumed or replaced, so there is nothing here to clean up.
            if (operation is null || operation.Key != key)
            {
                return false;
            }

            operation.Plan = plan;
            // Release proceeds only while the phase is ReleasePreparing, issuance is not deferred
            // and an owner lease exists; otherwise the operation is consumed as ReleaseFailed and
            // its cleanup runs after the lock is released.
            if (state.TaggedPhysicalDragPhase != PhysicalDragPhase.ReleasePreparing
                || state.IsMotionIssuanceDeferred
                || state.OwnerLease is not { } ownerLease)
            {
                releaseFailedCleanup = ConsumeDragCompletionLocked(state, operation, DragCompletionAbortReason.ReleaseFailed);
            }
            else
            {
                plannedGeneration = state.Generation;
                plannedRevision = state.MotionIntentRevision;
                plannedLease = ownerLease;
                // The planner's last motion is the terminal one for the target posture; indexing
                // from the end throws if it returns an empty list. When it returns more than one
                // motion, the first becomes the transition definition.
                plannedMotion = _postureMotionPlanner.Plan(state.CurrentPosture, plannedPosture, state.Activity);
                terminal = plannedMotion[^1];
            }
        }

        if (releaseFailedCleanup is not null)
        {
            // Cleanup runs outside the lock and also cancels playback.
            ExecuteDragCompletionCleanup(target, releaseFailedCleanup, cancelPlayback: true);
            return false;
        }

        // terminal is set here, because a null cleanup means the else branch ran. The lease must
        // still be the renderer's current one, and playback must resolve a non-null base snapshot
        // for the terminal motion's key.
        if (!_renderer.IsCurrentOwnerLease(plannedLease)
            || !_playback.TryResolveBaseSnapshot(plannedLease, terminal!.Key, out var reservedBase)
            || reservedBase is null)
        {
            AbortDragCompletion(target, key, DragCompletionAbortReason.ReleaseFailed);
            return false;
        }

        DragCompletionCleanup? supersededCleanup = null;
        PostureSuccessorTransaction? transaction = null;
        LogicalDragRelease? logicalRelease = null;
        lock (_gate)
        {
            var state = GetState(target);
            var operation = state.ActiveDragCompletion;
            if (operation is null || operation.Key != key)
            {
                return false;
            }

            // Recheck after the unlocked calls: a changed phase, generation or lease, or a
            // deferral that started meanwhile, means the release was superseded.
            if (state.TaggedPhysicalDragPhase != PhysicalDragPhase.ReleasePreparing
                || state.Generation != plannedGeneration
                || state.IsMotionIssuanceDeferred
                || state.OwnerLease != plannedLease)
            {
                supersededCleanup = ConsumeDragCompletionLocked(state, operation, DragCompletionAbortReason.ReleaseFailed);
            }
            else
            {
                // Desired posture is only overwritten if no other posture intent arrived since the
                // drag began, and the revision is bumped only when the value changes. Example:
                // begin revision 4, still 4, desired Sitting, plan Standing → revision 5, desired
                // Standing; if it were already 5, desired posture is left alone.
                if (state.PostureIntentRevision == operation.PostureIntentRevisionAtBegin)
                {
                    if (state.DesiredPosture != plannedPosture)
                    {
                        state.PostureIntentRevision++;
                    }

                    state.DesiredPosture = plannedPosture;
                }
                // Both counters are pre-incremented, so starting from zero the first request and
                // first successor each get 1.
                var attempt = ++state.PostureTransitionRequestId;
                var successorIntent = new PostureSuccessorIntent(plannedGeneration, plannedRevision, plannedPosture);
                transaction = new PostureSuccessorTransaction(
                    ++state.NextPostureSuccessorId,
                    plannedGeneration,
                    attempt,
                    state.CurrentPosture,
                    plannedPosture,
                    terminal!,
                    successorIntent,
                    plannedLease,
                    previewIssuanceToken: null) { DragCompletion = operation, ReservedBase = reservedBase, TransitionDefinition = plannedMotion!.Count > 1 ? plannedMotion[0] : null };
                operation.Successor = transaction;
                state.ActivePostureSuccessor = transaction;
                // Moving to SuccessorLoading means a repeated completion with the same key fails
                // the ReleasePreparing check.
                state.TaggedPhysicalDragPhase = PhysicalDragPhase.SuccessorLoading;
                state.TransitionTarget = plannedPosture;
                state.PostureTransitionCancellation = new CancellationTokenSource();
                // The logical drag is released under the lock, and its playback ticket, if any, is
                // kept on the operation.
                logicalRelease = ReleaseLogicalDragLocked(state);
                operation.RetainedDragPlaybackTicket = logicalRelease.Playback?.Ticket;
            }
        }

        if (supersededCleanup is not null)
        {
            ExecuteDragCompletionCleanup(target, supersededCleanup, cancelPlayback: true);
            return false;
        }

        // The released drag's pending request is cancelled outside the lock before the successor
        // starts as tracked async work.
        CancelPendingRequest(logicalRelease!.PlaybackCancellation);
        StartTracked(() => ExecutePostureSuccessorAsync(target));
        // The result is read under the lock because the async successor may already have committed
        // or aborted by now.
        lock (_gate)
        {
            var state = GetState(target);
            return transaction!.Phase == PostureSuccessorPhase.Committed
                || (transaction.Phase != PostureSuccessorPhase.Aborted && IsCurrentPostureSuccessor(state, transaction));
        }
    }

    /// <summary>
    /// Returns false, without running cleanup, when no active operation matches the key; otherwise
    /// consumes it with the given reason and cleans up outside the lock.
    /// </summary>
    internal bool AbortDragCompletion(
        CharacterRendererTarget target,
        DragCompletionKey key,
        DragCompletionAbortReason reason)
    {
        DragCompletionCleanup cleanup;
        lock (_gate)
        {
            var state = GetState(target);
            var operation = state.ActiveDragCompletion;
            if (operation is null || operation.Key != key)
            {
                return false;
            }

            cleanup = ConsumeDragCompletionLocked(state, operation, reason);
        }

        ExecuteDragCompletionCleanup(target, cleanup, cancelPlayback: true);
        return true;
    }

    /// <summary>
    /// 重置運行狀態，但不移動 renderer target。
    /// </summary>
    public void ResetTarget(CharacterRendererTarget target)
        => RecoverTarget(target, rebindSession: null);

    /// <summary>
    /// Reserves a retry for the preview target, cycles the renderer's normal issuance to obtain a
    /// fresher token, rechecks state, then rearms motion intent and resumes the desired posture or
    /// base asynchronously.
    /// </summary>
    internal PreviewBaseMotionRetryOutcome TryRetryPreviewBaseMotion(PreviewBaseMotionFailureCorrelation correlation)
    {
        long generation;
        RendererNormalMotionIssuanceToken freshIssuance;
        PreviewBaseMotionRetryOperation operation;
        lock (_gate)
        {
            var state = GetState(CharacterRendererTarget.Preview);
            if (_stopping || !state.IsActive || state.OwnerLease != correlation.OwnerLease || state.Generation != correlation.TargetGeneration)
            {
                return PreviewBaseMotionRetryOutcome.StaleOrSuperseded;
            }

            if (state.PreviewBaseMotionRetry is not null)
            {
                // A pending retry for the same correlation reports AlreadyPending; a pending retry
                // for any other correlation makes this one stale.
                return state.PreviewBaseMotionRetry.Correlation == correlation
                    ? PreviewBaseMotionRetryOutcome.AlreadyPending
                    : PreviewBaseMotionRetryOutcome.StaleOrSuperseded;
            }

            if (!MatchesPreviewBaseMotionFailureLocked(state, correlation))
            {
                return PreviewBaseMotionRetryOutcome.StaleOrSuperseded;
            }

            // Only failures whose recovery kind is RetryBase can be retried.
            if (state.PreviewBaseMotionFailure?.RecoveryKind != PreviewBaseMotionRecoveryKind.RetryBase)
            {
                return PreviewBaseMotionRetryOutcome.NotRetryable;
            }

            if (!CanStartBaseTransactionLocked(state, expectedGeneration: correlation.TargetGeneration))
            {
                return PreviewBaseMotionRetryOutcome.NotRetryable;
            }

            // Storing the reservation makes a concurrent retry see AlreadyPending or stale instead
            // of starting twice.
            operation = new PreviewBaseMotionRetryOperation(correlation);
            state.PreviewBaseMotionRetry = operation;
        }

        // Each failure exit after this point clears the reservation so a later retry is not
        // blocked.
        if (!_renderer.IsCurrentNormalMotionIssuance(correlation.NormalMotionIssuanceToken))
        {
            ClearPreviewBaseMotionRetryReservation(operation);
            return PreviewBaseMotionRetryOutcome.StaleOrSuperseded;
        }

        if (!_renderer.SuspendNormalMotionIssuance(correlation.OwnerLease))
        {
            ClearPreviewBaseMotionRetryReservation(operation);
            return PreviewBaseMotionRetryOutcome.StaleOrSuperseded;
        }
        // Suspend then resume must yield a newly captured token with a strictly higher revision
        // than the failed one; for a failed revision 7, a fresh revision of 7 or lower is
        // rejected.
        if (!_renderer.ResumeNormalMotionIssuance(correlation.OwnerLease)
            || !_renderer.TryCaptureNormalMotionIssuance(correlation.OwnerLease, out freshIssuance)
            || freshIssuance.Revision <= correlation.NormalMotionIssuanceToken.Revision)
        {
            ClearPreviewBaseMotionRetryReservation(operation);
            return PreviewBaseMotionRetryOutcome.StaleOrSuperseded;
        }

        lock (_gate)
        {
            var state = GetState(CharacterRendererTarget.Preview);
            if (!ReferenceEquals(state.PreviewBaseMotionRetry, operation)
                || !MatchesPreviewBaseMotionFailureLocked(state, correlation)
                || !state.IsActive
                || state.OwnerLease != correlation.OwnerLease
                || state.Generation != correlation.TargetGeneration
                || !CanStartBaseTransactionLocked(state, expectedGeneration: correlation.TargetGeneration))
            {
                // The reservation is only cleared if it is still this operation's, so one
                // installed by another caller survives.
                if (ReferenceEquals(state.PreviewBaseMotionRetry, operation))
                {
                    state.PreviewBaseMotionRetry = null;
                }

                return PreviewBaseMotionRetryOutcome.StaleOrSuperseded;
            }

            // The generation read after rearming is passed with the fresh issuance token to the
            // async resume.
            RearmMotionIntentLocked(state);
            generation = state.Generation;
        }

        StartTracked(() => ResumeDesiredPostureOrBaseAsync(CharacterRendererTarget.Preview, generation, freshIssuance));
        return PreviewBaseMotionRetryOutcome.Accepted;
    }

    /// <summary>
    /// 在調用者仍擁有 renderer lease 的情況下同步清除 owner-local 讀數。
    /// </summary>
    public void RecoverTarget(CharacterRendererTarget target, PhysicalDragSession? rebindSession)
    {
        // With no current owner lease the target is deactivated; otherwise a new activation id
        // begins and completes a ResidentModelContext activation synchronously.
        if (!_renderer.TryGetCurrentOwnerLease(target, out var lease))
        {
            DeactivateTarget(target);
            return;
        }

        var identity = new RendererMotionSourceActivationId(Guid.NewGuid());
        BeginMotionSourceActivation(target, identity, RendererMotionSourceActivationKind.ResidentModelContext, lease);
        CompleteMotionSourceActivation(target, identity, rebindSession);
    }

    /// <summary>
    /// 保留目前 owner lease 的 model runtime，只強制重建 motion map/fallback 鏈。
    /// </summary>
    public void RecoverMotionSource(CharacterRendererTarget target, PhysicalDragSession? rebindSession)
    {
        // Same flow as RecoverTarget but with a MotionMapOnly activation.
        if (!_renderer.TryGetCurrentOwnerLease(target, out var lease))
        {
            DeactivateTarget(target);
            return;
        }

        var identity = new RendererMotionSourceActivationId(Guid.NewGuid());
        BeginMotionSourceActivation(target, identity, RendererMotionSourceActivationKind.MotionMapOnly, lease);
        CompleteMotionSourceActivation(target, identity, rebindSession);
    }

    /// <summary>
    /// Applies only to the preview target and only when the given token is the renderer's current
    /// normal motion issuance.
    /// </summary>
    internal bool TryBeginPreviewCalibrationOverride(
        RendererNormalMotionIssuanceToken displayedNormalMotionIssuanceToken,
        out PreviewCalibrationOverrideToken token)
    {
        token = default;
        var lease = displayedNormalMotionIssuanceToken.OwnerLease;
        if (lease.Target != CharacterRendererTarget.Preview
            || !_renderer.IsCurrentNormalMotionIssuance(displayedNormalMotionIssuanceToken))
        {
            return false;
        }

        lock (_gate)
        {
            var state = GetState(CharacterRendererTarget.Preview);
            // The preview must be fully settled: no pending recovery or activation, no override,
            // drag, convergence, successor, transition, priority or temporary motion, posture
            // equal to desired, and an ordinary base playing in this generation with the same
            // lease and token.
            if (_stopping
                || !state.IsActive
                || state.IsMotionIssuanceDeferred
                || state.OwnerLease != lease
                || state.PendingModelRecovery is not null
                || state.PendingMotionSourceActivation is not null
                || state.ActivePreviewCalibrationOverride is not null
                || state.ActiveDragCompletion is not null
                || state.ActiveStableConvergence is not null
                || state.ActivePostureSuccessor is not null
                || state.PostureTransitionCancellation is not null
                || state.TransitionTarget != MotionPosture.Unspecified
                || state.CurrentPosture != state.DesiredPosture
                || state.IsDragActive
                || state.PriorityMotionOperationOwner is not null
                || state.PendingPriorityMotion is not null
                || state.ActiveTemporary is not null
                || state.CurrentPlayback is not { Kind: MotionPlaybackRequestKind.Base, Role: ActivePlaybackRole.OrdinaryBase, Phase: ActivePlaybackPhase.Playing, PostureSuccessor: null } playback
                || playback.Generation != state.Generation
                || playback.Ticket.OwnerLease != lease
                || playback.Ticket.NormalMotionIssuanceToken != displayedNormalMotionIssuanceToken)
            {
                return false;
            }

            // The token binds the override to the current generation and motion intent revision,
            // which abandon and recovery later compare against.
            token = new PreviewCalibrationOverrideToken(
                Guid.NewGuid(),
                displayedNormalMotionIssuanceToken,
                state.Generation,
                state.MotionIntentRevision);
            state.ActivePreviewCalibrationOverride = new PreviewCalibrationOverrideOperation(token);
            // Deferring issuance with resume not ready blocks new motion issuance while
            // calibration runs.
            state.IsMotionIssuanceDeferred = true;
            state.IsMotionIssuanceResumeReady = false;
            return true;
        }
    }

    internal bool AbandonPreviewCalibrationOverride(PreviewCalibrationOverrideToken token)
    {
        // Invalid tokens and tokens that do not match the active override return false and change
        // nothing.
        if (!token.IsValid)
        {
            return false;
        }

        lock (_gate)
        {
            var state = GetState(CharacterRendererTarget.Preview);
            var active = state.ActivePreviewCalibrationOverride;
            if (active is null || active.Token != token)
            {
                return false;
            }

            state.ActivePreviewCalibrationOverride = null;
            // Host 可在 JS 回傳前釋放持有 override 的 attempt。
            // 取消該 attempt 必須立即清除 exact owner gate，而不能等待後續呼叫攜帶 nonce。
            if (!_stopping
                && state.IsActive
                && state.OwnerLease == token.OriginNormalMotionIssuance.OwnerLease
                && state.Generation == token.TargetGeneration
                && state.MotionIntentRevision == token.MotionIntentRevision
                && state.PendingModelRecovery is null
                && state.PendingMotionSourceActivation is null)
            {
                state.IsMotionIssuanceDeferred = false;
                state.IsMotionIssuanceResumeReady = false;
            }

            return true;
        }
    }

    internal PreviewCalibrationOverrideCompletionOutcome CompletePreviewCalibrationOverride(
        PreviewCalibrationOverrideToken token,
        PreviewCalibrationOverrideCompletionReason reason)
    {
        // An undefined reason throws; an invalid token is reported as stale without touching
        // state.
        if (!Enum.IsDefined(reason))
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }

        if (!token.IsValid)
        {
            return PreviewCalibrationOverrideCompletionOutcome.StaleOrSuperseded;
        }

        RendererOwnerLease? firstCompletionLease = null;
        lock (_gate)
        {
            var state = GetState(CharacterRendererTarget.Preview);
            var active = state.ActivePreviewCalibrationOverride;
            if (active is null || active.Token != token)
            {
                return PreviewCalibrationOverrideCompletionOutcome.StaleOrSuperseded;
            }

            // 成功或已處理的寫入清除門，但保留 token 所綁定的代次與 lease。
            state.ActivePreviewCalibrationOverride = null;
            // Reasons that do not need recovery clear the override and let the deferral lift at the
            // restored preview's next readiness, which resumes the base that calibration replaced.
            if (!RequiresNormalMotionRecovery(reason))
            {
                // Issuance stays deferred here; only the resume-ready flag is set.
                state.IsMotionIssuanceResumeReady = true;
                return PreviewCalibrationOverrideCompletionOutcome.CompletedWithoutRecovery;
            }

            // Recovery additionally requires that lease, generation, intent revision and pending
            // work still match the token; otherwise the outcome is stale.
            if (_stopping
                || !state.IsActive
                || state.OwnerLease != token.OriginNormalMotionIssuance.OwnerLease
                || state.Generation != token.TargetGeneration
                || state.MotionIntentRevision != token.MotionIntentRevision
                || state.PendingModelRecovery is not null
                || state.PendingMotionSourceActivation is not null)
            {
                return PreviewCalibrationOverrideCompletionOutcome.StaleOrSuperseded;
            }

            // Playback, temporary and pending priority motion are dropped and the deferral lifted
            // so that issuance recovery starts from an empty slate for the origin lease.
            state.CurrentPlayback = null;
            state.ActiveTemporary = null;
            state.PendingPriorityMotion = null;
            state.IsMotionIssuanceDeferred = false;
            state.IsMotionIssuanceResumeReady = false;
            RearmMotionIntentLocked(state);
            EnsurePendingPreviewIssuanceRecoveryLocked(state, token.OriginNormalMotionIssuance.OwnerLease);
            firstCompletionLease = token.OriginNormalMotionIssuance.OwnerLease;
        }

        // Seeding runs outside the lock with the lease captured in it.
        SeedCurrentPreviewIssuanceRecovery(firstCompletionLease!.Value);
        return PreviewCalibrationOverrideCompletionOutcome.RecoveryScheduled;
    }

    /// <summary>
    /// Failed, UploadUnreconciled and RuntimeUnreconciled need normal motion recovery; every other
    /// defined reason completes without it.
    /// </summary>
    private static bool RequiresNormalMotionRecovery(PreviewCalibrationOverrideCompletionReason reason)
        => reason is
            PreviewCalibrationOverrideCompletionReason.Failed or
            PreviewCalibrationOverrideCompletionReason.UploadUnreconciled or
            PreviewCalibrationOverrideCompletionReason.RuntimeUnreconciled;
}
