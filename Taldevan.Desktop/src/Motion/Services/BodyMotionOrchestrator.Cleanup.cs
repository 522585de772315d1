/*
 * Tears down motion work for a renderer target and reports what was torn down, keeping per-target
 * state in TargetState under _gate. Drag completions end in two steps: ConsumeDragCompletionLocked
 * changes state and gathers the pending cancellations into a DragCompletionCleanup record, without
 * taking the lock itself. ExecuteDragCompletionCleanup then runs the cancellations, sink requests
 * and notifications. Preview base-motion failures are recorded, matched and cleared by a
 * correlation of owner lease, issuance token, generation, intent revision and requested base
 * state. Event handlers are called one at a time with their exceptions swallowed, background work
 * is tracked until it finishes, and posture changes are queued and sent by one dispatcher at a
 * time.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Desktop.Features.Motion.Services;

public sealed partial class BodyMotionOrchestrator :
    IDisposable,
    IAsyncDisposable,
    IDragCompletionMotionPort,
    IStableConvergenceMotionPort,
    INativeWindowLandingPresentationMotionPort,
    IGroundingOperationCorrelationSource
{
    private static readonly TimeSpan SpecialWaitingMinimumIdle = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan SpecialWaitingMinimumInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan SpecialWaitingMaximumInterval = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan TransitionCompletionTimeout = TimeSpan.FromSeconds(10);

    private sealed partial record MotionPlayAttempt(
        MotionPlaybackStartAttempt Result,
        bool IsStale,
        long Generation,
        bool CandidateResolved)
    {
        /// <summary>
        /// A live attempt: not stale, carrying the caller's generation and whether a candidate was
        /// resolved.
        /// </summary>
        public static MotionPlayAttempt Active(MotionPlaybackStartAttempt result, long generation, bool candidateResolved) => new(result, false, generation, candidateResolved);

        /// <summary>
        /// Builds a Superseded rejection with generation -1 and no resolved candidate;
        /// StaleAfterQueue builds the same rejection but keeps the caller's generation and
        /// candidate flag.
        /// </summary>
        public static MotionPlayAttempt Stale(string message) => new(
            MotionPlaybackStartAttempt.Rejected(
                MotionPlaybackStartAttemptStatus.Superseded,
                message,
                MotionPlaybackFailureCategory.Superseded),
            true,
            -1,
            false);

        public static MotionPlayAttempt StaleAfterQueue(
            MotionPlaybackStartAttempt result,
            string message,
            long generation,
            bool candidateResolved)
        {
            return new MotionPlayAttempt(
                MotionPlaybackStartAttempt.Rejected(
                    MotionPlaybackStartAttemptStatus.Superseded,
                    message,
                    MotionPlaybackFailureCategory.Superseded),
                true,
                generation,
                candidateResolved);
        }
    }

    /// <summary>
    /// Returns null when the operation is no longer the target's active drag completion, so a
    /// second consume of the same operation does nothing. Otherwise it clears the drag state and
    /// returns everything still to be cancelled or notified.
    /// </summary>
    private static DragCompletionCleanup? ConsumeDragCompletionLocked(
        TargetState state,
        DragCompletionOperation operation,
        DragCompletionAbortReason reason)
    {
        if (!ReferenceEquals(state.ActiveDragCompletion, operation))
        {
            return null;
        }

        // Cancelled, SurfaceInvalidated and GroundingDisabled steer the desired posture back to
        // Standing, and PostureIntentRevision is bumped along with the change; an already-Standing
        // intent is left as it is.
        if (ShouldConvergeMotionToStanding(reason)
            && state.DesiredPosture != MotionPosture.Standing)
        {
            state.PostureIntentRevision++;
            state.DesiredPosture = MotionPosture.Standing;
        }

        var dragRelease = ReleaseLogicalDragLocked(state);
        // On ReDrag the retained ticket is dropped, so the cleanup falls back to the logical drag
        // release's playback ticket. The operation's copy is nulled either way, so the retained
        // ticket is never handed out twice.
        var retainedDragPlaybackTicket = reason == DragCompletionAbortReason.ReDrag
            ? null
            : operation.RetainedDragPlaybackTicket;
        operation.RetainedDragPlaybackTicket = null;
        var successor = operation.Successor;
        // The successor's deadline is detached even when there is no successor;
        // DetachSuccessorDeadlineLocked receives the null.
        var deadlineCancellation = DetachSuccessorDeadlineLocked(successor);
        CancellationTokenSource? postureRequestCancellation = null;
        MotionPlaybackTicket? successorPlaybackTicket = null;
        if (successor is not null)
        {
            successor.Phase = PostureSuccessorPhase.Aborted;
            // The active successor slot is cleared only when it still holds this transaction, so a
            // newer successor is left in place.
            if (state.ActivePostureSuccessor?.TransactionId == successor.TransactionId)
            {
                state.ActivePostureSuccessor = null;
            }

            // Takes the pending posture transition cancellation out of state so it can be
            // cancelled outside the lock, and bumps the request id alongside it.
            postureRequestCancellation = state.PostureTransitionCancellation;
            state.PostureTransitionCancellation = null;
            state.PostureTransitionRequestId++;
            // Resets the transition target only when it still points at the aborted successor's
            // posture.
            if (state.TransitionTarget == successor.TargetPosture)
            {
                state.TransitionTarget = MotionPosture.Unspecified;
            }

            // Claims the current playback only when it belongs to this successor; the ticket is
            // returned for cancellation and the playback slot is emptied.
            if (state.CurrentPlayback?.PostureSuccessor?.TransactionId == successor.TransactionId)
            {
                successorPlaybackTicket = state.CurrentPlayback.Ticket;
                state.CurrentPlayback = null;
            }
        }

        // Clears the tagged physical drag session, its phase and the retired session id along with
        // the drag completion.
        state.ActiveDragCompletion = null;
        state.TaggedPhysicalDragSession = null;
        state.TaggedPhysicalDragPhase = PhysicalDragPhase.Inactive;
        state.RetiredPhysicalDragSessionId = null;
        // RequestConvergence is false for ReDrag and MotionSourceChanged, so those reasons never
        // ask the stable convergence sink for a convergence.
        return new DragCompletionCleanup(
            postureRequestCancellation,
            deadlineCancellation,
            successorPlaybackTicket,
            dragRelease.PlaybackCancellation,
            retainedDragPlaybackTicket ?? dragRelease.Playback?.Ticket,
            operation.Key,
            operation.Plan,
            reason,
            reason != DragCompletionAbortReason.ReDrag
                && reason != DragCompletionAbortReason.MotionSourceChanged);
    }

    /// <summary>
    /// Applies a cleanup from ConsumeDragCompletionLocked; a null cleanup, meaning the operation
    /// was no longer active, does nothing. With cancelPlayback false, both playback tickets are
    /// left running and only the cancellation sources are cancelled.
    /// </summary>
    private void ExecuteDragCompletionCleanup(
        CharacterRendererTarget target,
        DragCompletionCleanup? cleanup,
        bool cancelPlayback = true)
    {
        if (cleanup is null)
        {
            return;
        }

        CancelPendingRequest(cleanup.PostureRequestCancellation);
        CancelPendingRequest(cleanup.DeadlineCancellation);
        CancelPendingRequest(cleanup.DragPlaybackCancellation);

        if (cancelPlayback)
        {
            CancelPlayback(cleanup.PlaybackTicket);
            CancelPlayback(cleanup.DragPlaybackTicket);
        }

        // For Cancelled, standing recovery is first offered to the sink with reason Failed. For
        // ReDrag, no standing is requested and no convergence is asked for, so only cancellation
        // and the abort notification happen.
        var requestStanding = ShouldConvergeMotionToStanding(cleanup.Reason);
        var standingTransferred = requestStanding
            && TryTransferStandingRecovery(
                target,
                new StableStandingRecoverySource(cleanup.Key),
                MapStandingRecoveryReason(cleanup.Reason));
        // Handlers hear of the abort after the recovery transfer has been tried and before any
        // convergence request.
        NotifyDragCompletionAborted(target, cleanup);
        // Convergence is asked for only when standing recovery was not requested. A throwing sink
        // is ignored so the rest of the cleanup still runs.
        if (!requestStanding && cleanup.RequestConvergence)
        {
            try
            {
                _stableConvergenceSink.RequestConvergence(new StableConvergenceRequest(
                    target,
                    SettleOrigin.InternalFailureRecovery,
                    cleanup.Key.TargetGeneration,
                    key: null));
            }
            catch
            {
            }
        }

        // When the sink did not take over standing recovery, or threw, the orchestrator resumes
        // the desired posture or base motion itself as tracked background work.
        if (requestStanding && !standingTransferred)
        {
            StartTracked(() => ResumeDesiredPostureOrBaseAsync(target, cleanup.Key.TargetGeneration));
        }
    }

    private static bool ShouldConvergeMotionToStanding(DragCompletionAbortReason reason) =>
        reason is DragCompletionAbortReason.Cancelled
            or DragCompletionAbortReason.SurfaceInvalidated
            or DragCompletionAbortReason.GroundingDisabled;

    /// <summary>
    /// Reports false when the sink throws, so the caller handles the recovery itself.
    /// </summary>
    private bool TryTransferStandingRecovery(
        CharacterRendererTarget target,
        StableStandingRecoverySource source,
        StableStandingRecoveryReason reason)
    {
        try
        {
            return _stableConvergenceSink.RequestStandingRecovery(new StableStandingRecoveryRequest(
                target,
                source,
                reason));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only SurfaceInvalidated and GroundingDisabled keep their own reason; every other abort
    /// reason maps to Failed.
    /// </summary>
    private static StableStandingRecoveryReason MapStandingRecoveryReason(
        StableConvergenceAbortReason reason)
    {
        return reason switch
        {
            StableConvergenceAbortReason.SurfaceInvalidated => StableStandingRecoveryReason.SurfaceInvalidated,
            StableConvergenceAbortReason.GroundingDisabled => StableStandingRecoveryReason.GroundingDisabled,
            _ => StableStandingRecoveryReason.Failed
        };
    }

    private static StableStandingRecoveryReason MapStandingRecoveryReason(
        DragCompletionAbortReason reason)
    {
        return reason switch
        {
            DragCompletionAbortReason.SurfaceInvalidated => StableStandingRecoveryReason.SurfaceInvalidated,
            DragCompletionAbortReason.GroundingDisabled => StableStandingRecoveryReason.GroundingDisabled,
            _ => StableStandingRecoveryReason.Failed
        };
    }

    /// <summary>
    /// The delegate is read once and each subscriber is called separately, so a handler that throws
    /// does not stop the handlers after it.
    /// </summary>
    private void NotifyDragCompletionAborted(
        CharacterRendererTarget target,
        DragCompletionCleanup cleanup)
    {
        var handlers = DragCompletionAborted;
        if (handlers is null)
        {
            return;
        }

        foreach (var handler in handlers.GetInvocationList().Cast<Action<CharacterRendererTarget, DragCompletionKey, DragReleasePlan, DragCompletionAbortReason>>())
        {
            try
            {
                handler(target, cleanup.Key, cleanup.Plan, cleanup.Reason);
            }
            catch
            {
            }
        }
    }

    private void NotifyDragCompletionCommitted(
        CharacterRendererTarget target,
        DragCompletionCommitNotification notification)
    {
        var handlers = DragCompletionCommitted;
        if (handlers is null)
        {
            return;
        }

        foreach (var handler in handlers.GetInvocationList().Cast<Action<CharacterRendererTarget, DragCompletionKey, DragReleasePlan>>())
        {
            try
            {
                handler(target, notification.Key, notification.Plan);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A base intent is current only when generation, intent revision and owner lease all still
    /// equal the target's values.
    /// </summary>
    private static bool IsCurrentBaseIntent(TargetState state, BaseMotionIntent intent)
    {
        return state.Generation == intent.Generation
            && state.MotionIntentRevision == intent.MotionIntentRevision
            && state.OwnerLease == intent.OwnerLease;
    }

    /// <summary>
    /// Needs the recorded failure to carry this exact correlation, and the failed intent to match
    /// it on all four of generation, revision, owner lease and requested base state.
    /// </summary>
    private static bool MatchesPreviewBaseMotionFailureLocked(
        TargetState state,
        PreviewBaseMotionFailureCorrelation correlation)
    {
        return state.PreviewBaseMotionFailure?.Correlation == correlation
            && state.FailedMotionIntent is { } intent
            && intent.Generation == correlation.TargetGeneration
            && intent.MotionIntentRevision == correlation.MotionIntentRevision
            && intent.OwnerLease == correlation.OwnerLease
            && intent.RequestedBaseState == correlation.RequestedBaseState;
    }

    /// <summary>
    /// Returns null when the transaction is no longer current. Otherwise the active transaction is
    /// cleared and its intent is recorded as failed, even when no preview issuance token exists; in
    /// that case null is returned and nothing is reported.
    /// </summary>
    private static PreviewBaseMotionFailure? MarkBaseTransactionFailedLocked(
        TargetState state,
        BaseMotionTransaction transaction,
        MotionPlaybackFailureCategory failureCategory,
        MotionPlaybackFailureReason? failureReason,
        PreviewBaseMotionRecoveryKind recoveryKind,
        string message)
    {
        if (!IsCurrentBaseTransaction(state, transaction))
        {
            return null;
        }

        state.ActiveBaseTransaction = null;
        state.FailedMotionIntent = transaction.Intent;
        if (transaction.PreviewIssuanceToken is not { } issuanceToken)
        {
            return null;
        }

        var correlation = new PreviewBaseMotionFailureCorrelation(
            transaction.Intent.OwnerLease,
            issuanceToken,
            transaction.Intent.Generation,
            transaction.Intent.MotionIntentRevision,
            transaction.Intent.RequestedBaseState);
        // A failure whose correlation is already recorded yields null, so the same failure is
        // reported only once.
        if (state.PreviewBaseMotionFailure?.Correlation == correlation)
        {
            return null;
        }

        var failure = new PreviewBaseMotionFailure(
            correlation,
            NormalizeBaseFailureCategory(failureCategory, null),
            failureReason,
            recoveryKind,
            message);
        state.PreviewBaseMotionFailure = failure;
        // A newly recorded failure drops any retry reservation.
        state.PreviewBaseMotionRetry = null;
        return failure;
    }

    /// <summary>
    /// The category is normalized first. ModelUnavailable asks for a model context reload,
    /// InvalidAsset and InvalidPayload are not retryable, and every other category retries the
    /// motion.
    /// </summary>
    internal static PreviewBaseMotionRecoveryKind ResolvePreviewBaseMotionRecoveryKind(
        MotionPlaybackFailureCategory failureCategory)
    {
        return NormalizeBaseFailureCategory(failureCategory, null) switch
        {
            MotionPlaybackFailureCategory.ModelUnavailable =>
                PreviewBaseMotionRecoveryKind.ReloadModelContext,
            MotionPlaybackFailureCategory.InvalidAsset or MotionPlaybackFailureCategory.InvalidPayload =>
                PreviewBaseMotionRecoveryKind.NotRetryable,
            _ =>
                PreviewBaseMotionRecoveryKind.RetryMotion
        };
    }

    /// <summary>
    /// Clears only the pieces that still belong to this transaction: the active slot by transaction
    /// id, the failed intent by equality, and the preview failure by intent correlation.
    /// </summary>
    private static void ClearBaseTransactionLocked(
        TargetState state,
        BaseMotionTransaction? transaction)
    {
        if (transaction is null)
        {
            return;
        }

        if (state.ActiveBaseTransaction?.TransactionId == transaction.TransactionId)
        {
            state.ActiveBaseTransaction = null;
        }

        if (state.FailedMotionIntent == transaction.Intent)
        {
            state.FailedMotionIntent = null;
        }

        ClearPreviewBaseMotionFailureLocked(state, transaction.Intent);
    }

    /// <summary>
    /// With no expected intent, any recorded failure is cleared. With one, the failure is cleared
    /// only when all four correlation fields match. The retry reservation is cleared only when it
    /// shares the failure's correlation.
    /// </summary>
    private static void ClearPreviewBaseMotionFailureLocked(
        TargetState state,
        BaseMotionIntent? expectedIntent = null)
    {
        if (state.PreviewBaseMotionFailure is not { } failure)
        {
            return;
        }

        if (expectedIntent is not null
            && (failure.Correlation.TargetGeneration != expectedIntent.Generation
                || failure.Correlation.MotionIntentRevision != expectedIntent.MotionIntentRevision
                || failure.Correlation.OwnerLease != expectedIntent.OwnerLease
                || failure.Correlation.RequestedBaseState != expectedIntent.RequestedBaseState))
        {
            return;
        }

        state.PreviewBaseMotionFailure = null;
        if (state.PreviewBaseMotionRetry?.Correlation == failure.Correlation)
        {
            state.PreviewBaseMotionRetry = null;
        }
    }

    /// <summary>
    /// Compares by reference, so a newer retry reservation made after this one is left in place.
    /// </summary>
    private void ClearPreviewBaseMotionRetryReservation(
        PreviewBaseMotionRetryOperation retry)
    {
        lock (_gate)
        {
            var state = GetState(CharacterRendererTarget.Preview);
            if (ReferenceEquals(state.PreviewBaseMotionRetry, retry))
            {
                state.PreviewBaseMotionRetry = null;
            }
        }
    }

    private void NotifyPreviewBaseMotionExhausted(
        PreviewBaseMotionFailure? failure)
    {
        if (failure is null)
        {
            return;
        }

        // When the renderer's normal motion issuance has moved on, the failure is dropped: it is
        // cleared if it is still recorded, and no handler is told.
        if (!_renderer.IsCurrentNormalMotionIssuance(
                failure.Correlation.NormalMotionIssuanceToken))
        {
            lock (_gate)
            {
                var state = GetState(CharacterRendererTarget.Preview);
                if (state.PreviewBaseMotionFailure?.Correlation
                    == failure.Correlation)
                {
                    ClearPreviewBaseMotionFailureLocked(state);
                }
            }

            return;
        }

        Action<PreviewBaseMotionFailure>? handlers;
        // The match is checked again under the lock because the failure may have been cleared or
        // replaced since it was built; the handlers are captured there and called outside the
        // lock.
        lock (_gate)
        {
            if (!MatchesPreviewBaseMotionFailureLocked(
                    GetState(CharacterRendererTarget.Preview),
                    failure.Correlation))
            {
                return;
            }

            handlers = PreviewBaseMotionExhausted;
        }

        if (handlers is null)
        {
            return;
        }

        foreach (var handler in handlers.GetInvocationList()
                     .Cast<Action<PreviewBaseMotionFailure>>())
        {
            try
            {
                handler(failure);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Bumps the intent revision and copies it into a pending preview issuance recovery so that
    /// recovery matches the new revision. Then every base transaction, failure, retry and
    /// successor-failure record is dropped.
    /// </summary>
    private static void RearmMotionIntentLocked(TargetState state)
    {
        state.MotionIntentRevision++;
        if (state.PendingPreviewIssuanceRecovery is { } pending)
        {
            pending.MotionIntentRevision = state.MotionIntentRevision;
        }
        state.ActiveBaseTransaction = null;
        state.FailedMotionIntent = null;
        state.PreviewBaseMotionFailure = null;
        state.PreviewBaseMotionRetry = null;
        state.FailedPostureSuccessorIntent = null;
    }

    /// <summary>
    /// A null ticket does nothing, and errors from the player are swallowed.
    /// </summary>
    private void CancelPlayback(MotionPlaybackTicket? ticket)
    {
        if (ticket is null)
        {
            return;
        }

        try
        {
            _rendererMotionPlayer.Cancel(ticket);
        }
        catch
        {
        }
    }

    private void CancelAllPlayback(CharacterRendererTarget target)
    {
        try
        {
            _renderer.QueueCancelMotionPlayback(target);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Once _stopping is set, new operations are silently not started. The completion task is
    /// registered before the operation begins, so the operation counts as tracked from its first
    /// step.
    /// </summary>
    private void StartTracked(Func<Task> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // RunContinuationsAsynchronously keeps continuations on the completion task from running
        // inline inside RunTrackedAsync's finally block.
        var completion = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            if (_stopping)
            {
                return;
            }

            _trackedOperations.Add(completion.Task);
        }

        // Not awaited: the operation runs synchronously on the caller's thread up to its first
        // await.
        _ = RunTrackedAsync(operation, completion);
    }

    /// <summary>
    /// Every outcome, including cancellation and failure, ends with the task removed from the
    /// tracked set and the completion set, so the completion task never faults.
    /// </summary>
    private async Task RunTrackedAsync(Func<Task> operation, TaskCompletionSource<object?> completion)
    {
        try
        {
            await operation().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
        finally
        {
            lock (_gate)
            {
                _trackedOperations.Remove(completion.Task);
            }

            completion.TrySetResult(null);
        }
    }

    /// <summary>
    /// Cancel can throw ObjectDisposedException for a disposed source and AggregateException when
    /// registered callbacks throw; both are swallowed.
    /// </summary>
    private static void CancelPendingRequest(CancellationTokenSource? cancellation)
    {
        if (cancellation is null)
        {
            return;
        }

        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (AggregateException)
        {
        }
    }

    /// <summary>
    /// Only queues the change; nothing is sent until DispatchPostureChanges runs.
    /// </summary>
    private void EnqueuePostureChangedLocked(
        CharacterRendererTarget target,
        MotionPosture posture)
    {
        _pendingPostureChanges.Enqueue(new PostureChange(target, posture));
    }

    /// <summary>
    /// Only one thread dispatches at a time. A caller that finds dispatch already running returns,
    /// and the running loop delivers the entries it queued.
    /// </summary>
    private void DispatchPostureChanges()
    {
        if (!TryBeginPostureChangeDispatch())
        {
            return;
        }

        DispatchOwnedPostureChanges();
    }

    private bool TryBeginPostureChangeDispatch()
    {
        lock (_gate)
        {
            if (_isDispatchingPostureChanges)
            {
                return false;
            }

            _isDispatchingPostureChanges = true;
            return true;
        }
    }

    private void DispatchOwnedPostureChanges()
    {
        try
        {
            while (true)
            {
                PostureChange change;
                lock (_gate)
                {
                    // The flag is reset in the same locked block that finds the queue empty, so a
                    // change queued afterwards starts a fresh dispatch from its own
                    // DispatchPostureChanges call.
                    if (_pendingPostureChanges.Count == 0)
                    {
                        _isDispatchingPostureChanges = false;
                        break;
                    }

                    change = _pendingPostureChanges.Dequeue();
                }

                // Handlers run outside the lock, one change at a time, in queue order.
                DispatchPostureChange(change);
            }
        }
        catch
        {
            // On an unexpected error the flag is reset before rethrowing, so later dispatches are
            // not blocked; changes still queued stay for the next dispatch.
            lock (_gate)
            {
                _isDispatchingPostureChanges = false;
            }

            throw;
        }
    }

    private void DispatchPostureChange(PostureChange change)
    {
        var handlers = PostureChanged;
        if (handlers is null)
        {
            return;
        }

        // Each handler is isolated, so a throwing subscriber does not stop delivery to the others.
        foreach (var handler in handlers.GetInvocationList().Cast<Action<CharacterRendererTarget, MotionPosture>>())
        {
            try
            {
                handler(change.Target, change.Posture);
            }
            catch
            {
            }
        }
    }

    private TargetState GetState(CharacterRendererTarget target)
    {
        return _states[target];
    }
}
