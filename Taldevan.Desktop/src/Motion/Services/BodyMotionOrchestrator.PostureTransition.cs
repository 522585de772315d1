/*
 * Drives a character target from its current posture to its desired posture through a posture
 * successor transaction. The transaction optionally plays a transition clip, then issues a base
 * motion for the destination posture. TryStartPostureTransition checks and records the transaction
 * under _gate, then starts PlayPostureTransitionAsync. That method reserves a base candidate,
 * plays or skips the transition, and then hands off to PlayReservedSuccessorBaseAsync, which falls
 * back through lower candidate tiers when a start fails. Every step re-checks under _gate that the
 * transaction is still the target's active successor and in the expected phase, because aborts,
 * watchdog timeouts, drag completions and stable convergences can replace it between awaits. For
 * the Preview target a renderer issuance token is also re-checked; a stale token defers the work
 * to preview issuance recovery instead of marking the intent as failed.
 */
using System.Diagnostics;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using Taldevan.Shared.DesktopUnity;

namespace Taldevan.Desktop.Features.Motion.Services;

public sealed partial class BodyMotionOrchestrator
    : IDisposable,
        IAsyncDisposable,
        IDragCompletionMotionPort,
        IStableConvergenceMotionPort,
        INativeWindowLandingPresentationMotionPort,
        IGroundingOperationCorrelationSource
{
    /// <summary>
    /// Returns true only when a transaction was installed and its playback task started; each false
    /// return leaves the state unchanged, except for the pending preview recovery armed when no
    /// issuance could be captured. _gate is taken three times because the renderer issuance check
    /// runs outside the lock, so eligibility and the owner lease are checked again before anything
    /// is written.
    /// </summary>
    private bool TryStartPostureTransition(
        CharacterRendererTarget target,
        long? expectedGeneration = null,
        RendererNormalMotionIssuanceToken? expectedPreviewIssuance = null)
    {
        RendererOwnerLease ownerLease;
        MotionPosture destinationPosture;
        MotionStateDefinition definition;
        PostureSuccessorTransaction transaction;
        CancellationTokenSource cancellation;
        RendererNormalMotionIssuanceToken? previewIssuance;

        lock (_gate)
        {
            var state = GetState(target);
            if (!CanStartPostureTransitionLocked(state, expectedGeneration)
                || state.OwnerLease is not { } lease)
            {
                return false;
            }

            ownerLease = lease;
        }

        // Desktop transactions carry no issuance token, and IsCurrentPostureSuccessorIssuance
        // treats a missing token as always current.
        previewIssuance = null;
        if (target == CharacterRendererTarget.Preview)
        {
            // A caller-supplied token is accepted only if it belongs to the same owner lease and
            // the renderer still reports it current; otherwise a fresh token is captured for the
            // lease.
            var preflightIssuanceCaptured = expectedPreviewIssuance is
                {
                    OwnerLease: var ownerLeaseValue,
                } expectedIssuance
                ? ownerLeaseValue == ownerLease
                    && _renderer.IsCurrentNormalMotionIssuance(expectedIssuance)
                : _renderer.TryCaptureNormalMotionIssuance(ownerLease, out expectedIssuance);

            if (!preflightIssuanceCaptured)
            {
                // Recovery is armed only if the target is still eligible under the same lease, so
                // a target that changed meanwhile is not sent into preview recovery. The seeding
                // call runs after the lock is released.
                var pendingForCurrentPreview = false;
                lock (_gate)
                {
                    var current = GetState(target);
                    if (CanStartPostureTransitionLocked(current, expectedGeneration)
                        && current.OwnerLease is { } currentOwner
                        && currentOwner == ownerLease)
                    {
                        EnsurePendingPreviewIssuanceRecoveryLocked(current, ownerLease);
                        pendingForCurrentPreview = true;
                    }
                }

                if (pendingForCurrentPreview)
                {
                    SeedCurrentPreviewIssuanceRecovery(ownerLease);
                }
                return false;
            }

            previewIssuance = expectedIssuance;
        }

        lock (_gate)
        {
            var state = GetState(target);
            if (!CanStartPostureTransitionLocked(state, expectedGeneration)
                || state.OwnerLease != ownerLease)
            {
                return false;
            }

            // An intent that already failed for the same generation, revision and posture is not
            // retried. For example, after (generation 3, revision 7, Sitting) aborts, further
            // calls return false until the revision or generation changes.
            destinationPosture = state.DesiredPosture;
            var intent = new PostureSuccessorIntent(
                state.Generation,
                state.MotionIntentRevision,
                destinationPosture);
            if (state.FailedPostureSuccessorIntent == intent)
            {
                return false;
            }
            // PostureTransitionRequestId is passed as the request id when the transition
            // definition is played, while NextPostureSuccessorId becomes the transaction id that
            // AbortPostureSuccessor matches against CurrentPlayback.
            var transactionId = ++state.PostureTransitionRequestId;
            var plan = _postureMotionPlanner.Plan(
                state.CurrentPosture,
                destinationPosture,
                state.Activity);
            // The last plan entry is the destination base. With two or more entries the first one
            // is played as the transition; with one entry TransitionDefinition stays null and the
            // successor goes straight to the base.
            definition = plan[^1];
            var nextTransactionId = ++state.NextPostureSuccessorId;
            transaction = new(
                nextTransactionId,
                state.Generation,
                transactionId,
                state.CurrentPosture,
                destinationPosture,
                definition,
                intent,
                ownerLease,
                previewIssuance)
            {
                TransitionDefinition = plan.Count > 1 ? plan[0] : null,
            };
            // Setting TransitionTarget away from Unspecified is what makes
            // CanStartPostureTransitionLocked refuse a second transaction until this one clears
            // it.
            cancellation = new();
            state.PostureTransitionCancellation = cancellation;
            state.TransitionTarget = destinationPosture;
            state.ActivePostureSuccessor = transaction;
        }

        StartTracked(() => PlayPostureTransitionAsync(
            target,
            transaction,
            cancellation));
        return true;
    }

    /// <summary>
    /// Must be called with _gate held. An existing playback blocks a new transaction only if it is
    /// a Transition, or if its priority is 50 or more and it is not a BaseState. For example, a
    /// priority-40 one-shot or a priority-60 BaseState allows a start, but a priority-60 one-shot
    /// does not.
    /// </summary>
    private static bool CanStartPostureTransitionLocked(
        TargetState state,
        long? expectedGeneration)
    {
        return state.IsActive
            && !state.IsMotionIssuanceDeferred
            && state.OwnerLease is not null
            && (expectedGeneration is null || state.Generation == expectedGeneration.Value)
            && !state.IsDragActive
            && state.ActiveDragCompletion is null
            && state.CurrentPosture != state.DesiredPosture
            && state.TransitionTarget == MotionPosture.Unspecified
            && state.CurrentPlayback?.Kind is not MotionPlaybackRequestKind.Transition
            && (state.CurrentPlayback is not { } playback
                || (int)playback.Priority < 50
                || playback.Kind == MotionPlaybackRequestKind.BaseState);
    }

    /// <summary>
    /// Runs the whole successor for one transaction. It is also entered through
    /// ExecutePostureSuccessorAsync for successors installed by drag completion or stable
    /// convergence, which may already carry a ReservedBase.
    /// </summary>
    private async Task PlayPostureTransitionAsync(
        CharacterRendererTarget target,
        PostureSuccessorTransaction transaction,
        CancellationTokenSource cancellation)
    {
        try
        {
            var reservedBase = transaction.ReservedBase
                ?? await ResolveFirstSuccessorBaseAsync(
                    target,
                    transaction,
                    cancellation.Token).ConfigureAwait(false);
            // No tier produced a base, or the transaction stopped being current while resolving. A
            // stale preview token is sent to recovery; any other case aborts and records the
            // intent as failed.
            if (reservedBase is null)
            {
                if (DeferPostureSuccessorForStalePreviewIssuance(target, transaction))
                {
                    return;
                }
                AbortPostureSuccessor(target, transaction);
                return;
            }

            // Without a transition definition, the reserved base is issued at once, provided the
            // transaction has not been committed or aborted meanwhile.
            if (transaction.TransitionDefinition is not { } transitionDefinition)
            {
                if (TryPrepareSuccessorBaseIssue(target, transaction))
                {
                    await PlayReservedSuccessorBaseAsync(
                        target,
                        transaction,
                        reservedBase).ConfigureAwait(false);
                }
                return;
            }

            var attempt = await PlayDefinitionAsync(
                target,
                transitionDefinition,
                transaction.Generation,
                transaction.PostureTransitionRequestId,
                cancellation.Token,
                transaction,
                new MotionArbitrationRequest(
                    MotionArbitrationIntent.Transition,
                    transitionDefinition.Priority),
                null).ConfigureAwait(false);
            // A queued transition ticket from a stale preview issuance is cancelled before the
            // successor is deferred.
            if (DeferPostureSuccessorForStalePreviewIssuance(
                    target,
                    transaction,
                    attempt.Result.Handle?.Ticket))
            {
                return;
            }

            if (attempt.IsStale)
            {
                AbortPostureSuccessor(target, transaction);
                return;
            }

            // The transition is now playing and the transaction stays installed. The base is then
            // issued later, for example by the watchdog's TransitionWatchdogFallback path in
            // HandleSuccessorWatchdogElapsedAsync.
            if (attempt.Result.Handle is not null)
            {
                return;
            }

            // A transition that has no resolvable candidate, or whose asset is missing, is skipped
            // rather than treated as failure, so the posture still reaches its destination base.
            // Any other failure aborts.
            if (!attempt.CandidateResolved
                || attempt.Result.FailureCategory is
                    MotionPlaybackFailureCategory.AssetUnavailable)
            {
                if (TryPrepareSuccessorBaseIssue(target, transaction))
                {
                    await PlayReservedSuccessorBaseAsync(
                        target,
                        transaction,
                        reservedBase).ConfigureAwait(false);
                }
                return;
            }

            AbortPostureSuccessor(target, transaction);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            AbortPostureSuccessor(target, transaction);
        }
        catch (Exception)
        {
            if (!DeferPostureSuccessorForStalePreviewIssuance(target, transaction))
            {
                AbortPostureSuccessor(target, transaction);
            }
        }
        finally
        {
            // The field is cleared only if it still holds this source, so a newer transaction's
            // source installed meanwhile is left alone. The source is disposed after the lock is
            // released.
            lock (_gate)
            {
                var state = GetState(target);
                if (ReferenceEquals(state.PostureTransitionCancellation, cancellation))
                {
                    state.PostureTransitionCancellation = null;
                }
            }

            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Walks candidate tiers starting at RequestedCharacter and returns the first snapshot that
    /// resolves and is stored as the reservation. It returns null if every tier yields nothing or
    /// if the preview token goes stale before or after any await.
    /// </summary>
    private async Task<BaseGroundingSnapshot?> ResolveFirstSuccessorBaseAsync(
        CharacterRendererTarget target,
        PostureSuccessorTransaction transaction,
        CancellationToken cancellationToken)
    {
        foreach (var candidateTier in EnumerateBaseCandidateTiers(
            BaseMotionCandidateTier.RequestedCharacter))
        {
            if (!IsCurrentPostureSuccessorIssuance(transaction))
            {
                return null;
            }
            // Preview transactions resolve through the overload that takes the issuance token;
            // desktop ones use the overload without it.
            var resolved = transaction.PreviewIssuanceToken is { } previewIssuance
                ? await _playback.ResolveBaseCandidateSnapshotAsync(
                    transaction.OwnerLease,
                    transaction.DestinationBaseDefinition.Key,
                    candidateTier,
                    previewIssuance,
                    cancellationToken).ConfigureAwait(false)
                : await _playback.ResolveBaseCandidateSnapshotAsync(
                    transaction.OwnerLease,
                    transaction.DestinationBaseDefinition.Key,
                    candidateTier,
                    cancellationToken).ConfigureAwait(false);
            if (!IsCurrentPostureSuccessorIssuance(transaction))
            {
                return null;
            }
            if (resolved is not null)
            {
                lock (_gate)
                {
                    // The reservation is stored only while the transaction is current and still in
                    // ReservingBase. Otherwise a late resolution could overwrite a base
                    // that a fallback or an abort has already moved past.
                    if (!IsCurrentPostureSuccessor(GetState(target), transaction)
                        || transaction.Phase !=
                            PostureSuccessorPhase.ReservingBase)
                    {
                        return null;
                    }

                    transaction.ReservedBase = resolved;
                    return resolved;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns false when another transaction has replaced this one on the target, or when this one
    /// is already Committed or Aborted.
    /// </summary>
    private bool TryPrepareSuccessorBaseIssue(
        CharacterRendererTarget target,
        PostureSuccessorTransaction transaction)
    {
        lock (_gate)
        {
            // Every phase except Committed and Aborted may move to BaseIssuing, including a
            // watchdog fallback. ExpectedTicket is cleared so that a ticket left from the
            // transition cannot match later checks.
            if (!IsCurrentPostureSuccessor(GetState(target), transaction)
                || transaction.Phase is
                    PostureSuccessorPhase.Committed
                    or PostureSuccessorPhase.Aborted)
            {
                return false;
            }

            transaction.Phase = PostureSuccessorPhase.BaseIssuing;
            transaction.ExpectedTicket = null;
            return true;
        }
    }

    /// <summary>
    /// Issues the reserved base and publishes it as the target's current playback.
    /// PlayReservedSuccessorBaseAsync is reached from the first reservation, the watchdog fallback
    /// and tier fallback, and always needs the transaction to be in BaseIssuing first.
    /// </summary>
    private async Task PlayReservedSuccessorBaseAsync(
        CharacterRendererTarget target,
        PostureSuccessorTransaction transaction,
        BaseGroundingSnapshot reservedBase)
    {
        CommittedGroundingSnapshot frozenSource;
        lock (_gate)
        {
            var state = GetState(target);
            // The reference check rejects a call made with a base that a later fallback has
            // already replaced on the transaction.
            if (!IsCurrentPostureSuccessor(state, transaction)
                || transaction.Phase != PostureSuccessorPhase.BaseIssuing
                || !ReferenceEquals(transaction.ReservedBase, reservedBase))
            {
                return;
            }
            // The committed grounding is read under the same lock as the phase check and stored on
            // the published playback as its frozen source.
            frozenSource = state.CommittedGrounding;
        }

        if (!IsCurrentPostureSuccessorIssuance(transaction))
        {
            DeferPostureSuccessorForStalePreviewIssuance(target, transaction);
            return;
        }

        // Only the desktop target uses the reserved grounding profile. Preview playback always starts
        // uncalibrated.
        var playbackSnapshot = target == CharacterRendererTarget.Desktop
            ? reservedBase.PlaybackSnapshot
            : new MotionPlaybackSnapshot(
                reservedBase.Assignment,
                MotionGroundingProfile.Uncalibrated);
        // The start is bound to the orchestrator lifetime token, not to the transaction's
        // cancellation source, so cancelling that source does not cancel a base start already in
        // flight.
        var startOutcome = await _rendererMotionPlayer.StartAsync(
            transaction.OwnerLease,
            playbackSnapshot,
            transaction.PreviewIssuanceToken,
            _lifetimeCancellation.Token).ConfigureAwait(false);
        if (DeferPostureSuccessorForStalePreviewIssuance(
                target,
                transaction,
                startOutcome.Handle?.Ticket))
        {
            return;
        }

        if (startOutcome.Handle is not { } ticket)
        {
            // When the failure category allows fallback and a lower tier exists, the phase moves
            // to FallbackResolving before resolving again. This is the only phase
            // ResolveAndPlayNextSuccessorBaseAsync accepts, so a concurrent abort wins.
            if (CanAdvanceBaseFallback(startOutcome.FailureCategory, null)
                && TryGetNextBaseCandidateTier(reservedBase.Tier, out var nextTier))
            {
                lock (_gate)
                {
                    if (!IsCurrentPostureSuccessor(GetState(target), transaction)
                        || transaction.Phase != PostureSuccessorPhase.BaseIssuing)
                    {
                        return;
                    }

                    transaction.Phase = PostureSuccessorPhase.FallbackResolving;
                    transaction.ExpectedTicket = null;
                }

                await ResolveAndPlayNextSuccessorBaseAsync(
                    target,
                    transaction,
                    nextTier).ConfigureAwait(false);
                return;
            }

            AbortPostureSuccessor(target, transaction);
            return;
        }

        // The playback is published only if the transaction is still current and in BaseIssuing.
        // Moving it to BaseLoading with ExpectedTicket set lets later ticket checks, such as the
        // watchdog's, match this start.
        var publishOwnedIfAdvanced = false;
        ActivePlayback? publishedPlayback = null;
        lock (_gate)
        {
            var state = GetState(target);
            publishOwnedIfAdvanced = IsCurrentPostureSuccessor(state, transaction)
                && transaction.Phase == PostureSuccessorPhase.BaseIssuing;
            if (publishOwnedIfAdvanced)
            {
                transaction.Phase = PostureSuccessorPhase.BaseLoading;
                transaction.ExpectedTicket = ticket.Ticket;
                state.ActiveBaseTransaction = null;
                publishedPlayback = new ActivePlayback(
                    ticket,
                    transaction.DestinationBaseDefinition.Key,
                    MotionPlaybackRequestKind.BaseState,
                    transaction.DestinationBaseDefinition.Priority,
                    transaction.TargetPosture,
                    transaction.Generation,
                    transaction.PostureTransitionRequestId,
                    playbackSnapshot,
                    frozenSource,
                    reservedBase,
                    ActivePlaybackRole.SuccessorBase,
                    ActivePlaybackPhase.PendingPlaying,
                    null,
                    PostureSuccessor: transaction);
                state.CurrentPlayback = publishedPlayback;
            }
        }

        // Nobody owns a started ticket once the transaction has moved on, so it is cancelled here
        // rather than left running.
        if (!publishOwnedIfAdvanced)
        {
            ticket.Cancel();
            return;
        }

        // Observation starts outside the lock, after the playback is visible in state.
        ObservePlayback(target, publishedPlayback!);
    }

    /// <summary>
    /// Resolves from startingTier downward and issues the first snapshot found. Exhausting the
    /// tiers aborts the transaction, while a stale preview token defers it instead.
    /// </summary>
    private async Task ResolveAndPlayNextSuccessorBaseAsync(
        CharacterRendererTarget target,
        PostureSuccessorTransaction transaction,
        BaseMotionCandidateTier startingTier)
    {
        foreach (var candidateTier in EnumerateBaseCandidateTiers(startingTier))
        {
            if (!IsCurrentPostureSuccessorIssuance(transaction))
            {
                DeferPostureSuccessorForStalePreviewIssuance(target, transaction);
                return;
            }
            var resolved = transaction.PreviewIssuanceToken is { } previewIssuance
                ? await _playback.ResolveBaseCandidateSnapshotAsync(
                    transaction.OwnerLease,
                    transaction.DestinationBaseDefinition.Key,
                    candidateTier,
                    previewIssuance,
                    _lifetimeCancellation.Token).ConfigureAwait(false)
                : await _playback.ResolveBaseCandidateSnapshotAsync(
                    transaction.OwnerLease,
                    transaction.DestinationBaseDefinition.Key,
                    candidateTier,
                    _lifetimeCancellation.Token).ConfigureAwait(false);
            if (!IsCurrentPostureSuccessorIssuance(transaction))
            {
                DeferPostureSuccessorForStalePreviewIssuance(target, transaction);
                return;
            }
            if (resolved is not null)
            {
                lock (_gate)
                {
                    if (!IsCurrentPostureSuccessor(GetState(target), transaction)
                        || transaction.Phase != PostureSuccessorPhase.FallbackResolving)
                    {
                        return;
                    }

                    // The new reservation and BaseIssuing are set together under the lock so that
                    // PlayReservedSuccessorBaseAsync passes both its phase check and its reference
                    // check.
                    transaction.ReservedBase = resolved;
                    transaction.Phase = PostureSuccessorPhase.BaseIssuing;
                }

                await PlayReservedSuccessorBaseAsync(
                    target,
                    transaction,
                    resolved).ConfigureAwait(false);
                return;
            }
        }
        AbortPostureSuccessor(target, transaction);
    }

    /// <summary>
    /// Arms a timeout for one ticket in one phase. The call does nothing unless the transaction is
    /// current, in expectedPhase, and expecting exactly that ticket.
    /// </summary>
    private void ArmSuccessorWatchdog(
        CharacterRendererTarget target,
        PostureSuccessorTransaction transaction,
        MotionPlaybackTicket ticket,
        PostureSuccessorPhase expectedPhase,
        TimeSpan timeout)
    {
        CancellationTokenSource? deadline;
        CancellationTokenSource? previousDeadline;
        lock (_gate)
        {
            if (!IsCurrentPostureSuccessor(GetState(target), transaction)
                || transaction.Phase != expectedPhase
                || transaction.ExpectedTicket != ticket)
            {
                return;
            }

            // Only one deadline is kept per transaction. The previous one is detached under the
            // lock and cancelled after it, which makes its watchdog end quietly.
            previousDeadline = DetachSuccessorDeadlineLocked(transaction);
            deadline = new();
            transaction.DeadlineCancellation = deadline;
        }

        CancelPendingRequest(previousDeadline);
        StartTracked(() => RunSuccessorWatchdogAsync(
            target,
            transaction,
            ticket,
            expectedPhase,
            timeout,
            deadline));
    }

    /// <summary>
    /// Cancelling the deadline before the delay ends is the normal disarm path and is swallowed.
    /// The source is disposed here, since this task is its last user.
    /// </summary>
    private async Task RunSuccessorWatchdogAsync(
        CharacterRendererTarget target,
        PostureSuccessorTransaction transaction,
        MotionPlaybackTicket ticket,
        PostureSuccessorPhase expectedPhase,
        TimeSpan timeout,
        CancellationTokenSource deadline)
    {
        try
        {
            await _watchdogScheduler.DelayAsync(timeout, deadline.Token)
                .ConfigureAwait(false);
            await HandleSuccessorWatchdogElapsedAsync(
                target,
                transaction,
                ticket,
                expectedPhase,
                deadline).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested)
        {
        }
        finally
        {
            deadline.Dispose();
        }
    }

    /// <summary>
    /// Acts only if nothing moved since arming: same transaction, phase, ticket and deadline
    /// instance. A watchdog whose deadline was replaced finds a different DeadlineCancellation and
    /// returns.
    /// </summary>
    private async Task HandleSuccessorWatchdogElapsedAsync(
        CharacterRendererTarget target,
        PostureSuccessorTransaction transaction,
        MotionPlaybackTicket ticket,
        PostureSuccessorPhase expectedPhase,
        CancellationTokenSource deadline)
    {
        var resumeBase = false;
        var resumeNewerBase = false;
        DragCompletionCleanup? dragCleanup = null;
        StableConvergenceCleanup? stableConvergenceCleanup = null;
        lock (_gate)
        {
            var state = GetState(target);
            if (!IsCurrentPostureSuccessor(state, transaction)
                || transaction.Phase != expectedPhase
                || !ReferenceEquals(transaction.DeadlineCancellation, deadline)
                || transaction.ExpectedTicket != ticket)
            {
                return;
            }

            transaction.DeadlineCancellation = null;
            // A transition that runs too long is not a failure. The transaction is marked
            // TransitionWatchdogFallback and continues to its reserved base below, since
            // TryPrepareSuccessorBaseIssue accepts that phase.
            if (expectedPhase == PostureSuccessorPhase.TransitionPlaying)
            {
                transaction.Phase = PostureSuccessorPhase.TransitionWatchdogFallback;
                resumeBase = true;
            }
            else if (transaction.StableConvergence is { } stableConvergence)
            {
                stableConvergenceCleanup = ConsumeStableConvergenceLocked(
                    state,
                    stableConvergence,
                    StableConvergenceAbortReason.Failed);
            }
            else if (transaction.DragCompletion is { } completion)
            {
                dragCleanup = ConsumeDragCompletionLocked(
                    state,
                    completion,
                    DragCompletionAbortReason.ReleaseFailed);
            }
            else
            {
                transaction.Phase = PostureSuccessorPhase.Aborted;
                resumeNewerBase = HasNewerSuccessorIntent(state, transaction);
                state.ActivePostureSuccessor = null;
                state.FailedPostureSuccessorIntent = transaction.Intent;
                if (state.TransitionTarget == transaction.TargetPosture)
                {
                    state.TransitionTarget = MotionPosture.Unspecified;
                }
            }

            // When a drag cleanup exists, ExecuteDragCompletionCleanup runs with cancelPlayback
            // set, and the current playback is left for it to handle.
            if (dragCleanup is null
                && state.CurrentPlayback?.Ticket == ticket)
            {
                state.CurrentPlayback = null;
            }
        }

        if (dragCleanup is not null)
        {
            ExecuteDragCompletionCleanup(
                target,
                dragCleanup,
                cancelPlayback: true);
        }
        else if (stableConvergenceCleanup is not null)
        {
            ExecuteStableConvergenceCleanup(target, stableConvergenceCleanup);
        }
        else
        {
            CancelPlayback(ticket);
        }

        // The base is resumed only after a transition timeout, and only if a base was reserved and
        // the transaction has not since been committed or aborted.
        if (resumeBase
            && transaction.ReservedBase is { } reservedBase
            && TryPrepareSuccessorBaseIssue(target, transaction))
        {
            await PlayReservedSuccessorBaseAsync(
                target,
                transaction,
                reservedBase).ConfigureAwait(false);
            return;
        }

        // After a plain abort, a newer desired intent, if HasNewerSuccessorIntent reports one, is
        // resumed for the same generation.
        if (resumeNewerBase)
        {
            await ResumeDesiredPostureOrBaseAsync(
                target,
                transaction.Generation,
                null).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Ends the transaction only while it is still the target's active successor, so repeated or
    /// late aborts do nothing. A successor owned by a stable convergence or drag completion is
    /// handed to that owner's cleanup instead of being marked Aborted here.
    /// </summary>
    private void AbortPostureSuccessor(
        CharacterRendererTarget target,
        PostureSuccessorTransaction transaction)
    {
        CancellationTokenSource? deadline = null;
        DragCompletionCleanup? dragCleanup = null;
        StableConvergenceCleanup? stableConvergenceCleanup = null;
        var resumeNewerBase = false;
        lock (_gate)
        {
            var state = GetState(target);
            if (!IsCurrentPostureSuccessor(state, transaction))
            {
                return;
            }

            if (transaction.StableConvergence is { } stableConvergence)
            {
                stableConvergenceCleanup = ConsumeStableConvergenceLocked(
                    state,
                    stableConvergence,
                    StableConvergenceAbortReason.Failed);
            }
            else if (transaction.DragCompletion is { } completion)
            {
                dragCleanup = ConsumeDragCompletionLocked(
                    state,
                    completion,
                    DragCompletionAbortReason.ReleaseFailed);
            }
            else
            {
                transaction.Phase = PostureSuccessorPhase.Aborted;
                deadline = DetachSuccessorDeadlineLocked(transaction);
                resumeNewerBase = HasNewerSuccessorIntent(state, transaction);
                state.ActivePostureSuccessor = null;
                // Recording the failed intent stops TryStartPostureTransition from immediately
                // restarting the same intent. DeferPostureSuccessorForStalePreviewIssuance clears
                // it again when the cause was only a stale preview token.
                state.FailedPostureSuccessorIntent = transaction.Intent;
                if (state.TransitionTarget == transaction.TargetPosture)
                {
                    state.TransitionTarget = MotionPosture.Unspecified;
                }
                // Playback is cleared only when it belongs to this transaction id, so playback
                // from another source is kept.
                if (state.CurrentPlayback?.PostureSuccessor?.TransactionId
                    == transaction.TransactionId)
                {
                    state.CurrentPlayback = null;
                }
            }
        }

        // Cleanup and deadline cancellation run outside the lock, and both cleanup calls are made
        // whether or not the lock produced a cleanup value.
        ExecuteDragCompletionCleanup(
            target,
            dragCleanup,
            cancelPlayback: true);
        ExecuteStableConvergenceCleanup(target, stableConvergenceCleanup);
        CancelPendingRequest(deadline);

        if (resumeNewerBase)
        {
            // The resume runs as a tracked background task rather than being awaited, because this
            // method is synchronous.
            StartTracked(() => ResumeDesiredPostureOrBaseAsync(
                target,
                transaction.Generation,
                null));
        }
    }

    /// <summary>
    /// True for desktop transactions, which have no token, and for preview transactions whose token
    /// the renderer still reports as current.
    /// </summary>
    private bool IsCurrentPostureSuccessorIssuance(
        PostureSuccessorTransaction transaction)
    {
        return transaction.PreviewIssuanceToken is not { } previewIssuance
            || _renderer.IsCurrentNormalMotionIssuance(previewIssuance);
    }

    /// <summary>
    /// Returns true when the preview token went stale and the transaction was handed to recovery.
    /// Callers then return without aborting again. Desktop transactions and current tokens return
    /// false.
    /// </summary>
    private bool DeferPostureSuccessorForStalePreviewIssuance(
        CharacterRendererTarget target,
        PostureSuccessorTransaction transaction,
        MotionPlaybackTicket? queuedTicket = null)
    {
        if (transaction.PreviewIssuanceToken is not { } previewIssuance
            || _renderer.IsCurrentNormalMotionIssuance(previewIssuance))
        {
            return false;
        }

        CancelPlayback(queuedTicket);
        AbortPostureSuccessor(target, transaction);

        // Recovery is armed only while the target still has the same lease and generation and no
        // other successor. The failed intent that the abort just recorded is removed, so the same
        // posture can be tried again once the preview issuance recovers.
        var pendingForCurrentPreview = false;
        lock (_gate)
        {
            var state = GetState(target);
            if (state.IsActive
                && state.OwnerLease == transaction.OwnerLease
                && state.Generation == transaction.Generation
                && state.ActivePostureSuccessor is null)
            {
                if (state.FailedPostureSuccessorIntent == transaction.Intent)
                {
                    state.FailedPostureSuccessorIntent = null;
                }
                EnsurePendingPreviewIssuanceRecoveryLocked(state, transaction.OwnerLease);
                pendingForCurrentPreview = true;
            }
        }

        if (pendingForCurrentPreview)
        {
            SeedCurrentPreviewIssuanceRecovery(transaction.OwnerLease);
        }
        return true;
    }

    /// <summary>
    /// Runs the posture successor that a drag completion or a stable convergence has just
    /// installed, with the cancellation source installed beside it. Nothing runs when either has
    /// already been taken off the target.
    /// </summary>
    private Task ExecutePostureSuccessorAsync(CharacterRendererTarget target)
    {
        PostureSuccessorTransaction? transaction;
        CancellationTokenSource? cancellation;
        lock (_gate)
        {
            var state = GetState(target);
            transaction = state.ActivePostureSuccessor;
            cancellation = state.PostureTransitionCancellation;
        }

        // Both values are read in one locked step, and playback starts only when both are present.
        return transaction is null || cancellation is null
            ? Task.CompletedTask
            : PlayPostureTransitionAsync(target, transaction, cancellation);
    }
}
