/*
 * Recovers preview motion issuance once a renderer issuance becomes ready, schedules idle
 * special-waiting motions, decides whether queued playback requests are superseded, walks the
 * base-motion fallback tiers, and tears down stable posture convergence operations. Per-target
 * state is read and changed under _gate, and helpers whose names end in Locked touch that state
 * without taking the lock themselves. Awaiting, cancelling tokens, cancelling playback and calling
 * observers all happen after the lock is released, using values captured inside it or a cleanup
 * record built inside it. After its await, the recovery loop checks generation, motion intent
 * revision, owner lease and activity again and stops if any of them changed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Desktop.Features.Motion.Services;

/// <summary>
/// Coordinates pointer-driven posture changes between character, transition, and resting states.
/// </summary>
public sealed partial class BodyMotionOrchestrator
    : IAsyncDisposable,
        IDisposable,
        IDragCompletionMotionPort,
        IStableConvergenceMotionPort,
        INativeWindowLandingPresentationMotionPort,
        IGroundingOperationCorrelationSource
{
    /// <summary>
    /// Drains the preview target's queued ready issuances one at a time. It takes the newest ready
    /// issuance under the lock, resumes the desired posture or base motion with it outside the
    /// lock, and then decides under the lock whether to loop, requeue, keep the pending record for
    /// later, or drop it.
    /// </summary>
    private async Task RunPendingPreviewIssuanceRecoveryCoreAsync()
    {
        // Each pass handles exactly one ready issuance. Issuances that arrive during the await are
        // stored in LatestReadyIssuance and picked up by a later pass.
        while (true)
        {
            PendingPreviewIssuanceRecovery? pending;
            RendererNormalMotionIssuanceToken readyIssuance;
            lock (_gate)
            {
                var state = GetState(CharacterRendererTarget.Preview);
                pending = state.PendingPreviewIssuanceRecovery;
                if (_stopping
                    || pending is null
                    || pending.Generation != state.Generation
                    || pending.MotionIntentRevision != state.MotionIntentRevision
                    || !state.IsActive
                    || state.OwnerLease != pending.OwnerLease)
                {
                    // A stale or missing record leaves RecoveryInFlight untouched. Only the
                    // branches below, which still match the current structural facts, hand the
                    // in-flight flag back.
                    return;
                }

                // While issuance is deferred, the queued issuance stays in place so it can be
                // retried once deferral ends. Clearing the in-flight flag allows a new run to
                // start then.
                if (state.IsMotionIssuanceDeferred)
                {
                    pending.RecoveryInFlight = false;
                    return;
                }

                if (pending.LatestReadyIssuance is not { } latestReadyIssuance)
                {
                    pending.RecoveryInFlight = false;
                    return;
                }

                // The slot is cleared before the await, so any non-null value seen after the await
                // is a newer readiness rather than the one being processed.
                readyIssuance = latestReadyIssuance;
                pending.LatestReadyIssuance = null;
            }

            // The renderer no longer treats this issuance as current, so it is skipped and the
            // loop takes whatever newer readiness is queued, or exits through the checks above.
            if (!_renderer.IsCurrentNormalMotionIssuance(readyIssuance))
            {
                continue;
            }

            // Runs outside _gate. pending was captured under the lock, and its generation pins the
            // resume to the structural state that was validated.
            await ResumeDesiredPostureOrBaseAsync(
                CharacterRendererTarget.Preview,
                pending.Generation,
                readyIssuance).ConfigureAwait(false);
            // Success is measured by whether the renderer still treats the same issuance as
            // current after the resume has finished.
            var recoverySucceeded = _renderer.IsCurrentNormalMotionIssuance(readyIssuance);

            lock (_gate)
            {
                var state = GetState(CharacterRendererTarget.Preview);
                // Reference identity is required here. A replaced record with equal field values
                // still belongs to a different recovery and must not be updated by this run.
                if (!ReferenceEquals(state.PendingPreviewIssuanceRecovery, pending)
                    || pending.Generation != state.Generation
                    || pending.MotionIntentRevision != state.MotionIntentRevision
                    || !state.IsActive
                    || state.OwnerLease != pending.OwnerLease)
                {
                    return;
                }

                if (state.IsMotionIssuanceDeferred)
                {
                    // Deferral began during the await. A newer queued issuance takes precedence;
                    // otherwise the one just used is put back so the work is retried after
                    // deferral ends.
                    var deferredIssuance =
                        pending.LatestReadyIssuance
                        ?? readyIssuance;
                    pending.LatestReadyIssuance = deferredIssuance;
                    pending.RecoveryInFlight = false;
                    return;
                }
                if (HasPreviewIssuanceFailureLocked(state, pending))
                {
                    // A forced retry produced an authentic failed entry for
                    // the same owner/generation/intent. Retire only that
                    // retry's exact failures, then process the newest queued
                    // readiness. Failures for other structural facts remain
                    // untouched, preventing a stale recovery from erasing an
                    // unrelated newer failure.
                    ClearPreviewIssuanceFailureLocked(state, pending);
                    if (pending.LatestReadyIssuance is not null)
                    {
                        continue;
                    }

                    pending.RecoveryInFlight = false;
                    return;
                }
                // The resume did not keep the issuance current, so any failure entry recorded for
                // this exact generation, revision and lease is retired before deciding whether to
                // loop.
                if (!recoverySucceeded)
                {
                    ClearPreviewIssuanceFailureLocked(state, pending);
                }
                // A readiness that arrived during the await is processed before the record is
                // released, whether or not this attempt succeeded.
                if (pending.LatestReadyIssuance is not null)
                {
                    continue;
                }
                // Only a success with nothing queued removes the pending record. A failure keeps
                // it so a later readiness signal can retry.
                if (recoverySucceeded)
                {
                    state.PendingPreviewIssuanceRecovery = null;
                }
                else
                {
                    pending.RecoveryInFlight = false;
                }

                return;
            }
        }
    }

    /// <summary>
    /// Called when an in-flight recovery fails. It drops the matching base transaction and failure
    /// entries, gives up the in-flight mark, and restarts the recovery loop when a newer readiness
    /// is queued and the state still matches.
    /// </summary>
    private void ResetPendingPreviewIssuanceRecoveryAfterFailure()
    {
        var shouldStart = false;
        lock (_gate)
        {
            var state = GetState(CharacterRendererTarget.Preview);
            var pending = state.PendingPreviewIssuanceRecovery;
            if (pending is null || !pending.RecoveryInFlight)
            {
                return;
            }

            // The active base transaction is cleared only if its intent has the same generation,
            // revision and lease as the recovery. A transaction started for a newer intent is left
            // running.
            if (state.ActiveBaseTransaction is { } managedMotion
                && managedMotion.Intent.Generation == pending.Generation
                && managedMotion.Intent.MotionIntentRevision == pending.MotionIntentRevision
                && managedMotion.Intent.OwnerLease == pending.OwnerLease)
            {
                state.ActiveBaseTransaction = null;
            }

            ClearPreviewIssuanceFailureLocked(state, pending);
            pending.RecoveryInFlight = false;
            if (!_stopping
                && pending.LatestReadyIssuance is not null
                && state.IsActive
                && state.OwnerLease == pending.OwnerLease
                && state.Generation == pending.Generation
                && state.MotionIntentRevision == pending.MotionIntentRevision)
            {
                // The flag is set again inside the lock, before the tracked run starts outside it,
                // so the restarted loop owns the record from the moment the lock is released.
                pending.RecoveryInFlight = true;
                shouldStart = true;
            }
        }

        if (shouldStart)
        {
            StartTracked(RunPendingPreviewIssuanceRecoveryAsync);
        }
    }

    /// <summary>
    /// Retires failure entries that belong to this recovery. The motion failure must match
    /// generation, revision and owner lease. The posture-successor failure carries no lease check
    /// and is matched on generation and revision only.
    /// </summary>
    private static void ClearPreviewIssuanceFailureLocked(
        TargetState state,
        PendingPreviewIssuanceRecovery pending)
    {
        if (state.FailedMotionIntent is { } failedMotionIntent
            && failedMotionIntent.Generation == pending.Generation
            && failedMotionIntent.MotionIntentRevision == pending.MotionIntentRevision
            && failedMotionIntent.OwnerLease == pending.OwnerLease)
        {
            state.FailedMotionIntent = null;
            // The base-motion failure bookkeeping is cleared with the exact intent that failed,
            // not with the pending record's values.
            ClearPreviewBaseMotionFailureLocked(state, failedMotionIntent);
        }

        if (state.FailedPostureSuccessorIntent is { } failedPostureSuccessorIntent
            && failedPostureSuccessorIntent.Generation == pending.Generation
            && failedPostureSuccessorIntent.MotionIntentRevision == pending.MotionIntentRevision)
        {
            state.FailedPostureSuccessorIntent = null;
        }
    }

    private static bool HasPreviewIssuanceFailureLocked(
        TargetState state,
        PendingPreviewIssuanceRecovery pending)
    {
        // Uses the same matching rules as ClearPreviewIssuanceFailureLocked, so a true result here
        // means the clear call will remove at least one entry. The && clauses bind before ||,
        // giving two separate match groups.
        return state.FailedMotionIntent is { } motion
                && motion.Generation == pending.Generation
                && motion.MotionIntentRevision == pending.MotionIntentRevision
                && motion.OwnerLease == pending.OwnerLease
            || state.FailedPostureSuccessorIntent is { } successor
                && successor.Generation == pending.Generation
                && successor.MotionIntentRevision == pending.MotionIntentRevision;
    }

    /// <summary>
    /// Timer callback that checks the Desktop and Preview targets independently. The state argument
    /// is not used; each target's state is read under _gate as targetState.
    /// </summary>
    private void OnSpecialWaitingTimer(object? state)
    {
        foreach (var target in new[] { CharacterRendererTarget.Desktop, CharacterRendererTarget.Preview })
        {
            MotionStateDefinition? definition = null;
            // Time is sampled once per target and used for both the due check and the
            // rescheduling, so the next slot is measured from the same instant.
            var now = DateTimeOffset.UtcNow;
            lock (_gate)
            {
                var targetState = GetState(target);
                // Skips when the target is not idling in its plain waiting base, when no schedule
                // exists, when it has idled for less than SpecialWaitingMinimumIdle, or when the
                // next slot has not arrived yet.
                if (!targetState.IsActive
                    || !IsCurrentWaitingBasePlaybackLocked(targetState)
                    || targetState.WaitingSince is null
                    || targetState.NextSpecialWaitingAt is null
                    || targetState.WaitingSince is { } waitingSince
                        && now - waitingSince < SpecialWaitingMinimumIdle
                    || now < targetState.NextSpecialWaitingAt.Value)
                {
                    continue;
                }

                definition = MotionStateCatalog.Get(
                    MotionStateCatalog.ResolveSpecialWaiting(targetState.CurrentPosture));
                // The next slot is rescheduled before playback is attempted. If arbitration later
                // refuses the special motion, the target waits for a full new interval rather than
                // retrying on every tick.
                targetState.NextSpecialWaitingAt = ResolveNextSpecialWaiting(now);
            }

            if (definition is not null)
            {
                // Playback starts outside the lock as tracked work. It goes through priority
                // arbitration with the special-waiting intent at the definition's own priority.
                StartTracked(() => TryPlayPriorityAsync(
                    target,
                    definition,
                    new MotionArbitrationRequest(
                        MotionArbitrationIntent.SpecialWaiting,
                        definition.Priority)));
            }
        }
    }

    /// <summary>
    /// Starts the idle clock and first special-waiting slot when the target is in its waiting base.
    /// Without restart, an existing schedule is kept, so repeated calls do not keep pushing the
    /// slot back; restart resets both timestamps to now.
    /// </summary>
    private void EnsureSpecialWaitingScheduleLocked(TargetState state, bool restart = false)
    {
        if (!IsCurrentWaitingBasePlaybackLocked(state)
            || !restart && state.WaitingSince is not null && state.NextSpecialWaitingAt is not null)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        state.WaitingSince = now;
        state.NextSpecialWaitingAt = ResolveNextSpecialWaiting(now);
    }

    private static bool IsCurrentWaitingBasePlaybackLocked(TargetState state)
    {
        // True only for an ordinary base that is actually playing, has no posture successor,
        // belongs to the current generation, and is the waiting motion for the current posture. A
        // waiting key left over from the other posture does not count.
        return state.Activity == MotionActivity.Waiting
               && state.CurrentPlayback is { Kind: MotionPlaybackRequestKind.Base } playback
               && playback.Role == ActivePlaybackRole.OrdinaryBase
               && playback.Phase == ActivePlaybackPhase.Playing
               && playback.PostureSuccessor is null
               && playback.Generation == state.Generation
               && playback.Key == MotionStateCatalog.ResolveWaiting(state.CurrentPosture);
    }

    private DateTimeOffset ResolveNextSpecialWaiting(DateTimeOffset now)
    {
        // Draws a uniform delay in [minimum, maximum) because NextDouble returns values in [0, 1).
        // For example, with a 20 s minimum, a 50 s maximum and a draw of 0.5, the next slot is now
        // + 20 s + 15 s = now + 35 s.
        var variance = SpecialWaitingMaximumInterval - SpecialWaitingMinimumInterval;
        return now
               + SpecialWaitingMinimumInterval
               + TimeSpan.FromMilliseconds(_random.NextDouble() * variance.TotalMilliseconds);
    }

    private static MotionPosture NormalizePosture(MotionPosture posture)
    {
        // Collapses every posture other than Sitting, including Unspecified, to Standing.
        return posture == MotionPosture.Sitting ? MotionPosture.Sitting : MotionPosture.Standing;
    }

    /// <summary>
    /// Returns true when the requested playback should no longer start. Each request kind has its
    /// own rule, and only non-base kinds outside transition and temporary reach the arbitration
    /// policy.
    /// </summary>
    private bool IsPlaybackRequestSuperseded(
        TargetState state,
        MotionStateDefinition definition,
        long postureTransitionRequestId,
        MotionArbitrationRequest? arbitrationRequest = null,
        PendingPriorityMotion? pendingPriorityMotion = null)
    {
        // A priority request that was queued must still be the same queued entry: same request id,
        // same generation and the same owner object.
        if (pendingPriorityMotion is not null
            && !IsSamePendingPriorityMotion(state.PendingPriorityMotion, pendingPriorityMotion))
        {
            return true;
        }

        if (definition.Kind == MotionPlaybackRequestKind.Transition)
        {
            // A transition is superseded by a drag, by a newer posture transition request id, or
            // by a change of target posture.
            return state.IsDragActive
                   || state.PostureTransitionRequestId != postureTransitionRequestId
                   || state.TransitionTarget != definition.TargetPosture;
        }

        if (definition.Kind == MotionPlaybackRequestKind.Temporary)
        {
            // Temporary motions are valid only while a drag is active.
            return !state.IsDragActive;
        }

        // A base motion yields to any pending transition. During a drag it also yields while a
        // priority operation owner or a temporary motion is active.
        if (definition.Kind == MotionPlaybackRequestKind.Base
            && (state.TransitionTarget != MotionPosture.Unspecified
                || state.IsDragActive
                   && (state.PriorityMotionOperationOwner is not null
                       || state.ActiveTemporary is not null)))
        {
            return true;
        }

        if (definition.Kind == MotionPlaybackRequestKind.Base)
        {
            // Otherwise a base motion is superseded only by a current non-base playback with
            // strictly higher priority. Equal priority lets the base through.
            return state.CurrentPlayback is { } currentPlayback
                   && currentPlayback.Kind != MotionPlaybackRequestKind.Base
                   && currentPlayback.Priority > definition.Priority;
        }

        if (arbitrationRequest is null)
        {
            throw new InvalidOperationException("Non-base motion playback must retain its arbitration intent.");
        }

        // The request's own queued entry is left out of the snapshot so it is not weighed against
        // itself. Entries from another generation are also left out.
        var pendingSnapshot = state.PendingPriorityMotion is { } pending
                              && pending.Generation == state.Generation
                              && (pendingPriorityMotion is null
                                  || !IsSamePendingPriorityMotion(pending, pendingPriorityMotion))
            ? pending.Request
            : null;
        var playback = state.CurrentPlayback is not null
            ? new MotionArbitrationPlayback(
                state.CurrentPlayback.Kind,
                state.CurrentPlayback.Priority)
            : null;
        // Any decision other than Allowed counts as superseded.
        return _motionArbitrationPolicy.Evaluate(
            new MotionArbitrationState(
                state.Activity,
                state.IsDragActive,
                state.TransitionTarget != MotionPosture.Unspecified,
                pendingSnapshot,
                playback),
            arbitrationRequest) != MotionArbitrationDecision.Allowed;
    }

    private static bool IsSamePendingPriorityMotion(
        PendingPriorityMotion? current,
        PendingPriorityMotion expected)
    {
        // Owner identity is compared by reference, so an equal but distinct owner object counts as
        // a different request.
        return current is not null
               && current.RequestId == expected.RequestId
               && current.Generation == expected.Generation
               && ReferenceEquals(current.OperationOwner, expected.OperationOwner);
    }

    private static System.Collections.Generic.IEnumerable<BaseMotionCandidateTier>
        EnumerateBaseCandidateTiers(BaseMotionCandidateTier startingTier)
    {
        var include = false;
        foreach (var tier in new[]
                 {
                     BaseMotionCandidateTier.RequestedCharacter,
                     BaseMotionCandidateTier.FallbackCharacter,
                     BaseMotionCandidateTier.SyntheticBundled
                 })
        {
            include |= tier == startingTier;
            if (include)
            {
                yield return tier;
            }
        }
    }

    /// <summary>
    /// Steps to the next tier in the same order as EnumerateBaseCandidateTiers. SyntheticBundled
    /// and null have no successor, so the method returns false, and nextTier must then be ignored.
    /// </summary>
    private static bool TryGetNextBaseCandidateTier(
        BaseMotionCandidateTier? tier,
        out BaseMotionCandidateTier nextTier)
    {
        if (tier == BaseMotionCandidateTier.RequestedCharacter)
        {
            nextTier = BaseMotionCandidateTier.FallbackCharacter;
            return true;
        }

        if (tier == BaseMotionCandidateTier.FallbackCharacter)
        {
            nextTier = BaseMotionCandidateTier.SyntheticBundled;
            return true;
        }

        nextTier = BaseMotionCandidateTier.RequestedCharacter;
        return false;
    }

    internal static bool CanAdvanceBaseFallback(
        MotionPlaybackFailureCategory failureCategory,
        MotionPlaybackFailureReason? failureReason)
    {
        // True only for failures that normalize to AssetUnavailable or StartTimedOut.
        return ResolveBaseMotionFailureDisposition(failureCategory, failureReason)
               == BaseMotionFailureDisposition.AdvanceCandidate;
    }

    internal static BaseMotionFailureDisposition ResolveBaseMotionFailureDisposition(
        MotionPlaybackFailureCategory failureCategory,
        MotionPlaybackFailureReason? failureReason)
    {
        // Maps normalized categories to a next action: unavailable assets and start timeouts try
        // the next candidate, cancellation cleans up, supersession waits for reissue, and all
        // other categories stop.
        return NormalizeBaseFailureCategory(failureCategory, failureReason) switch
        {
            MotionPlaybackFailureCategory.AssetUnavailable
                or MotionPlaybackFailureCategory.StartTimedOut
                => BaseMotionFailureDisposition.AdvanceCandidate,
            MotionPlaybackFailureCategory.Canceled => BaseMotionFailureDisposition.Cleanup,
            MotionPlaybackFailureCategory.Superseded => BaseMotionFailureDisposition.AwaitReissue,
            _ => BaseMotionFailureDisposition.Stop
        };
    }

    /// <summary>
    /// Turns a category and optional reason into one defined category. For example, category
    /// Unspecified with reason AssetFailed becomes AssetUnavailable, which leads to
    /// AdvanceCandidate; a null or unmapped reason becomes RendererError, which leads to Stop.
    /// </summary>
    private static MotionPlaybackFailureCategory NormalizeBaseFailureCategory(
        MotionPlaybackFailureCategory failureCategory,
        MotionPlaybackFailureReason? failureReason = null)
    {
        // Category is the explicit policy contract. Reason is a compatibility
        // fallback for proven renderer producers; unknown values do not assert
        // asset unavailability.
        if (failureCategory != MotionPlaybackFailureCategory.Unspecified)
        {
            // An explicit category takes precedence over the reason. A numeric value outside the
            // enum is treated as RendererError.
            return Enum.IsDefined(failureCategory)
                ? failureCategory
                : MotionPlaybackFailureCategory.RendererError;
        }

        return failureReason switch
        {
            MotionPlaybackFailureReason.AssetFailed
                => MotionPlaybackFailureCategory.AssetUnavailable,
            MotionPlaybackFailureReason.ModelUnavailable
                => MotionPlaybackFailureCategory.ModelUnavailable,
            MotionPlaybackFailureReason.InvalidPayload
                => MotionPlaybackFailureCategory.InvalidPayload,
            _ => MotionPlaybackFailureCategory.RendererError
        };
    }

    private static bool IsCurrentBaseTransaction(
        TargetState state,
        BaseMotionTransaction transaction)
    {
        // A null active transaction makes the id comparison false, so no transaction counts as
        // current once the slot is cleared.
        return state.IsActive
               && state.ActiveBaseTransaction?.TransactionId == transaction.TransactionId
               && IsCurrentBaseIntent(state, transaction.Intent);
    }

    private static bool IsCurrentPostureSuccessor(
        TargetState state,
        PostureSuccessorTransaction transaction)
    {
        // A successor stays current only while the target is active and its generation, lease,
        // transaction id and posture request id all still match.
        return state.IsActive
               && state.Generation == transaction.Generation
               && state.OwnerLease == transaction.OwnerLease
               && state.ActivePostureSuccessor?.TransactionId == transaction.TransactionId
               && state.PostureTransitionRequestId == transaction.PostureTransitionRequestId;
    }

    /// <summary>
    /// One-shot gate that marks the successor as started only for the active convergence whose
    /// issuance barrier is released and whose successor is still the target's active successor. A
    /// second call for the same operation returns false.
    /// </summary>
    private static bool TryMarkStableSuccessorStartedLocked(
        TargetState state,
        StableConvergenceOperation operation)
    {
        if (!ReferenceEquals(state.ActiveStableConvergence, operation)
            || !operation.IssuanceBarrierReleased
            || operation.SuccessorStarted
            || operation.Successor is null
            || !ReferenceEquals(state.ActivePostureSuccessor, operation.Successor))
        {
            return false;
        }

        operation.SuccessorStarted = true;
        return true;
    }

    /// <summary>
    /// Detaches a stable convergence operation from the target under the lock and returns the work
    /// that must run outside it. It returns null when the operation is no longer the active one, so
    /// a replaced or already consumed operation is not cleaned up twice.
    /// </summary>
    private static StableConvergenceCleanup? ConsumeStableConvergenceLocked(
        TargetState state,
        StableConvergenceOperation operation,
        StableConvergenceAbortReason reason)
    {
        if (!ReferenceEquals(state.ActiveStableConvergence, operation))
        {
            return null;
        }

        var successor = operation.Successor;
        // Ownership of the deadline source moves to the returned record, so only
        // ExecuteStableConvergenceCleanup cancels it.
        var deadlineCancellation = DetachSuccessorDeadlineLocked(successor);
        CancellationTokenSource? postureRequestCancellation = null;
        MotionPlaybackTicket? playbackTicket = null;
        if (successor is not null)
        {
            successor.Phase = PostureSuccessorPhase.Aborted;
            if (ReferenceEquals(state.ActivePostureSuccessor, successor))
            {
                state.ActivePostureSuccessor = null;
            }

            postureRequestCancellation = state.PostureTransitionCancellation;
            state.PostureTransitionCancellation = null;
            // Bumping the request id makes any in-flight transition or successor check that
            // captured the old id report superseded or not current.
            state.PostureTransitionRequestId++;
            if (state.TransitionTarget == successor.TargetPosture)
            {
                state.TransitionTarget = MotionPosture.Unspecified;
            }

            // Stable successors are system-owned. A caller drag can replace a
            // deferred structural intent, but must not cancel this committed
            // convergence by reusing its protocol-version sequence. Emergency
            // renderer cleanup may abort it before a caller request exists.
            if (state.CurrentPlayback?.PostureSuccessor?.TransactionId == successor.TransactionId)
            {
                // The playback ticket is taken only when the current playback belongs to this
                // successor's transaction, so unrelated playback keeps running.
                playbackTicket = state.CurrentPlayback.Ticket;
                state.CurrentPlayback = null;
            }
        }

        state.ActiveStableConvergence = null;
        // Only no-viable-base, renderer and generator failures request Standing. Other abort
        // reasons leave the desired posture alone.
        var requestStanding = reason is StableConvergenceAbortReason.NoViableBase
            or StableConvergenceAbortReason.RendererFailure
            or StableConvergenceAbortReason.GeneratorFailure;
        if (requestStanding && state.DesiredPosture != MotionPosture.Standing)
        {
            // Successor infrastructure has failed and no terminal newer intent
            // is pending. Re-arm the Standing floor so the orchestrator supplies
            // an ordinary Sitting transition later. A replaced or superseded
            // operation must not overwrite newer caller drag state.
            state.PostureIntentRevision++;
            state.DesiredPosture = MotionPosture.Standing;
        }

        // A committed stable successor may own a system-owned structural
        // barrier whose source-settle timer has not yet elapsed. Once that
        // operation cannot produce another structural commit, its barrier
        // holders are released or aborted. Never expire an unrelated window's
        // barrier. Renderer-loss, target-disposal, and explicit successor-abort
        // paths integrate this timer poison where the generation itself has
        // been authoritatively terminated.
        if ((operation.OwnsIssuanceDeferral || operation.IssuanceBarrierReleased)
            && state.PendingModelRecovery is null
            && state.PendingMotionSourceActivation is null)
        {
            // Deferral is lifted only when this operation owned it or had released its barrier,
            // and neither model recovery nor motion source activation still needs issuance held.
            state.IsMotionIssuanceDeferred = false;
            state.IsMotionIssuanceResumeReady = false;
        }

        return new StableConvergenceCleanup(
            postureRequestCancellation,
            deadlineCancellation,
            playbackTicket,
            operation.Key,
            operation.Plan,
            reason,
            requestStanding,
            operation.Key.TargetGeneration);
    }

    /// <summary>
    /// Runs the out-of-lock half of a consumed convergence. It cancels the captured request,
    /// deadline and playback, then hands Standing recovery to the transfer path or resumes the
    /// desired posture itself.
    /// </summary>
    private void ExecuteStableConvergenceCleanup(
        CharacterRendererTarget target,
        StableConvergenceCleanup cleanup)
    {
        // Accepts the null that ConsumeStableConvergenceLocked returns for an operation that is no
        // longer active.
        if (cleanup is null)
        {
            return;
        }

        CancelPendingRequest(cleanup.PostureRequestCancellation);
        CancelPendingRequest(cleanup.DeadlineCancellation);
        CancelPlayback(cleanup.PlaybackTicket);
        var standingRecoveryTransferred = cleanup.RequestStanding
            && TryTransferStandingRecovery(
                target,
                new StableStandingRecoverySource(cleanup.Key),
                MapStandingRecoveryReason(cleanup.Reason));
        // Observers are told about the abort before any fallback resume is started.
        NotifyStableConvergenceAborted(target, cleanup);
        // The resume runs only when Standing was requested and no transfer took it over, so
        // Standing recovery is not started twice.
        if (cleanup.RequestStanding && !standingRecoveryTransferred)
        {
            StartTracked(() => ResumeDesiredPostureOrBaseAsync(
                target,
                cleanup.TargetGeneration));
        }
    }

    /// <summary>
    /// Each subscriber is called separately from the captured delegate's invocation list, so one
    /// subscriber throwing does not skip the rest.
    /// </summary>
    private void NotifyStableConvergenceCommitted(
        CharacterRendererTarget target,
        StableConvergenceCommitNotification notification)
    {
        var handler = StableConvergenceCommitted;
        if (handler is null)
        {
            return;
        }

        foreach (var subscriber in handler.GetInvocationList())
        {
            try
            {
                ((Action<CharacterRendererTarget, StableConvergenceKey, StableConvergencePlan>)
                        subscriber)(
                    target,
                    notification.Key,
                    notification.Plan);
            }
            catch (Exception)
            {
                // Committed state is authoritative. A malformed observer is a
                // programmer fault, not grounds to report a live renderer/thread
                // failure or to tear down the physical renderer generation.
            }
        }
    }

    /// <summary>
    /// Uses the same per-subscriber isolation as the commit notification, passing the abort reason
    /// as well.
    /// </summary>
    private void NotifyStableConvergenceAborted(
        CharacterRendererTarget target,
        StableConvergenceCleanup cleanup)
    {
        var handler = StableConvergenceAborted;
        if (handler is null)
        {
            return;
        }

        foreach (var subscriber in handler.GetInvocationList())
        {
            try
            {
                ((Action<CharacterRendererTarget, StableConvergenceKey, StableConvergencePlan,
                        StableConvergenceAbortReason>)subscriber)(
                    target,
                    cleanup.Key,
                    cleanup.Plan,
                    cleanup.Reason);
            }
            catch (Exception)
            {
                // Cleanup observers are compatibility projections and must
                // not prevent the orchestrator from honoring its standing
                // lifecycle contract.
            }
        }
    }

    private static bool HasNewerSuccessorIntent(
        TargetState state,
        PostureSuccessorTransaction transaction)
    {
        // Strictly greater, so an intent with the same revision does not count as newer.
        return state.MotionIntentRevision > transaction.Intent.MotionIntentRevision;
    }

    /// <summary>
    /// Takes the deadline source out of the transaction and returns it, leaving null behind so a
    /// second detach returns nothing. A null transaction also returns null.
    /// </summary>
    private static CancellationTokenSource? DetachSuccessorDeadlineLocked(
        PostureSuccessorTransaction? transaction)
    {
        if (transaction is null)
        {
            return null;
        }

        var cancellation = transaction.DeadlineCancellation;
        transaction.DeadlineCancellation = null;
        return cancellation;
    }

}
