/*
 * Tracks, for each renderer target, the life of a tagged physical drag: it registers or starts a
 * session, detaches it, and opens the release (drag completion) transaction. All state changes
 * happen under _gate. Cancellations, playback stops and new drag playback are gathered into locals
 * or a deferred effects object and run only after the lock is released. A session is
 * PhysicalDragActive until it is detached back to Inactive or moved to ReleasePreparing by
 * BeginDragCompletion. Starting a drag displaces a pending drag completion or posture successor
 * and swaps the priority motion operation owner, and later drag playback is gated on that owner.
 */
using System.Threading.Channels;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Desktop.Features.Motion.Services;

public sealed partial class BodyMotionOrchestrator : IAsyncDisposable, IDisposable, IDragCompletionMotionPort, IStableConvergenceMotionPort, INativeWindowLandingPresentationMotionPort, IGroundingOperationCorrelationSource {
    /// <summary>
    /// The session is exposed only while the phase is PhysicalDragActive, so during release phases
    /// the snapshot reports the phase with a null session.
    /// </summary>
    internal BodyPhysicalDragStateSnapshot CapturePhysicalDragState(CharacterRendererTarget target) {
        lock (_gate) {
            var state = GetState(target);
            return new(
                state.TaggedPhysicalDragPhase,
                state.TaggedPhysicalDragPhase == PhysicalDragPhase.PhysicalDragActive
                    ? state.TaggedPhysicalDragSession
                    : null,
                state.IsDragActive);
        }
    }

    /// <summary>
    /// Uses a read, check, re-read sequence. Lease and generation are read under _gate, the
    /// renderer is queried outside the lock, the local state is checked again under the lock, and
    /// the renderer is queried once more. Any stop, deactivation, lease change, generation bump or
    /// lifecycle change between these reads returns false with a default correlation.
    /// </summary>
    bool IGroundingOperationCorrelationSource.TryCaptureGroundingOperationCorrelation(
        CharacterRendererTarget target,
        out GroundingOperationCorrelation correlation) {
        RendererOwnerLease expectedLease;
        long generation;
        lock (_gate) {
            var state = GetState(target);
            // An inactive target, a stopping orchestrator or a missing owner lease means there is
            // nothing to correlate.
            if (_stopping || !state.IsActive || state.OwnerLease is not { } leaseSnapshot) {
                correlation = default;
                return false;
            }

            expectedLease = leaseSnapshot;
            generation = state.Generation;
        }

        // The renderer must still report the same lease this orchestrator holds; a different or
        // absent lease means ownership moved.
        if (!_renderer.TryGetCurrentOwnerLease(target, out var availableLease) ||
            availableLease != expectedLease) {
            correlation = default;
            return false;
        }

        // The lifecycle is read once here and compared again below, so a lifecycle transition
        // between the two reads rejects the capture.
        var lifecycle = _renderer.GetCurrentEndpointLifecycle(target);

        // Rechecked because the renderer calls above ran without _gate, and the target may have
        // stopped, lost its lease or advanced its generation meanwhile.
        lock (_gate) {
            var state = GetState(target);
            if (_stopping ||
                !state.IsActive ||
                state.OwnerLease != expectedLease ||
                state.Generation != generation) {
                correlation = default;
                return false;
            }
        }

        // The second renderer check closes the window in which the lease or lifecycle could change
        // after the local recheck.
        if (!_renderer.TryGetCurrentOwnerLease(target, out availableLease) ||
            availableLease != expectedLease ||
            _renderer.GetCurrentEndpointLifecycle(target) != lifecycle) {
            correlation = default;
            return false;
        }

        correlation = new GroundingOperationCorrelation(
            expectedLease, lifecycle, generation);
        return true;
    }

    internal void RegisterTaggedPhysicalDragSessionForTesting(
        CharacterRendererTarget target,
        PhysicalDragSession session) {
        RegisterTaggedPhysicalDragSession(target, session);
    }

    /// <summary>
    /// Applies the same displacement as CommitPhysicalDragStart but never sets IsDragActive, never
    /// swaps the priority owner and never starts drag playback. The stable-convergence abort runs
    /// before the duplicate check, so re-registering the same session still aborts convergence.
    /// </summary>
    private void RegisterTaggedPhysicalDragSession(
        CharacterRendererTarget target,
        PhysicalDragSession session) {
        AbortCurrentStableConvergence(
            target,
            StableConvergenceAbortReason.ReDrag);
        DragCompletionCleanup? displacedCompletion = null;
        CancellationTokenSource? displacedPostureRequest = null;
        CancellationTokenSource? displacedDeadline = null;
        MotionPlaybackTicket? displacedPlaybackTicket = null;
        lock (_gate) {
            var state = GetState(target);
            // Registering the same DragSessionId again leaves all drag state untouched.
            if (state.TaggedPhysicalDragSession?.DragSessionId ==
                session.DragSessionId) {
                return;
            }
            // At most one of these is displaced: a pending drag completion wins over an active
            // posture successor.
            if (state.ActiveDragCompletion is { } displacedCompletionOperation) {
                displacedCompletion = ConsumeDragCompletionLocked(
                    state,
                    displacedCompletionOperation,
                    DragCompletionAbortReason.ReDrag);
            } else if (state.ActivePostureSuccessor is { } displacedSuccessor) {
                displacedPostureRequest = state.PostureTransitionCancellation;
                // The successor's deadline source is detached here and cancelled only after the
                // lock is released.
                displacedDeadline = DetachSuccessorDeadlineLocked(displacedSuccessor);
                state.PostureTransitionCancellation = null;
                displacedSuccessor.Phase = PostureSuccessorPhase.Aborted;
                state.ActivePostureSuccessor = null;
                // Bumping the request id and clearing TransitionTarget separate any later posture
                // request from the aborted one.
                state.PostureTransitionRequestId++;
                state.TransitionTarget = MotionPosture.Unspecified;
                // Current playback is dropped only when it belongs to the aborted successor's
                // transaction; other playback keeps running.
                if (state.CurrentPlayback?.PostureSuccessor?.TransactionId ==
                    displacedSuccessor.TransactionId) {
                    displacedPlaybackTicket = state.CurrentPlayback.Ticket;
                    state.CurrentPlayback = null;
                }
            }
            state.TaggedPhysicalDragSession = session;
            state.TaggedPhysicalDragPhase = PhysicalDragPhase.PhysicalDragActive;
            state.RetiredPhysicalDragSessionId = null;
        }
        // These cleanups run outside _gate. Each accepts null, so the paths that displaced nothing
        // are harmless.
        ExecuteDragCompletionCleanup(
            target,
            displacedCompletion,
            cancelPlayback: true);
        CancelPendingRequest(displacedPostureRequest);
        CancelPendingRequest(displacedDeadline);
        CancelPlayback(displacedPlaybackTicket);
    }

    /// <summary>
    /// Commits a tagged manual drag by installing its session, revoking
    /// pending posture transitions, and starting drag playback when the
    /// body target is active.
    /// </summary>
    public void StartPhysicalDragSession(
        CharacterRendererTarget target,
        PhysicalDragSession session) {
        var effects = CommitPhysicalDragStart(target, session);
        RunPhysicalDragStartEffects(effects);
    }

    /// <summary>
    /// This is the locked half of a drag start. It mutates state and returns effects that must
    /// later be run through RunPhysicalDragStartEffects. For example, on an active, non-deferred
    /// Desktop target in some posture, it resolves the drag definition for that posture and
    /// installs a new cancellation source as priority owner. On any other target it only records
    /// the session.
    /// </summary>
    internal PhysicalDragStartEffects CommitPhysicalDragStart(
        CharacterRendererTarget target,
        PhysicalDragSession session) {
        session.Validate();
        AbortCurrentStableConvergence(
            target,
            StableConvergenceAbortReason.ReDrag);
        DragCompletionCleanup? displacedCompletion = null;
        CancellationTokenSource? displacedPostureRequest = null;
        CancellationTokenSource? displacedDeadline = null;
        MotionPlaybackTicket? displacedPlaybackTicket = null;
        CancellationTokenSource? previousDragPlaybackCancellation = null;
        CancellationTokenSource? dragPlaybackCancellation = null;
        ActivePlayback? interruptedSuccessor = null;
        MotionStateDefinition? definition = null;

        lock (_gate) {
            var state = GetState(target);
            // Drag playback starts only for an active Desktop target whose motion issuance is not
            // deferred. Other targets still record the session but get no drag animation.
            var shouldStartDrag =
                target == CharacterRendererTarget.Desktop &&
                state.IsActive &&
                !state.IsMotionIssuanceDeferred;
            if (shouldStartDrag) {
                definition = MotionStateCatalog.Get(
                    MotionStateCatalog.ResolveDrag(state.CurrentPosture));
                dragPlaybackCancellation = new CancellationTokenSource();
            }
            // Displacement happens only for a new session id. A repeated commit of the same id
            // skips it, and the ??= steps below then pick up anything left pending.
            if (state.TaggedPhysicalDragSession?.DragSessionId !=
                session.DragSessionId) {
                if (state.ActiveDragCompletion is { } completionAtStart) {
                    displacedCompletion = ConsumeDragCompletionLocked(
                        state,
                        completionAtStart,
                        DragCompletionAbortReason.ReDrag);
                } else if (state.ActivePostureSuccessor is { } successorAtStart) {
                    displacedPostureRequest = state.PostureTransitionCancellation;
                    displacedDeadline = DetachSuccessorDeadlineLocked(
                        successorAtStart);
                    state.PostureTransitionCancellation = null;
                    successorAtStart.Phase = PostureSuccessorPhase.Aborted;
                    state.ActivePostureSuccessor = null;
                    state.PostureTransitionRequestId++;
                    state.TransitionTarget = MotionPosture.Unspecified;
                    if (state.CurrentPlayback?.PostureSuccessor?.TransactionId ==
                        successorAtStart.TransactionId) {
                        displacedPlaybackTicket = state.CurrentPlayback.Ticket;
                        state.CurrentPlayback = null;
                    }
                }
            }
            state.TaggedPhysicalDragSession = session;
            state.TaggedPhysicalDragPhase = PhysicalDragPhase.PhysicalDragActive;
            state.RetiredPhysicalDragSessionId = null;

            if (shouldStartDrag) {
                // If a completion was already consumed above, it is not consumed twice.
                displacedCompletion ??= state.ActiveDragCompletion is { } operation
                    ? ConsumeDragCompletionLocked(
                        state,
                        operation,
                        DragCompletionAbortReason.ReDrag)
                    : null;
                state.IsDragActive = true;
                displacedPostureRequest ??= state.PostureTransitionCancellation;
                // Called with ActivePostureSuccessor even when it is null, because no successor
                // may be active here.
                displacedDeadline ??= DetachSuccessorDeadlineLocked(
                    state.ActivePostureSuccessor);
                // The old owner is returned rather than cancelled. It is also no longer owner, and
                // any pending priority motion tied to it is dropped.
                previousDragPlaybackCancellation =
                    ReplacePriorityMotionOperationOwnerLocked(
                        state,
                        dragPlaybackCancellation);
                state.PostureTransitionCancellation = null;
                state.PostureTransitionRequestId++;
                state.TransitionTarget = MotionPosture.Unspecified;
                state.ActivePostureSuccessor = null;
                // Only transition playback or playback carrying a posture successor is
                // interrupted. Other current playback survives the drag start.
                interruptedSuccessor = state.CurrentPlayback is { } playback &&
                                       (playback.Kind == MotionPlaybackRequestKind.Transition ||
                                        playback.PostureSuccessor is not null)
                        ? state.CurrentPlayback
                        : null;
                if (interruptedSuccessor is not null) {
                    state.CurrentPlayback = null;
                }
            }
        }

        // The effects run in this order: displaced completion cleanup, cancellation of the posture
        // request and deadline, stopping displaced and interrupted playback, starting drag
        // playback, and finally cancelling the previous priority owner.
        return new PhysicalDragStartEffects(
            this,
            target,
            session,
            () => {
                ExecuteDragCompletionCleanup(
                    target,
                    displacedCompletion,
                    cancelPlayback: true);
                CancelPendingRequest(displacedPostureRequest);
                CancelPendingRequest(displacedDeadline);
                CancelPlayback(displacedPlaybackTicket);
                CancelPlayback(interruptedSuccessor?.Ticket);
                // The start is skipped when a newer start, an abort or a completion changed the
                // session, the phase, IsDragActive or the owner between commit and run.
                if (definition is not null &&
                    dragPlaybackCancellation is not null &&
                    IsCurrentPhysicalDragStart(target, session, dragPlaybackCancellation)) {
                    StartTracked(() => PlayDragAsync(
                        target,
                        definition,
                        dragPlaybackCancellation));
                }
                // The previous owner is cancelled after the new playback was started, whether or
                // not the start happened.
                CancelPendingRequest(previousDragPlaybackCancellation);
            });
    }

    internal void RunPhysicalDragStartEffects(PhysicalDragStartEffects effects) {
        ArgumentNullException.ThrowIfNull(effects);
        effects.Run(this);
    }

    /// <summary>
    /// Reference equality on the cancellation source ties the check to the exact commit that
    /// created it, not just to the same session.
    /// </summary>
    private bool IsCurrentPhysicalDragStart(
        CharacterRendererTarget target,
        PhysicalDragSession session,
        CancellationTokenSource dragPlaybackCancellation) {
        lock (_gate) {
            var state = GetState(target);
            return state.TaggedPhysicalDragSession == session &&
                   state.TaggedPhysicalDragPhase == PhysicalDragPhase.PhysicalDragActive &&
                   state.IsDragActive &&
                   ReferenceEquals(
                       state.PriorityMotionOperationOwner,
                       dragPlaybackCancellation);
        }
    }

    /// <summary>
    /// Detaches one physical drag session exactly once.
    /// </summary>
    public bool AbortPhysicalDragSession(
        CharacterRendererTarget target,
        long dragSessionId,
        bool cancelPlayback) {
        // Returns false when the id differs or the session is not PhysicalDragActive, so a second
        // abort, or an abort during release, does nothing. The priority owner's source is always
        // cancelled on success, while playback is stopped only when cancelPlayback is true.
        CancellationTokenSource? releasedPlaybackCancellation;
        ActivePlayback? releasedPlayback;
        lock (_gate) {
            var state = GetState(target);
            if (!TryDetachPhysicalDragSessionLocked(
                    state,
                    dragSessionId,
                    out releasedPlaybackCancellation,
                    out releasedPlayback)) {
                return false;
            }
        }

        CancelPendingRequest(releasedPlaybackCancellation);
        if (cancelPlayback) {
            CancelPlayback(releasedPlayback?.Ticket);
        }
        return true;
    }

    /// <summary>
    /// With no tagged session it returns the retired id. A session in a release phase gives null,
    /// and an active session gives its own id.
    /// </summary>
    private static long? ResolveRetiredPhysicalDragSessionIdLocked(
        TargetState state) {
        if (!state.TaggedPhysicalDragSession.HasValue) {
            return state.RetiredPhysicalDragSessionId;
        }
        if (state.TaggedPhysicalDragPhase != PhysicalDragPhase.PhysicalDragActive) {
            return null;
        }
        return state.TaggedPhysicalDragSession.Value.DragSessionId;
    }

    /// <summary>
    /// Detaching also clears RetiredPhysicalDragSessionId, so a later completion for this id is
    /// rejected as stale rather than treated as retired.
    /// </summary>
    private static bool TryDetachPhysicalDragSessionLocked(
        TargetState state,
        long dragSessionId,
        out CancellationTokenSource? releasedDragPlaybackCancellation,
        out ActivePlayback? releasedDragPlayback) {
        if (!state.TaggedPhysicalDragSession.HasValue ||
            state.TaggedPhysicalDragSession.Value.DragSessionId != dragSessionId ||
            state.TaggedPhysicalDragPhase != PhysicalDragPhase.PhysicalDragActive) {
            releasedDragPlaybackCancellation = null;
            releasedDragPlayback = null;
            return false;
        }

        state.TaggedPhysicalDragSession = null;
        state.TaggedPhysicalDragPhase = PhysicalDragPhase.Inactive;
        state.RetiredPhysicalDragSessionId = null;
        var release = ReleaseLogicalDragLocked(state);
        releasedDragPlaybackCancellation = release.PlaybackCancellation;
        releasedDragPlayback = release.Playback;
        return true;
    }

    /// <summary>
    /// Clears the logical drag flag, removes the priority owner and takes ActiveTemporary only when
    /// its Kind is Temporary. CurrentPlayback is cleared only if it is that same playback id. The
    /// returned objects are for the caller to cancel outside the lock.
    /// </summary>
    private static LogicalDragRelease ReleaseLogicalDragLocked(TargetState state) {
        state.IsDragActive = false;
        var releasedCancellation = ReplacePriorityMotionOperationOwnerLocked(
            state,
            replacement: null);
        ActivePlayback? releasedDragPlayback;
        if (state.ActiveTemporary?.Kind == MotionPlaybackRequestKind.Temporary) {
            releasedDragPlayback = state.ActiveTemporary;
            if (state.CurrentPlayback?.PlaybackId ==
                releasedDragPlayback.PlaybackId) {
                state.CurrentPlayback = null;
            }
            state.ActiveTemporary = null;
        } else {
            releasedDragPlayback = null;
        }
        return new LogicalDragRelease(
            releasedCancellation,
            releasedDragPlayback);
    }

    /// <summary>
    /// When the replacement is the current owner, nothing changes and that same instance is
    /// returned. Otherwise any pending priority motion owned by the old source is dropped before
    /// the swap.
    /// </summary>
    private static CancellationTokenSource? ReplacePriorityMotionOperationOwnerLocked(
        TargetState state,
        CancellationTokenSource? replacement) {
        var existing = state.PriorityMotionOperationOwner;
        if (ReferenceEquals(existing, replacement)) {
            return existing;
        }

        InvalidatePendingPriorityMotionLocked(state, existing);
        state.PriorityMotionOperationOwner = replacement;
        return existing;
    }

    /// <summary>
    /// Releases only when the caller is still the owner, so a superseded operation cannot clear a
    /// newer owner.
    /// </summary>
    private static bool TryReleasePriorityMotionOperationOwnerLocked(
        TargetState state,
        CancellationTokenSource operationOwner) {
        if (!ReferenceEquals(state.PriorityMotionOperationOwner, operationOwner)) {
            return false;
        }

        InvalidatePendingPriorityMotionLocked(state, operationOwner);
        state.PriorityMotionOperationOwner = null;
        return true;
    }

    /// <summary>
    /// A null owner, or pending motion owned by another source, leaves PendingPriorityMotion in
    /// place.
    /// </summary>
    private static void InvalidatePendingPriorityMotionLocked(
        TargetState state,
        CancellationTokenSource? operationOwner) {
        if (operationOwner is not null &&
            ReferenceEquals(
                state.PendingPriorityMotion?.OperationOwner,
                operationOwner)) {
            state.PendingPriorityMotion = null;
        }
    }

    /// <summary>
    /// Verifies that a completion arrival is still the current dragged session
    /// and the exact drag lease before opening its atomic drag transaction.
    /// Success returns the sole authority under which desired drag is cleared.
    /// </summary>
    internal BeginDragCompletionResult BeginDragCompletion(
        CharacterRendererTarget target,
        long dragSessionId) {
        LogicalDragRelease? startupCleanup = null;
        BeginDragCompletionResult result;
        lock (_gate) {
            var state = GetState(target);
            var session = state.TaggedPhysicalDragSession;
            // With no current session, a retired id matching the arrival is the only case handled;
            // any other mismatch is stale.
            if (session is not { DragSessionId: var currentDragSessionId } ||
                currentDragSessionId != dragSessionId) {
                if (session is not null ||
                    state.RetiredPhysicalDragSessionId != dragSessionId) {
                    return BeginDragCompletionResult.Rejected(
                        BeginDragCompletionOutcome.RejectedStaleSession);
                }

                // The retired id is consumed here, so a repeated arrival for it is rejected as
                // stale. The logical drag is released, and the result reports the session as
                // ended.
                state.RetiredPhysicalDragSessionId = null;
                startupCleanup = ReleaseLogicalDragLocked(state);
                result = BeginDragCompletionResult.Rejected(
                    BeginDragCompletionOutcome.RejectedCurrentSessionEnded);
            } else if (state.TaggedPhysicalDragPhase is PhysicalDragPhase.ReleasePreparing or
                PhysicalDragPhase.ReleaseExecuting) {
                return BeginDragCompletionResult.Rejected(
                    BeginDragCompletionOutcome.RejectedDuplicateReleaseNoOp);
            } else if (state.TaggedPhysicalDragPhase !=
                    PhysicalDragPhase.PhysicalDragActive) {
                return BeginDragCompletionResult.Rejected(
                    BeginDragCompletionOutcome.RejectedStaleSession);
            } else if (!state.IsActive || state.IsMotionIssuanceDeferred || state.OwnerLease is null) {
                state.TaggedPhysicalDragSession = null;
                state.TaggedPhysicalDragPhase = PhysicalDragPhase.Inactive;
                state.RetiredPhysicalDragSessionId = null;
                startupCleanup = ReleaseLogicalDragLocked(state);
                result = BeginDragCompletionResult.Rejected(
                    BeginDragCompletionOutcome.RejectedCurrentSessionEnded);
            } else {
                // The epoch is pre-incremented, so each accepted release gets a new key even for
                // the same session and generation; for example, epoch 3 yields key (session,
                // generation, 4).
                var key = new DragCompletionKey(
                    session.Value.DragSessionId,
                    state.Generation,
                    ++state.NextDragReleaseEpoch);
                state.ActiveDragCompletion = new DragCompletionOperation(
                    key,
                    session.Value,
                    state.PostureIntentRevision);
                // Moving to ReleasePreparing makes the duplicate check above reject later arrivals
                // for this session.
                state.TaggedPhysicalDragPhase = PhysicalDragPhase.ReleasePreparing;
                result = BeginDragCompletionResult.Accepted(key);
            }
        }

        // Only the ended-session paths set startupCleanup. The null-conditionals make this a no-op
        // for accepted results, and cancellation runs outside _gate.
        CancelPendingRequest(startupCleanup?.PlaybackCancellation);
        CancelPlayback(startupCleanup?.Playback?.Ticket);
        return result;
    }
}
