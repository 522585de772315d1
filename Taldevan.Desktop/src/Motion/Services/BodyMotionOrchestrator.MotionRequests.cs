/*
 * Handles motion requests for each renderer target: aborting a pending motion-source activation,
 * deactivating a target, activity signals, posture requests, priority reactions, drag start and
 * end, and shutdown. Each method reads and changes the target's state under _gate and collects
 * cancellation sources and playback to stop. It then cancels them and starts tracked async work
 * only after the lock is released. Bumping Generation, PostureTransitionRequestId and the revision
 * counters makes async work that captured older values see that it has been superseded.
 * IsMotionIssuanceDeferred and IsMotionIssuanceResumeReady hold motion back until
 * ResumeDeferredMotionIssuanceIfAvailable clears both.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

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
    /// Aborts the pending activation only if its id matches, in two locked phases. The first phase
    /// snapshots the operation. The second phase runs after asking the renderer whether the lease
    /// is still current, and clears the operation only if it is unchanged. Returns false when there
    /// is no matching activation or it was replaced in between.
    /// </summary>
    internal bool AbortMotionSourceActivation(
        CharacterRendererTarget target,
        RendererMotionSourceActivationId activationId)
    {
        long generation;
        RendererOwnerLease ownerLease;
        RendererModelRecoveryActivation? recoveryActivation;
        bool ownsNormalMotionSuspension;
        lock (_gate)
        {
            var state = GetState(target);
            var operation = state.PendingMotionSourceActivation;
            if (operation is null || operation.ActivationId != activationId)
                return false;

            generation = operation.Generation;
            ownerLease = operation.OwnerLease;
            recoveryActivation = operation.ModelRecovery;
            ownsNormalMotionSuspension = operation.OwnsNormalMotionSuspension;
        }

        // This renderer query runs outside _gate, so the second lock must check the snapshot again
        // before acting on the answer.
        var ownsRenderer = _renderer.IsCurrentOwnerLease(ownerLease);
        lock (_gate)
        {
            var state = GetState(target);
            // Every snapshot field is compared. If another call cleared or replaced the activation
            // between the two locks, this abort changes nothing.
            if (state.PendingMotionSourceActivation is null ||
                state.PendingMotionSourceActivation.ActivationId != activationId ||
                state.PendingMotionSourceActivation.OwnerLease != ownerLease ||
                state.PendingMotionSourceActivation.ModelRecovery != recoveryActivation ||
                state.PendingMotionSourceActivation.OwnsNormalMotionSuspension !=
                ownsNormalMotionSuspension)
            {
                return false;
            }

            state.PendingMotionSourceActivation = null;
            // When a model recovery is attached, the target becomes inactive and deferred and
            // loses its lease, and the method returns true at once without dispatching posture
            // changes or resuming.
            if (recoveryActivation is not null)
            {
                state.IsActive = false;
                state.IsMotionIssuanceDeferred = true;
                state.IsMotionIssuanceResumeReady = false;
                state.OwnerLease = null;
                state.PendingPreviewIssuanceRecovery = null;
            }
            else
            {
                // The target stays active only if shutdown has not begun and the renderer still
                // owns the lease. An active target stays deferred, so only the resume step further
                // down can lift it. Example: ownsRenderer false gives IsActive false, deferred
                // false and OwnerLease null.
                state.IsActive = !_stopping && ownsRenderer;
                state.IsMotionIssuanceDeferred = state.IsActive;
                state.IsMotionIssuanceResumeReady = false;
                state.OwnerLease = state.IsActive ? ownerLease : null;
                // Only an active Preview target keeps a pending preview issuance recovery for this
                // lease; every other case drops it.
                if (target == CharacterRendererTarget.Preview && state.IsActive)
                {
                    EnsurePendingPreviewIssuanceRecoveryLocked(state, ownerLease);
                }
                else
                {
                    state.PendingPreviewIssuanceRecovery = null;
                }
            }
        }

        if (recoveryActivation is not null)
            return true;

        // A failure in DispatchPostureChanges is held back so the resume-ready marking and resume
        // below still run; it is rethrown at the end.
        Exception? failure = null;
        try { DispatchPostureChanges(); }
        catch (Exception exception) { failure = exception; }
        lock (_gate)
        {
            var state = GetState(target);
            // Resume-ready is marked only if no deactivation or lease change happened meanwhile.
            // DeactivateTarget bumps Generation and clears OwnerLease, so either change blocks the
            // marking.
            if (state.IsActive &&
                state.Generation == generation &&
                state.OwnerLease == ownerLease &&
                state.IsMotionIssuanceDeferred)
            {
                state.IsMotionIssuanceResumeReady = true;
            }
        }

        // If the activation held a normal-motion suspension, the renderer must first report that
        // it resumed it. Without a suspension, the deferred issuance is resumed directly.
        if (!ownsNormalMotionSuspension || _renderer.ResumeNormalMotionIssuance(ownerLease))
        {
            ResumeDeferredMotionIssuanceIfAvailable(target, ownerLease);
        }
        if (failure is not null) throw failure;
        return true;
    }

    /// <summary>
    /// Aborts stable convergence, chooses a lease to clean up, takes a normal-motion suspension
    /// when none is held yet, and resets all motion state to inactive Standing. It then cancels
    /// tokens and playback outside the lock.
    /// </summary>
    public void DeactivateTarget(CharacterRendererTarget target)
    {
        AbortCurrentStableConvergence(
            target,
            StableConvergenceAbortReason.Deactivated);
        var state = GetState(target);
        RendererOwnerLease? suspensionOwnerLease, activationSuspensionOwnerLease, authoritativeOwnerLease;
        lock (_gate)
        {
            suspensionOwnerLease = state.DeactivationSuspensionOwnerLease;
            activationSuspensionOwnerLease =
                state.PendingMotionSourceActivation?.OwnsNormalMotionSuspension == true
                    ? state.PendingMotionSourceActivation.OwnerLease
                    : null;
            // The lease is chosen in this order: the target's own lease, then the pending model
            // recovery's, then the pending activation's. If all are null, it falls back to the
            // renderer's current lease for the target.
            authoritativeOwnerLease = state.OwnerLease ??
                state.PendingModelRecovery?.OwnerLease ??
                state.PendingMotionSourceActivation?.OwnerLease;
        }
        if (authoritativeOwnerLease is null &&
            _renderer.TryGetCurrentOwnerLease(target, out var currentOwnerLease))
        {
            authoritativeOwnerLease = currentOwnerLease;
        }
        var ownsNormalMotionSuspension = false;
        // A new suspension is taken only when neither an earlier deactivation nor the pending
        // activation already holds one, so one lease is not suspended twice by this path.
        if (suspensionOwnerLease is null &&
            activationSuspensionOwnerLease is null &&
            authoritativeOwnerLease is { } targetOwnerLease)
        {
            ownsNormalMotionSuspension = _renderer.SuspendNormalMotionIssuance(
                targetOwnerLease);
        }

        CancellationTokenSource? cancellation;
        CancellationTokenSource? priorityCancellation;
        CancellationTokenSource? successorDeadline;
        DragCompletionCleanup? dragCompletionCleanup;
        lock (_gate)
        {
            cancellation = state.PostureTransitionCancellation;
            priorityCancellation = state.PriorityMotionOperationOwner;
            dragCompletionCleanup = state.ActiveDragCompletion is { } activeDrop
                ? ConsumeDragCompletionLocked(
                    state,
                    activeDrop,
                    DragCompletionAbortReason.Deactivated)
                : null;
            // When a drag completion was consumed, the posture transition token is not cancelled
            // here.
            if (dragCompletionCleanup is not null) cancellation = null;
            successorDeadline = DetachSuccessorDeadlineLocked(state.ActivePostureSuccessor);
            // Bumping these counters makes in-flight work that captured the old values stale. For
            // example, the Generation check in AbortMotionSourceActivation will no longer match.
            state.Generation++;
            state.PostureTransitionRequestId++;
            state.MotionIntentRevision++;
            state.PendingPriorityMotion = null;
            state.IsActive = false;
            state.IsMotionIssuanceDeferred = true;
            state.IsMotionIssuanceResumeReady = false;
            state.PendingModelRecovery = null;
            state.PendingMotionSourceActivation = null;
            state.PendingPreviewIssuanceRecovery = null;
            state.ActivePreviewCalibrationOverride = null;
            state.OwnerLease = null;
            // Keeps the existing suspension holder first, then the activation's. The newly taken
            // one is recorded only if SuspendNormalMotionIssuance returned true.
            state.DeactivationSuspensionOwnerLease = suspensionOwnerLease ??
                activationSuspensionOwnerLease ??
                (ownsNormalMotionSuspension ? authoritativeOwnerLease : null);
            // PostureIntentRevision moves only when the desired posture actually changes to
            // Standing.
            if (state.DesiredPosture != MotionPosture.Standing)
                state.PostureIntentRevision++;
            state.DesiredPosture = MotionPosture.Standing;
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
            state.RetiredPhysicalDragSessionId = null;
            // Grounding restarts from the initial snapshot, tagged with the new generation.
            state.CommittedGrounding = CommittedGroundingSnapshot.Initial(
                state.Generation);
            state.IsDragActive = false;
            state.PostureTransitionCancellation = null;
            state.PriorityMotionOperationOwner = null;
            state.TransitionTarget = MotionPosture.Unspecified;
            state.WaitingSince = null;
            state.NextSpecialWaitingAt = null;
        }
        // Cancellation runs after the lock is released, so callbacks triggered by cancellation do
        // not run while _gate is held.
        CancelPendingRequest(cancellation);
        CancelPendingRequest(priorityCancellation);
        CancelPendingRequest(successorDeadline);
        if (authoritativeOwnerLease is { } cleanupLease)
        {
            _rendererMotionPlayer.SupersedeForMotionSourceChange(cleanupLease);
        }
        // When the recorded deactivation suspension and the activation's suspension are the same
        // lease, the activation's suspension is resumed once here, and the deactivation record
        // kept above stays in place.
        if (suspensionOwnerLease is { } deactivationLease &&
            activationSuspensionOwnerLease is { } activationLease &&
            deactivationLease == activationLease)
        {
            _renderer.ResumeNormalMotionIssuance(activationLease);
        }
        CancelAllPlayback(target);
        ExecuteDragCompletionCleanup(
            target,
            dragCompletionCleanup,
            cancelPlayback: false);
    }

    /// <summary>
    /// Picks one activity by precedence: speaking, then listening, then working, else waiting.
    /// Example: isSpeaking false, isListening true, isWorking true gives Listening.
    /// </summary>
    public void SetSignals(
        CharacterRendererTarget target,
        bool isSpeaking,
        bool isListening,
        bool isWorking)
    {
        var activity = isSpeaking
            ? MotionActivity.Speaking
            : isListening
                ? MotionActivity.Listening
                : isWorking
                    ? MotionActivity.Working
                    : MotionActivity.Waiting;
        var state = GetState(target);
        var changed = false;
        lock (_gate)
        {
            // An unchanged activity returns early, so repeating the same signals does not restart
            // base motion or reset the waiting timers.
            if (state.Activity == activity)
                return;
            RearmMotionIntentLocked(state);
            state.Activity = activity;
            changed = true;
            if (activity == MotionActivity.Waiting)
            {
                // Entering Waiting stamps its start time and schedules the next special waiting
                // motion. Any other activity clears both.
                state.WaitingSince = DateTimeOffset.UtcNow;
                state.NextSpecialWaitingAt = ResolveNextSpecialWaiting(DateTimeOffset.UtcNow);
            }
            else
            {
                state.WaitingSince = null;
                state.NextSpecialWaitingAt = null;
            }
        }

        if (changed)
            StartTracked(() => PlayBaseAsync(target));
    }

    /// <summary>
    /// Records the normalized desired posture and may cancel a transition that is heading
    /// elsewhere. An inactive target with no pending activation ignores the request. With an
    /// activation pending, the posture is stored but no transition is started.
    /// </summary>
    public void RequestPosture(CharacterRendererTarget target, MotionPosture posture)
    {
        var state = GetState(target);
        CancellationTokenSource? cancellationToStop = null;
        CancellationTokenSource? detachedSuccessorDeadline = null;
        var isActivationPending = false;
        lock (_gate)
        {
            if (!state.IsActive)
            {
                if (state.PendingMotionSourceActivation is null) return;
                isActivationPending = true;
            }
            var normalized = NormalizePosture(posture);
            if (state.DesiredPosture != normalized)
            {
                RearmMotionIntentLocked(state);
                state.PostureIntentRevision++;
            }

            state.DesiredPosture = normalized;
            // An in-flight transition to a different target is cancelled only when no drag
            // completion or stable convergence is active, and any successor is still in
            // ReservingBase. Transition playback must also not be running. Otherwise the running
            // transition is left to finish.
            if (state.ActiveDragCompletion is null &&
                state.ActiveStableConvergence is null &&
                state.TransitionTarget != MotionPosture.Unspecified &&
                state.TransitionTarget != state.DesiredPosture &&
                (state.ActivePostureSuccessor is null ||
                    state.ActivePostureSuccessor.Phase == PostureSuccessorPhase.ReservingBase) &&
                state.CurrentPlayback?.Kind != MotionPlaybackRequestKind.Transition)
            {
                cancellationToStop = state.PostureTransitionCancellation;
                detachedSuccessorDeadline = DetachSuccessorDeadlineLocked(
                    state.ActivePostureSuccessor);
                state.PostureTransitionRequestId++;
                state.PostureTransitionCancellation = null;
                state.TransitionTarget = MotionPosture.Unspecified;
                state.ActivePostureSuccessor = null;
            }
        }

        CancelPendingRequest(cancellationToStop);
        CancelPendingRequest(detachedSuccessorDeadline);
        if (!isActivationPending)
            TryStartPostureTransition(target);
    }

    /// <summary>
    /// Resolves the success or failure motion for the current posture under the lock, then plays it
    /// asynchronously at that motion's own priority.
    /// </summary>
    public void TriggerWorkingResult(CharacterRendererTarget target, bool success)
    {
        var state = GetState(target);
        MotionStateDefinition definition;
        lock (_gate)
        {
            definition = MotionStateCatalog.Get(MotionStateCatalog.ResolveWorkingResult(
                state.CurrentPosture,
                success));
        }

        StartTracked(() => TryPlayPriorityAsync(
            target,
            definition,
            new MotionArbitrationRequest(
                MotionArbitrationIntent.WorkingResult,
                definition.Priority),
            null));
    }

    /// <summary>
    /// Resolves the angry motion for the current posture under the lock and plays it asynchronously
    /// as an Angry priority request.
    /// </summary>
    public void TriggerAngry(CharacterRendererTarget target)
    {
        var state = GetState(target);
        MotionStateDefinition definition;
        lock (_gate)
        {
            definition = MotionStateCatalog.Get(
                MotionStateCatalog.ResolveAngry(state.CurrentPosture));
        }

        StartTracked(() => TryPlayPriorityAsync(
            target,
            definition,
            new MotionArbitrationRequest(
                MotionArbitrationIntent.Angry,
                definition.Priority),
            null));
    }

    /// <summary>
    /// Chooses at random among the stand, hard and angry reactions that have a Spot assignment for
    /// this target. With none assigned, nothing plays. Example: if only hard and angry are
    /// assigned, _random.Next(2) picks between them.
    /// </summary>
    public void TriggerClickReaction(CharacterRendererTarget target)
    {
        var state = GetState(target);
        MotionStateDefinition definition;
        lock (_gate)
        {
            var stand = MotionStateCatalog.ResolveClickReaction(state.CurrentPosture, false);
            var hard = MotionStateCatalog.ResolveClickReaction(state.CurrentPosture, true);
            var angry = MotionStateCatalog.ResolveAngry(state.CurrentPosture);
            var available = new List<MotionStateKey>(3);
            if (_playback.HasAssignment(target, MotionPlaybackRequestKind.Spot, stand))
                available.Add(stand);
            if (_playback.HasAssignment(target, MotionPlaybackRequestKind.Spot, hard))
                available.Add(hard);
            if (_playback.HasAssignment(target, MotionPlaybackRequestKind.Spot, angry))
                available.Add(angry);

            if (available.Count == 0) return;
            var key = available[_random.Next(available.Count)];
            definition = MotionStateCatalog.Get(key);
            // The angry motion used as a click reaction runs at ClickReaction priority, not its
            // catalog priority.
            if (key == angry)
                definition = definition with { Priority = MotionEventPriority.ClickReaction };
        }

        StartTracked(() => TryPlayPriorityAsync(
            target,
            definition,
            new MotionArbitrationRequest(
                MotionArbitrationIntent.ClickReaction,
                definition.Priority),
            null));
    }

    public void SetDragActive(CharacterRendererTarget target, bool active)
    {
        // Drag motion applies only to the Desktop target.
        if (target != CharacterRendererTarget.Desktop) return;
        var state = GetState(target);
        // Releasing a drag cancels the drag's pending request and playback, then restarts the
        // desired posture or base motion.
        if (!active)
        {
            LogicalDragRelease release;
            lock (_gate)
                release = ReleaseLogicalDragLocked(state);
            CancelPendingRequest(release.PlaybackCancellation);
            CancelPlayback(release.Playback?.Ticket);
            StartTracked(() => ResumeDesiredPostureOrBaseAsync(target));
            return;
        }

        // Stable convergence is aborted before the active and deferred check, so it is aborted
        // even when the drag start is ignored.
        AbortCurrentStableConvergence(
            target,
            StableConvergenceAbortReason.ReDrag);
        DragCompletionCleanup? dragCompletionCleanup;
        CancellationTokenSource? cancellationToStop = null;
        ActivePlayback? playbackToStop = null;
        CancellationTokenSource? detachedSuccessorDeadline = null;
        CancellationTokenSource? dragPlaybackCancellation = null;
        CancellationTokenSource? replacedPriorityCancellation = null;
        MotionStateDefinition definition;
        lock (_gate)
        {
            // An inactive or deferred target ignores drag start.
            if (!state.IsActive || state.IsMotionIssuanceDeferred) return;
            dragCompletionCleanup = state.ActiveDragCompletion is { } activeDrop
                ? ConsumeDragCompletionLocked(
                    state,
                    activeDrop,
                    DragCompletionAbortReason.ReDrag)
                : null;
            state.IsDragActive = true;
            cancellationToStop = state.PostureTransitionCancellation;
            detachedSuccessorDeadline = DetachSuccessorDeadlineLocked(
                state.ActivePostureSuccessor);
            // A new token source becomes the priority motion owner for the drag playback. The
            // owner it replaces is cancelled only after the drag playback has been started.
            dragPlaybackCancellation = new CancellationTokenSource();
            replacedPriorityCancellation = ReplacePriorityMotionOperationOwnerLocked(
                state,
                dragPlaybackCancellation);
            state.PostureTransitionCancellation = null;
            state.PostureTransitionRequestId++;
            state.TransitionTarget = MotionPosture.Unspecified;
            state.ActivePostureSuccessor = null;
            var currentPlayback = state.CurrentPlayback;
            // Only transition playback, or playback carrying a posture successor, is stopped and
            // cleared. Any other current playback keeps running.
            playbackToStop = currentPlayback is not null &&
                (currentPlayback.Kind == MotionPlaybackRequestKind.Transition ||
                    currentPlayback.PostureSuccessor is not null)
                    ? state.CurrentPlayback
                    : null;
            if (playbackToStop is not null)
                state.CurrentPlayback = null;
            definition = MotionStateCatalog.Get(MotionStateCatalog.ResolveDrag(
                state.CurrentPosture));
        }

        ExecuteDragCompletionCleanup(target, dragCompletionCleanup, cancelPlayback: true);
        CancelPendingRequest(cancellationToStop);
        CancelPendingRequest(detachedSuccessorDeadline);
        CancelPlayback(playbackToStop?.Ticket);
        StartTracked(() => PlayDragAsync(
            target,
            definition,
            dragPlaybackCancellation!));
        CancelPendingRequest(replacedPriorityCancellation);
    }

    /// <summary>
    /// Blocks the caller until the asynchronous shutdown has completed.
    /// </summary>
    public void Dispose()
    {
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// The first call marks shutdown and wipes all state under the lock. It also gathers every
    /// cancellation source, using a set so a shared source is held once, and snapshots the tracked
    /// operations. Later calls return the same dispose task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        BodyMotionShutdown shutdown;
        Task shutdownTask;
        lock (_gate)
        {
            if (_disposeTask is not null)
                return new ValueTask(_disposeTask);

            _stopping = true;
            var cancellations = new HashSet<CancellationTokenSource>();
            foreach (var state in _states.Values)
            {
                if (state.PostureTransitionCancellation is { } cancellation)
                    cancellations.Add(cancellation);
                if (state.PriorityMotionOperationOwner is { } priorityOwner)
                    cancellations.Add(priorityOwner);
                if (DetachSuccessorDeadlineLocked(state.ActivePostureSuccessor) is { } deadline)
                    cancellations.Add(deadline);

                state.Generation++;
                state.PostureTransitionRequestId++;
                state.MotionIntentRevision++;
                state.PendingPriorityMotion = null;
                state.IsActive = false;
                state.IsMotionIssuanceDeferred = true;
                state.IsMotionIssuanceResumeReady = false;
                state.OwnerLease = null;
                state.DeactivationSuspensionOwnerLease = null;
                state.PendingModelRecovery = null;
                state.PendingMotionSourceActivation = null;
                state.PendingPreviewIssuanceRecovery = null;
                state.ActivePreviewCalibrationOverride = null;
                state.CurrentPlayback = null;
                state.ActiveTemporary = null;
                state.ActiveBaseTransaction = null;
                state.FailedMotionIntent = null;
                state.PreviewBaseMotionFailure = null;
                state.PreviewBaseMotionRetry = null;
                state.ActivePostureSuccessor = null;
                state.FailedPostureSuccessorIntent = null;
                state.ActiveDragCompletion = null;
                state.TaggedPhysicalDragSession = null;
                state.TaggedPhysicalDragPhase = PhysicalDragPhase.Inactive;
                state.RetiredPhysicalDragSessionId = null;
                state.IsDragActive = false;
                state.PostureTransitionCancellation = null;
                state.PriorityMotionOperationOwner = null;
                state.TransitionTarget = MotionPosture.Unspecified;
                state.WaitingSince = null;
                state.NextSpecialWaitingAt = null;
            }

            _pendingPostureChanges.Clear();
            shutdown = new BodyMotionShutdown(
                cancellations,
                _trackedOperations.ToArray());
            // Task.Run starts the core shutdown on the thread pool, and the task is stored under
            // the lock so concurrent calls share it.
            shutdownTask = Task.Run(() => DisposeCoreAsync(shutdown));
            _disposeTask = shutdownTask;
        }

        return new ValueTask(shutdownTask);
    }

    /// <summary>
    /// Unsubscribes from renderer and player events, cancels the lifetime token and the collected
    /// sources, and queues a renderer cancel for each known target. It then disposes the player and
    /// timer and waits for the snapshot of tracked operations. The token sources are disposed only
    /// after that wait.
    /// </summary>
    private async Task DisposeCoreAsync(BodyMotionShutdown shutdown)
    {
        _renderer.CharacterClicked -= OnCharacterClicked;
        _renderer.PreviewNormalMotionIssuanceReady -= OnPreviewNormalMotionIssuanceReady;
        _renderer.MotionPlaybackStateChanged -= OnRendererMotionPlaybackStateChanged;
        _rendererMotionPlayer.PlaybackStarted -= OnRendererMotionPlaybackStarted;
        _rendererMotionPlayer.PlaybackTerminated -= OnRendererMotionPlaybackTerminated;
        _lifetimeCancellation.Cancel();
        foreach (var cancellation in shutdown.Cancellations)
            CancelPendingRequest(cancellation);
        foreach (var target in _states.Keys)
        {
            // A failing renderer cancel for one target is ignored, so the other targets and the
            // remaining shutdown steps still run.
            try { _renderer.QueueCancelMotionPlayback(target); }
            catch (Exception) { }
        }

        await _rendererMotionPlayer.DisposeAsync().ConfigureAwait(false);
        await _specialWaitingTimer.DisposeAsync().ConfigureAwait(false);
        if (shutdown.TrackedOperations.Length > 0)
            await Task.WhenAll(shutdown.TrackedOperations).ConfigureAwait(false);
        foreach (var cancellation in shutdown.Cancellations)
            cancellation.Dispose();
        _lifetimeCancellation.Dispose();
    }

    /// <summary>
    /// Lifts a deferral that was marked ready to resume under this lease and restarts the desired
    /// posture or the base motion. A deferral still held by a pending model recovery or motion
    /// source activation stays in place.
    /// </summary>
    private void ResumeDeferredMotionIssuanceIfAvailable(CharacterRendererTarget target, RendererOwnerLease ownerLease)
    {
        // Returns early without taking the lock when the renderer no longer treats this lease as
        // current.
        if (!_renderer.IsCurrentOwnerLease(ownerLease)) return;
        long generation;
        var startSuccessor = false;
        lock (_gate)
        {
            var state = GetState(target);
            // Resumes only when every condition holds: not stopping, active under this lease,
            // deferred and marked ready, and no model recovery or activation still pending.
            if (_stopping || !state.IsActive || state.OwnerLease != ownerLease
                || !state.IsMotionIssuanceDeferred || !state.IsMotionIssuanceResumeReady
                || state.PendingModelRecovery is not null || state.PendingMotionSourceActivation is not null)
            {
                return;
            }
            state.IsMotionIssuanceDeferred = false;
            state.IsMotionIssuanceResumeReady = false;
            generation = state.Generation;
            // A stable convergence begun behind this deferral waits for it: its barrier is
            // released now, and a successor it already committed starts in place of the resume.
            if (state.ActiveStableConvergence is { } stable)
            {
                stable.IssuanceBarrierReleased = true;
                startSuccessor = TryMarkStableSuccessorStartedLocked(state, stable);
            }
        }
        // Starts the stable convergence's committed successor if one was marked started. Otherwise
        // it resumes the posture or base motion under the generation captured above.
        StartTracked(startSuccessor
            ? () => ExecutePostureSuccessorAsync(target)
            : () => ResumeDesiredPostureOrBaseAsync(target, generation));
    }
}
