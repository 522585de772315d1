/*
 * Starts a motion for a renderer target and then moves that playback from pending to playing.
 * PlayDefinitionAsync checks the target's state under _gate and captures its generation, owner
 * lease and committed grounding. It then releases the lock to resolve and start the motion
 * asynchronously, and checks the state again under the lock before it records an ActivePlayback;
 * if the playback is no longer wanted, it cancels the handle. Renderer start and termination
 * callbacks, plus ObservePlayback for handles that settled early, lead to CommitPlaybackPlaying or
 * HandlePlaybackEndedCoreAsync. Each commit changes the per-target TargetState under _gate, and
 * runs its notifications, deadline cancellation and watchdogs after the lock is released.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Taldevan.Desktop.Features.Motion.Services;

public sealed partial class BodyMotionOrchestrator : IDisposable, IAsyncDisposable, IDragCompletionMotionPort, IStableConvergenceMotionPort, INativeWindowLandingPresentationMotionPort, IGroundingOperationCorrelationSource
{
    /// <summary>
    /// Returns Stale whenever the target, its generation, its pending priority motion, its
    /// transition request or its successor transaction stops matching the caller's expectation,
    /// either before or during the awaits. When the target is current but no playable candidate
    /// resolves, it returns Active carrying a Rejected start attempt with an asset-unavailable
    /// reason.
    /// </summary>
    private async Task<MotionPlayAttempt> PlayDefinitionAsync(
        CharacterRendererTarget target,
        MotionStateDefinition definition,
        long? expectedGeneration = null,
        long postureTransitionRequestId = 0,
        CancellationToken cancellationToken = default,
        PostureSuccessorTransaction? postureSuccessor = null,
        MotionArbitrationRequest? arbitrationRequest = null,
        PendingPriorityMotion? pendingPriorityMotion = null)
    {
        // These three values are captured inside the first lock, so the asynchronous resolve and
        // start work from one consistent view of the target state.
        RendererOwnerLease ownerLease;
        long generation;
        CommittedGroundingSnapshot frozenSource;
        lock (_gate)
        {
            var state = GetState(target);
            if (!state.IsActive || state.OwnerLease is not { } leaseForPlayback)
            {
                return MotionPlayAttempt.Stale("Motion target is inactive.");
            }
            // Deferred issuance is bypassed only when the successor drains the target's own active
            // stable convergence, which must be the same object and must already report
            // SuccessorStarted; every other deferred request is stale.
            var drainingSuccessorBase = postureSuccessor?.StableConvergence is { } deferredConvergence
                && ReferenceEquals(state.ActiveStableConvergence, deferredConvergence)
                && deferredConvergence.SuccessorStarted;
            if (state.IsMotionIssuanceDeferred && !drainingSuccessorBase)
            {
                return MotionPlayAttempt.Stale("Motion issuance is deferred.");
            }
            // A null expectedGeneration means the caller does not pin a generation, so no check is
            // made.
            if (expectedGeneration is { } expected && state.Generation != expected)
            {
                return MotionPlayAttempt.Stale("Motion target generation changed.");
            }
            if (pendingPriorityMotion is not null
                && !IsSamePendingPriorityMotion(state.PendingPriorityMotion, pendingPriorityMotion))
            {
                return MotionPlayAttempt.Stale("Priority motion operation changed.");
            }
            // Only Transition definitions must match the current posture transition request id;
            // the other kinds skip this check.
            if (definition.Kind == MotionPlaybackRequestKind.Transition
                && state.PostureTransitionRequestId != postureTransitionRequestId)
            {
                return MotionPlayAttempt.Stale("Posture transition request changed.");
            }
            if (postureSuccessor is not null && !IsCurrentPostureSuccessor(state, postureSuccessor))
            {
                return MotionPlayAttempt.Stale("Posture successor transaction changed.");
            }
            generation = state.Generation;
            ownerLease = leaseForPlayback;
            frozenSource = state.CommittedGrounding;
        }

        // The linked token cancels when either the caller's token or the orchestrator's lifetime
        // token cancels, so disposal also abandons work that is in flight.
        using var operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetimeCancellation.Token);
        var operationToken = operationCancellation.Token;
        MotionPlaybackResolution resolution;
        try
        {
            var motionRequest = new MotionPlaybackRequest(definition.Kind, definition.Key);
            // A successor's reserved base offset takes precedence over the committed grounding
            // offset that was captured under the lock.
            var offsetMeters = postureSuccessor?.ReservedBase?.ResolvedOffsetMeters ?? frozenSource.ResolvedOffsetMeters;
            // A successor that carries a preview issuance token uses the overload that takes the
            // token; every other request uses the plain overload.
            resolution = postureSuccessor?.PreviewIssuanceToken is { } transitionToken
                ? await _playback.ResolveSnapshotAsync(ownerLease, motionRequest, offsetMeters, transitionToken, operationToken).ConfigureAwait(false)
                : await _playback.ResolveSnapshotAsync(ownerLease, motionRequest, offsetMeters, operationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (operationToken.IsCancellationRequested)
        {
            // The filter swallows only cancellation from the linked token; an
            // OperationCanceledException raised for any other token propagates to the caller.
            return MotionPlayAttempt.Stale("Motion playback request was superseded.");
        }
        // The resolver can report the issuance as superseded without throwing, and this is treated
        // the same as a cancellation.
        if (resolution.IssuanceStale)
        {
            return MotionPlayAttempt.Stale("Motion playback issuance was superseded.");
        }
        var resolvedRequest = resolution.Request;
        // A null request that is not stale means the target is still current but nothing can be
        // played, so the result is reported as Active rather than Stale.
        if (resolvedRequest is null)
        {
            return MotionPlayAttempt.Active(MotionPlaybackStartAttempt.Rejected(
                MotionPlaybackStartAttemptStatus.Unavailable,
                resolution.FailureMessage ?? "再生可能なモーション候補がありません。",
                MotionPlaybackFailureCategory.AssetUnavailable,
                MotionPlaybackQueueFailureReason.AssetUnavailable), generation, false);
        }
        MotionPlaybackStartAttempt attempt;
        try
        {
            // The start runs outside the lock, so the target state can change while it runs and is
            // checked again below.
            attempt = await _rendererMotionPlayer.StartAsync(
                resolvedRequest,
                operationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (operationToken.IsCancellationRequested)
        {
            return MotionPlayAttempt.Stale("Motion playback request was superseded.");
        }

        var retired = false;
        // This default reason also covers a changed generation or owner lease, not only
        // deactivation.
        var retireReason = "Motion target was deactivated.";
        ActivePlayback? createdPlayback = null;
        // The checks run in order and the first one that matches sets retireReason; a current,
        // uncancelled attempt that has no Handle records nothing and still returns Active.
        lock (_gate)
        {
            var state = GetState(target);
            if (!state.IsActive || state.Generation != generation || state.OwnerLease != ownerLease)
            {
                retired = true;
            }
            else if (operationToken.IsCancellationRequested)
            {
                retired = true;
                retireReason = "Motion playback request was superseded.";
            }
            else if (postureSuccessor is not null && !IsCurrentPostureSuccessor(state, postureSuccessor))
            {
                retired = true;
                retireReason = "Posture successor transaction changed.";
            }
            else if (attempt.Queued && IsPlaybackRequestSuperseded(
                state,
                definition,
                postureTransitionRequestId,
                arbitrationRequest,
                pendingPriorityMotion))
            {
                // Only attempts that the renderer queued are tested for supersession, because a
                // higher-priority intent may have arrived while the start was waiting.
                retired = true;
                retireReason = "Motion playback request was superseded by a higher-priority intent.";
            }
            else if (attempt.Handle is { } handle)
            {
                // Role: any successor gives SuccessorTransition, an Ordinary kind gives
                // OrdinaryBase, and every other kind gives NonBase. The base snapshot is the
                // successor's reserved base if there is one, otherwise the resolved base snapshot.
                var playback = new ActivePlayback(
                    handle,
                    definition.Key,
                    definition.Kind,
                    definition.Priority,
                    definition.TargetPosture,
                    generation,
                    postureTransitionRequestId,
                    resolvedRequest.Snapshot,
                    frozenSource,
                    postureSuccessor?.ReservedBase ?? resolvedRequest.BaseSnapshot,
                    postureSuccessor is not null
                        ? ActivePlaybackRole.SuccessorTransition
                        : definition.Kind == MotionPlaybackRequestKind.Ordinary
                            ? ActivePlaybackRole.OrdinaryBase
                            : ActivePlaybackRole.NonBase,
                    ActivePlaybackPhase.PendingPlaying,
                    null,
                    postureSuccessor);
                // The successor records the handle's ticket, and CommitPlaybackPlaying later
                // compares that ticket with the playback's ticket before it commits.
                if (postureSuccessor is not null)
                {
                    postureSuccessor.Phase = PostureSuccessorPhase.TransitionLoading;
                    postureSuccessor.ExpectedTicket = handle.Ticket;
                }
                // Non-ordinary playbacks end any active base transaction and, below, clear the
                // waiting timestamps that control special waiting motions.
                if (definition.Kind != MotionPlaybackRequestKind.Ordinary)
                {
                    state.ActiveBaseTransaction = null;
                }
                state.CurrentPlayback = playback;
                // A Temporary playback is also tracked separately, and CommitPlaybackPlaying
                // matches it later by PlaybackId.
                if (definition.Kind == MotionPlaybackRequestKind.Temporary)
                {
                    state.ActiveTemporary = playback;
                }
                if (definition.Kind != MotionPlaybackRequestKind.Ordinary)
                {
                    state.WaitingSince = null;
                    state.NextSpecialWaitingAt = null;
                }
                createdPlayback = playback;
            }
        }
        if (retired)
        {
            // A retired attempt cancels its handle, if it has one, so the renderer does not keep
            // playing a motion the orchestrator no longer tracks.
            attempt.Handle?.Cancel();
            return MotionPlayAttempt.StaleAfterQueue(attempt, retireReason, generation, true);
        }
        if (createdPlayback is not null)
        {
            // This runs after the lock because the renderer may have started or finished the
            // handle before the playback was recorded, in which case the callbacks would have
            // found no matching CurrentPlayback.
            ObservePlayback(target, createdPlayback);
        }
        return MotionPlayAttempt.Active(attempt, generation, true);
    }

    /// <summary>
    /// Replays start and termination that completed before the playback was registered. The two
    /// checks are independent, so one call can commit the playing state and then schedule the end
    /// handling; a duplicate start commit is harmless because CommitPlaybackPlaying requires the
    /// PendingPlaying phase.
    /// </summary>
    private void ObservePlayback(CharacterRendererTarget target, ActivePlayback playback)
    {
        if (playback.Handle.Started.IsCompletedSuccessfully
            && playback.Handle.Started.Result is
            {
                Status: MotionStartStatus.Started,
                Receipt: { } receipt
            })
        {
            CommitPlaybackPlaying(target, playback.Handle, receipt);
        }
        if (playback.Handle.Completion.IsCompletedSuccessfully)
        {
            OnRendererMotionPlaybackTerminated(playback.Handle, playback.Handle.Completion.Result);
        }
    }

    /// <summary>
    /// The target comes from the handle's owner lease, not from the caller, so the callback needs
    /// only the handle.
    /// </summary>
    private void OnRendererMotionPlaybackStarted(
        MotionPlaybackHandle handle,
        MotionPlaybackReceipt receipt)
    {
        CommitPlaybackPlaying(handle.OwnerLease.Target, handle, receipt);
    }

    /// <summary>
    /// Ignores termination of any handle that is not the target's current playback. Only the
    /// identity check runs under the lock; the end handling is queued through StartTracked, and any
    /// terminal status other than Completed or Failed is mapped to Canceled.
    /// </summary>
    private void OnRendererMotionPlaybackTerminated(
        MotionPlaybackHandle handle,
        MotionPlaybackTerminalResult terminal)
    {
        ActivePlayback? playback;
        lock (_gate)
        {
            var state = GetState(handle.OwnerLease.Target);
            playback = state.CurrentPlayback;
            if (playback is null || !ReferenceEquals(playback.Handle, handle))
            {
                return;
            }
        }

        StartTracked(() => HandlePlaybackEndedCoreAsync(
            handle.OwnerLease.Target,
            playback,
            terminal.Status switch
            {
                MotionPlaybackTerminalStatus.Completed => MotionPlaybackState.Completed,
                MotionPlaybackTerminalStatus.Failed => MotionPlaybackState.Failed,
                _ => MotionPlaybackState.Canceled
            },
            terminal.FailureReason,
            terminal.FailureCategory));
    }

    private void CommitPlaybackPlaying(
        CharacterRendererTarget target,
        MotionPlaybackHandle expectedHandle,
        MotionPlaybackReceipt receipt)
    {
        // In debug builds a receipt for a different playback fails the assertion; in release
        // builds the commit is skipped without effect.
        if (!string.Equals(expectedHandle.PlaybackId, receipt.PlaybackId, StringComparison.Ordinal))
        {
            Debug.Assert(false, $"Playback receipt {receipt.PlaybackId} does not match expected playback {expectedHandle.PlaybackId}.");
            return;
        }
        var presentationRevisionHighWater = receipt.PresentationRevisionHighWater;
        // These locals carry side effects out of the lock, so cancellation, watchdog arming and
        // handler callbacks never run while _gate is held.
        CancellationTokenSource? pendingRequestToDispose = null;
        PostureSuccessorTransaction? transitionSuccessor = null;
        MotionPlaybackTicket? transitionTicket = null;
        SuccessorBaseCommitEffects? successorCommitEffects = null;
        NativeWindowLandingPresentationPending? nativeWindowLandingPresentationPending = null;

        lock (_gate)
        {
            var state = GetState(target);
            var playback = state.CurrentPlayback;
            // The commit proceeds only for the current handle in the PendingPlaying phase with a
            // matching generation and id; once the phase moves on, repeated calls from
            // ObservePlayback and the callback do nothing.
            if (!state.IsActive
                || playback is null
                || !ReferenceEquals(playback.Handle, expectedHandle)
                || playback.Generation != state.Generation
                || playback.Phase != ActivePlaybackPhase.PendingPlaying
                || !string.Equals(playback.PlaybackId, receipt.PlaybackId, StringComparison.Ordinal))
            {
                return;
            }
            var successor = playback.PostureSuccessor;
            if (successor is not null)
            {
                // A successor-owned playback also needs its transaction to be current, its ticket
                // to match, and the successor phase that fits its role (TransitionLoading or
                // BaseLoading).
                if (!IsCurrentPostureSuccessor(state, successor)
                    || successor.ExpectedTicket != playback.Ticket
                    || (playback.Role == ActivePlaybackRole.SuccessorTransition
                        && successor.Phase != PostureSuccessorPhase.TransitionLoading)
                    || (playback.Role == ActivePlaybackRole.SuccessorBase
                        && successor.Phase != PostureSuccessorPhase.BaseLoading))
                {
                    return;
                }
                // A successor bound to a drag completion commits only while that same drag
                // completion is still active on the target.
                if (successor.DragCompletion is { } expectedSuccessorDragCompletion
                    && !ReferenceEquals(state.ActiveDragCompletion, expectedSuccessorDragCompletion))
                {
                    return;
                }
            }
            // A successor base that lands into Sitting and needs a native presentation receipt is
            // parked in PresentationPending; committed grounding and posture stay unchanged until
            // the receipt arrives.
            if (playback.Role == ActivePlaybackRole.SuccessorBase
                && successor is not null
                && RequiresNativeWindowLandingPresentationReceipt(target, successor))
            {
                pendingRequestToDispose = DetachSuccessorDeadlineLocked(successor);
                nativeWindowLandingPresentationPending = CreateNativeWindowLandingPresentationPending(
                    target,
                    playback,
                    successor,
                    presentationRevisionHighWater);
                successor.Phase = PostureSuccessorPhase.PresentationPending;
                successor.PresentationPending = nativeWindowLandingPresentationPending;
                // Playbacks are records, so the phase change replaces CurrentPlayback with a copy
                // rather than changing the tracked instance in place.
                state.CurrentPlayback = playback with
                {
                    Phase = ActivePlaybackPhase.PresentationPending,
                    Receipt = receipt
                };
            }
            else
            {
                var committedPlayback = playback with
                {
                    Phase = ActivePlaybackPhase.Playing,
                    Receipt = receipt
                };
                // Grounding is built from the pre-conversion playback, so a successor base still
                // takes the base-role branch in CreateCommittedGroundingSnapshot.
                state.CommittedGrounding = CreateCommittedGroundingSnapshot(playback);
                var convertedSuccessorBase = playback.Role == ActivePlaybackRole.SuccessorBase;
                // Once committed, a successor base continues as an ordinary base and no longer
                // references its successor transaction.
                if (convertedSuccessorBase)
                {
                    committedPlayback = committedPlayback with
                    {
                        Role = ActivePlaybackRole.OrdinaryBase,
                        PostureSuccessor = null
                    };
                }
                state.CurrentPlayback = committedPlayback;
                // The original role is tested, so a converted successor base is not scheduled
                // here; CommitSuccessorBaseLocked schedules special waiting for that case.
                if (playback.Role == ActivePlaybackRole.OrdinaryBase)
                {
                    EnsureSpecialWaitingScheduleLocked(state, restart: false);
                }
                // The successor's deadline source is detached here and cancelled after the lock
                // through CancelPendingRequest.
                if (playback.PostureSuccessor is { } ownedSuccessor)
                {
                    pendingRequestToDispose = DetachSuccessorDeadlineLocked(ownedSuccessor);
                    if (playback.Role == ActivePlaybackRole.SuccessorTransition)
                    {
                        // A transition that is playing gets a completion watchdog, armed after the
                        // lock with TransitionCompletionTimeout.
                        ownedSuccessor.Phase = PostureSuccessorPhase.TransitionPlaying;
                        ownedSuccessor.TransitionWasPlaying = true;
                        transitionSuccessor = ownedSuccessor;
                        transitionTicket = playback.Ticket;
                    }
                    else if (playback.Role == ActivePlaybackRole.SuccessorBase)
                    {
                        successorCommitEffects = CommitSuccessorBaseLocked(target, state, playback, ownedSuccessor);
                    }
                }
                var completedBaseTransaction = playback.BaseTransaction;
                // The base transaction is cleared only if it is still the target's active
                // transaction, matched by id, so a newer transaction is left alone.
                if (completedBaseTransaction is not null
                    && state.ActiveBaseTransaction?.TransactionId == completedBaseTransaction.TransactionId)
                {
                    ClearBaseTransactionLocked(state, completedBaseTransaction);
                }
                // ActiveTemporary still points at the old record, so it is matched by PlaybackId
                // and replaced with the committed copy.
                if (state.ActiveTemporary?.PlaybackId == playback.PlaybackId)
                {
                    state.ActiveTemporary = committedPlayback;
                }
            }
        }
        // After the lock: the deadline is cancelled first, then the watchdog is armed, then
        // presentation-pending handlers run, and last the successor commit is dispatched.
        CancelPendingRequest(pendingRequestToDispose);
        if (transitionSuccessor is not null && transitionTicket is not null)
        {
            ArmSuccessorWatchdog(
                target,
                transitionSuccessor,
                transitionTicket,
                PostureSuccessorPhase.TransitionPlaying,
                TransitionCompletionTimeout);
        }
        if (nativeWindowLandingPresentationPending is not null)
        {
            NotifyNativeWindowLandingPresentationPending(nativeWindowLandingPresentationPending);
        }
        if (successorCommitEffects is not null)
        {
            DispatchSuccessorBaseCommit(target, successorCommitEffects);
        }
    }

    /// <summary>
    /// A receipt is needed only for a Sitting successor that carries a LandingPlan drag completion
    /// or a StableLandingPlan convergence, and only if the policy asks for it. Without a policy the
    /// answer is false; if the policy throws, the failure is reported in debug builds and the
    /// method falls back to requiring the receipt.
    /// </summary>
    private bool RequiresNativeWindowLandingPresentationReceipt(
        CharacterRendererTarget target,
        PostureSuccessorTransaction successor)
    {
        if (successor.TargetPosture != MotionPosture.Sitting
            || (successor.DragCompletion?.Plan as LandingPlan is null
                && successor.StableConvergence?.Plan as StableLandingPlan is null))
        {
            return false;
        }
        try
        {
            return _nativeWindowLandingPresentationPolicy?.RequiresNativeWindowLandingPresentationReceipt(target) ?? false;
        }
        catch (Exception exception)
        {
            Debug.Fail($"Native landing presentation requirement provider failed: {exception}");
            return _nativeWindowLandingPresentationPolicy is not null;
        }
    }

    /// <summary>
    /// A drag completion landing takes precedence when both operations are present, and only that
    /// operation's key is filled in. A negative high-water is clamped, so -3 becomes 0. The method
    /// throws when neither landing plan exists, which the Sitting-and-plan check in
    /// RequiresNativeWindowLandingPresentationReceipt rules out on the commit path.
    /// </summary>
    private static NativeWindowLandingPresentationPending CreateNativeWindowLandingPresentationPending(
        CharacterRendererTarget target,
        ActivePlayback playback,
        PostureSuccessorTransaction successor,
        long presentationRevisionHighWater)
    {
        if (successor.DragCompletion?.Plan as LandingPlan is not null)
        {
            var operation = successor.DragCompletion;
            return new NativeWindowLandingPresentationPending(
                target,
                playback.Generation,
                operation.Key,
                null,
                playback.PlaybackId,
                Math.Max(0, presentationRevisionHighWater));
        }
        if (successor.StableConvergence?.Plan as StableLandingPlan is not null)
        {
            var operation = successor.StableConvergence;
            return new NativeWindowLandingPresentationPending(
                target,
                playback.Generation,
                null,
                operation.Key,
                playback.PlaybackId,
                Math.Max(0, presentationRevisionHighWater));
        }
        throw new InvalidOperationException("Only a retained landing operation can await a native presentation receipt.");
    }

    /// <summary>
    /// Confirms that a pending presentation still belongs to the current successor base in
    /// PresentationPending, with the same generation, playback id, pending object and ticket. Both
    /// outputs are null whenever it returns false.
    /// </summary>
    private static bool TryGetCurrentNativeWindowLandingPresentationLocked(
        TargetState state,
        NativeWindowLandingPresentationPending pending,
        out ActivePlayback? playback,
        out PostureSuccessorTransaction? successor)
    {
        playback = null;
        successor = null;
        if (!state.IsActive
            || state.Generation != pending.TargetGeneration
            || state.CurrentPlayback is not { Role: ActivePlaybackRole.SuccessorBase, Phase: ActivePlaybackPhase.PresentationPending } currentPlayback
            || currentPlayback.PostureSuccessor is not { } currentSuccessor
            || currentPlayback.Generation != pending.TargetGeneration
            || !string.Equals(currentPlayback.PlaybackId, pending.PlaybackId, StringComparison.Ordinal)
            || currentSuccessor.Phase != PostureSuccessorPhase.PresentationPending
            || currentSuccessor.PresentationPending != pending
            || !IsCurrentPostureSuccessor(state, currentSuccessor)
            || currentSuccessor.ExpectedTicket != currentPlayback.Ticket)
        {
            return false;
        }

        // The drag key is checked first; its operation must still be the target's active drag
        // completion with the same key and a LandingPlan.
        if (pending.DragCompletionKey is { } dragCompletionKey)
        {
            if (currentSuccessor.DragCompletion is not { } drag
                || !ReferenceEquals(state.ActiveDragCompletion, drag)
                || drag.Key != dragCompletionKey
                || drag.Plan as LandingPlan is null)
            {
                return false;
            }
        }
        else if (pending.StableConvergenceKey is { } stableConvergenceKey)
        {
            if (currentSuccessor.StableConvergence is not { } convergence
                || !ReferenceEquals(state.ActiveStableConvergence, convergence)
                || convergence.Key != stableConvergenceKey
                || convergence.Plan as StableLandingPlan is null)
            {
                return false;
            }
        }
        else
        {
            // A pending entry that has neither key cannot be matched to any landing operation.
            return false;
        }

        playback = currentPlayback;
        successor = currentSuccessor;
        return true;
    }

    /// <summary>
    /// Base roles that have a BaseSnapshot commit a Playing snapshot that pairs that base with the
    /// offset from the playback's own snapshot. NonBase inherits the grounding that was frozen when
    /// playback was requested. Any base role without a BaseSnapshot throws.
    /// </summary>
    private static CommittedGroundingSnapshot CreateCommittedGroundingSnapshot(ActivePlayback playback)
    {
        return playback.Role switch
        {
            ActivePlaybackRole.OrdinaryBase or ActivePlaybackRole.SuccessorBase when playback.BaseSnapshot is not null =>
                CommittedGroundingSnapshot.Playing(
                    playback.PlaybackId,
                    playback.BaseSnapshot,
                    playback.Snapshot.GroundingProfile.ResolvedOffsetMeters,
                    playback.Generation),
            ActivePlaybackRole.SuccessorTransition when playback.BaseSnapshot is not null =>
                CommittedGroundingSnapshot.Playing(
                    playback.PlaybackId,
                    playback.BaseSnapshot,
                    playback.Snapshot.GroundingProfile.ResolvedOffsetMeters,
                    playback.Generation),
            ActivePlaybackRole.NonBase => CommittedGroundingSnapshot.CommitInherited(
                playback.PlaybackId,
                playback.FrozenSource,
                playback.Generation),
            _ => throw new InvalidOperationException("Active playback role is missing its immutable grounding context.")
        };
    }

    /// <summary>
    /// Must be called with _gate held. It clears the drag completion and its physical-drag tagging,
    /// or the stable convergence, only when that same object is still active on the target, then
    /// marks the successor Committed and applies the posture change. It returns the notifications
    /// for DispatchSuccessorBaseCommit to send after the lock is released.
    /// </summary>
    private SuccessorBaseCommitEffects CommitSuccessorBaseLocked(
        CharacterRendererTarget target,
        TargetState state,
        ActivePlayback playback,
        PostureSuccessorTransaction successor)
    {
        DragCompletionCommitNotification? dragCompletionCommit = null;
        StableConvergenceCommitNotification? stableConvergenceCommit = null;
        if (successor.DragCompletion is { } dragCompletion && ReferenceEquals(state.ActiveDragCompletion, dragCompletion)
            && dragCompletion.Plan is { } dragCompletionPlan)
        {
            dragCompletion.RetainedDragPlaybackTicket = null;
            state.ActiveDragCompletion = null;
            state.TaggedPhysicalDragSession = null;
            state.TaggedPhysicalDragPhase = PhysicalDragPhase.Inactive;
            state.RetiredPhysicalDragSessionId = null;
            dragCompletionCommit = new DragCompletionCommitNotification(dragCompletion.Key, dragCompletionPlan);
        }
        if (successor.StableConvergence is { } stableConvergence
            && ReferenceEquals(state.ActiveStableConvergence, stableConvergence)
            && stableConvergence.Plan is { } stableConvergencePlan)
        {
            state.ActiveStableConvergence = null;
            // Issuance deferral is lifted only when no model recovery and no motion-source
            // activation is still pending, because either may still need issuance held.
            if (state.PendingModelRecovery is null && state.PendingMotionSourceActivation is null)
            {
                state.IsMotionIssuanceDeferred = false;
                state.IsMotionIssuanceResumeReady = false;
            }
            stableConvergenceCommit = new StableConvergenceCommitNotification(
                stableConvergence.Key,
                stableConvergencePlan);
        }
        successor.Phase = PostureSuccessorPhase.Committed;
        successor.PresentationPending = null;
        state.ActivePostureSuccessor = null;
        if (playback.BaseTransaction is { } committedBase
            && state.ActiveBaseTransaction?.TransactionId == committedBase.TransactionId)
        {
            ClearBaseTransactionLocked(state, committedBase);
        }
        state.FailedPostureSuccessorIntent = null;
        // The transition target is reset only if it still names this successor's posture, so a
        // newer target that was set meanwhile survives.
        if (state.TransitionTarget == successor.TargetPosture)
        {
            state.TransitionTarget = MotionPosture.Unspecified;
        }
        // A posture change is queued under the lock and dispatched later; special waiting is
        // rescheduled in either case but restarted only when the posture actually changed.
        var postureChanged = state.CurrentPosture != successor.TargetPosture;
        if (postureChanged)
        {
            state.CurrentPosture = successor.TargetPosture;
            EnqueuePostureChangedLocked(target, successor.TargetPosture);
        }
        EnsureSpecialWaitingScheduleLocked(state, restart: postureChanged);
        return new SuccessorBaseCommitEffects(
            successor,
            dragCompletionCommit,
            stableConvergenceCommit,
            postureChanged);
    }

    private void DispatchSuccessorBaseCommit(
        CharacterRendererTarget target,
        SuccessorBaseCommitEffects effects)
    {
        // An owned posture dispatch is attempted only when a landing commit is announced with a
        // real posture change and TryBeginPostureChangeDispatch succeeds.
        var dispatchingOwnedChange = (effects.DragCompletionCommit is not null || effects.StableConvergenceCommit is not null)
            && effects.PostureChanged
            && TryBeginPostureChangeDispatch();
        try
        {
            if (effects.DragCompletionCommit is not null)
            {
                NotifyDragCompletionCommitted(target, effects.DragCompletionCommit);
            }
            if (effects.StableConvergenceCommit is not null)
            {
                NotifyStableConvergenceCommitted(target, effects.StableConvergenceCommit);
            }
        }
        finally
        {
            try
            {
                if (dispatchingOwnedChange)
                {
                    // The flag is cleared before the call.
                    dispatchingOwnedChange = false;
                    DispatchOwnedPostureChanges();
                }
                else if (effects.PostureChanged)
                {
                    // Without an owned dispatch, a changed posture still goes through the general
                    // dispatch path.
                    DispatchPostureChanges();
                }
            }
            finally
            {
                // The nested finally blocks make sure the post-commit convergence is always
                // scheduled, even if a notification or a posture dispatch throws.
                StartTracked(() => ConvergeAfterSuccessorCommitAsync(target, effects.Successor));
            }
        }
    }

    /// <summary>
    /// The event is read once into a local, and each handler runs in its own try block, so one
    /// failing handler does not stop the others from being notified.
    /// </summary>
    private void NotifyNativeWindowLandingPresentationPending(
        NativeWindowLandingPresentationPending pending)
    {
        var handlers = NativeWindowLandingPresentationPending;
        if (handlers is null)
        {
            return;
        }
        foreach (Action<NativeWindowLandingPresentationPending> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(pending);
            }
            catch (Exception exception)
            {
                Debug.Fail($"Native landing presentation pending handler failed: {exception}");
            }
        }
    }

}
