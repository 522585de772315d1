using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Desktop.Features.Motion.Services;

public sealed partial class BodyMotionOrchestrator
{
    private async Task HandlePlaybackEndedAsync(
        CharacterRendererTarget target,
        ActivePlayback playback,
        MotionPlaybackState playbackState,
        MotionPlaybackFailureReason? failureReason)
    {
        var failureCategory = playbackState == MotionPlaybackState.Canceled
            ? MotionPlaybackFailureCategory.Canceled
            : failureReason switch
            {
                MotionPlaybackFailureReason.AssetFailed => MotionPlaybackFailureCategory.AssetUnavailable,
                MotionPlaybackFailureReason.ModelUnavailable => MotionPlaybackFailureCategory.ModelUnavailable,
                MotionPlaybackFailureReason.InvalidPayload => MotionPlaybackFailureCategory.InvalidPayload,
                MotionPlaybackFailureReason.RendererError => MotionPlaybackFailureCategory.RendererError,
                _ => MotionPlaybackFailureCategory.None,
            };
        await HandlePlaybackEndedCoreAsync(
            target,
            playback,
            playbackState,
            failureReason,
            failureCategory).ConfigureAwait(false);
    }

    private async Task HandlePlaybackEndedCoreAsync(
        CharacterRendererTarget target,
        ActivePlayback playback,
        MotionPlaybackState playbackState,
        MotionPlaybackFailureReason? failureReason,
        MotionPlaybackFailureCategory failureCategory)
    {
        if (playbackState != MotionPlaybackState.Completed) {
            failureCategory = NormalizeBaseFailureCategory(failureCategory, failureReason);
        }

        // A stale Completed event can race with Supersede after this successor
        // already issued its authoritative Idle. Verify identity before taking
        // a new cleanup reference, so it cannot cancel/cleanup the newer request.
        if (failureCategory == MotionPlaybackFailureCategory.Superseded && !_rendererMotionPlayer.IsCurrent(playback.Handle)) {
            return;
        }
        var resumePosture = false;
        var resumePostureTemporaryCompleted = false;
        BaseMotionFallbackContinuation? nextBaseFallback = null;
        PreviewBaseMotionFailure? previewBaseFailure = null;
        CancellationTokenSource? pendingCancellationToCancel = null;
        PostureSuccessorTransaction? reservedSuccessor = null;
        (PostureSuccessorTransaction Transaction, BaseMotionCandidateTier FirstNextTier)? nextSuccessorBaseFallback = null;
        PostureSuccessorTransaction? terminalSuccessorToReevaluate = null;
        DragCompletionCleanup? terminalSuccessorDragCompletionCleanup = null;
        StableConvergenceCleanup? terminalSuccessorPresentationCleanup = null;
        lock (_gate)
        {
            var state = GetState(target);
            // Playback identity requires an active state, the same generation and the same
            // renderer handle. Any mismatch means this event belongs to an older request and must
            // change nothing.
            if (!state.IsActive
                || state.Generation != playback.Generation
                || state.CurrentPlayback is not { } current
                || !ReferenceEquals(current.Handle, playback.Handle)) {
                return;
            }

            // Adopt the instance stored in state, so the rest of the method reads its role,
            // successor and transaction rather than those of the event's copy.
            playback = current;
            // Terminal onlineness is playback identity, not merely its playback id.
            // If an older completion was delayed across catalog/asset generation,
            // it must neither clear newer state nor request another fallback.
            state.CurrentPlayback = null;
            if (playback.Role == ActivePlaybackRole.SuccessorTransition && playback.PostureSuccessor is { } successor) {
                // The successor must still be the active one and still expect this exact ticket.
                // Otherwise a newer transaction owns the posture and this terminal event is
                // ignored.
                if (!IsCurrentPostureSuccessor(state, successor) || successor.ExpectedTicket != playback.Ticket) {
                    return;
                }

                var terminalSuccessorPhase = successor.Phase;
                // The successor deadline is detached under the lock and cancelled only after the
                // lock is released.
                pendingCancellationToCancel = DetachSuccessorDeadlineLocked(successor);
                // An AssetUnavailable failure while the transition is still loading counts like a
                // completion. The successor skips the missing transition and goes straight to
                // issuing its reserved destination base, instead of aborting the whole posture
                // change.
                if (playbackState == MotionPlaybackState.Completed || (
                    playbackState == MotionPlaybackState.Failed
                    && failureCategory == MotionPlaybackFailureCategory.AssetUnavailable
                    && terminalSuccessorPhase == PostureSuccessorPhase.TransitionLoading)) {
                    successor.Phase = PostureSuccessorPhase.BaseIssuing;
                    successor.ExpectedTicket = null;
                    reservedSuccessor = successor;
                } else if (successor.StableConvergence is { } terminalSuccessorConvergence) {
                    terminalSuccessorPresentationCleanup = ConsumeStableConvergenceLocked(
                        state,
                        terminalSuccessorConvergence,
                        StableConvergenceAbortReason.Failed);
                } else if (successor.DragCompletion is { } terminalSuccessorDragCompletion) {
                    // Drag cleanup has its own Renderer-backed presentation/bridge cleanup and
                    // must not be replaced by the stable-convergence handle above.
                    terminalSuccessorDragCompletionCleanup = ConsumeDragCompletionLocked(
                        state,
                        terminalSuccessorDragCompletion,
                        DragCompletionAbortReason.ReleaseFailed);
                } else {
                    // A transition can end after the drag has already released/resumed
                    // ownership. Treat it as a terminal, non-drag transaction and
                    // retire its exclusive base issuance via the generic abort path.
                    successor.Phase = PostureSuccessorPhase.Aborted;
                    // Re-evaluate only when a newer intent arrived while this successor ran.
                    // Otherwise the recorded failed intent keeps the same request from being
                    // retried in a loop.
                    if (HasNewerSuccessorIntent(state, successor)) {
                        terminalSuccessorToReevaluate = successor;
                    }
                    state.ActivePostureSuccessor = null;
                    state.FailedPostureSuccessorIntent = successor.Intent;
                    if (state.TransitionTarget == successor.TargetPosture) {
                        state.TransitionTarget = MotionPosture.Unspecified;
                    }
                }
            } else if (playback.Role == ActivePlaybackRole.SuccessorBase && playback.PostureSuccessor is { } dragSuccessor) {
                // A successor base ending is only meaningful while its base is loading or awaiting
                // presentation. In any other phase, or with another ticket, it is stale.
                if (!IsCurrentPostureSuccessor(state, dragSuccessor) || dragSuccessor.Phase is not (
                    PostureSuccessorPhase.BaseLoading
                    or PostureSuccessorPhase.PresentationPending)
                    || dragSuccessor.ExpectedTicket != playback.Ticket) {
                    return;
                }

                var successorPhase = dragSuccessor.Phase;
                pendingCancellationToCancel = DetachSuccessorDeadlineLocked(dragSuccessor);
                // Only a failure during BaseLoading steps down to the next candidate tier. A
                // failure after presentation began goes to cleanup or abort instead.
                if (successorPhase == PostureSuccessorPhase.BaseLoading
                    && playbackState == MotionPlaybackState.Failed
                    && CanAdvanceBaseFallback(failureCategory, failureReason)
                    && TryGetNextBaseCandidateTier(playback.BaseSnapshot?.Tier, out var nextSuccessorTier)) {
                    dragSuccessor.Phase = PostureSuccessorPhase.FallbackResolving;
                    dragSuccessor.ExpectedTicket = null;
                    nextSuccessorBaseFallback = (dragSuccessor, nextSuccessorTier);
                } else if (dragSuccessor.StableConvergence is { } stableConvergence) {
                    terminalSuccessorPresentationCleanup = ConsumeStableConvergenceLocked(
                        state,
                        stableConvergence,
                        StableConvergenceAbortReason.Failed);
                } else if (dragSuccessor.DragCompletion is { } dragCompletion) {
                    terminalSuccessorDragCompletionCleanup = ConsumeDragCompletionLocked(
                        state,
                        dragCompletion,
                        DragCompletionAbortReason.ReleaseFailed);
                } else {
                    dragSuccessor.Phase = PostureSuccessorPhase.Aborted;
                    if (HasNewerSuccessorIntent(state, dragSuccessor)) {
                        terminalSuccessorToReevaluate = dragSuccessor;
                    }
                    state.ActivePostureSuccessor = null;
                    state.FailedPostureSuccessorIntent = dragSuccessor.Intent;
                    if (state.TransitionTarget == dragSuccessor.TargetPosture) {
                        state.TransitionTarget = MotionPosture.Unspecified;
                    }
                }
            } else if (playback.Kind == MotionPlaybackRequestKind.Temporary) {
                // The event's temporary is no longer the active one. Leave ActiveTemporary alone
                // and only resume the posture stored with this request.
                if (state.ActiveTemporary?.PlaybackId != playback.PlaybackId) {
                    // A stale exhausted temporary must not abandon the
                    // temporary now running, nor the newer posture action
                    // which cancelled it. Only this expired request may
                    // resume its stored request-time recovery action.
                    resumePosture = true;
                } else if (playbackState == MotionPlaybackState.Completed && state.IsDragActive) {
                    // Drag owns grab/release after a temporary. Do not let a
                    // late idle or exhaustion decision steal that ownership.
                    resumePostureTemporaryCompleted = true;
                } else {
                    state.ActiveTemporary = null;
                    resumePosture = true;
                }
            } else if (playback.Kind == MotionPlaybackRequestKind.Base) {
                if (playbackState == MotionPlaybackState.Completed) {
                    // A completed base releases its transaction. Flagging the run as completed
                    // lets the resume below reissue the desired posture or base.
                    ClearBaseTransactionLocked(state, playback.BaseTransaction);
                    resumePostureTemporaryCompleted = true;
                } else if (playbackState == MotionPlaybackState.Failed
                    && CanAdvanceBaseFallback(failureCategory, failureReason)
                    && playback.BaseTransaction is { } transaction
                    && TryGetNextBaseCandidateTier(playback.BaseSnapshot?.Tier, out var nextTier)
                    && IsCurrentBaseIntent(state, transaction.Intent)) {
                    // Transfer the active transaction identity before cancelling the
                    // failed renderer handle. Otherwise its terminal callback would
                    // see no transaction and incorrectly resume a temporary/posture.
                    state.ActiveBaseTransaction = transaction;
                    nextBaseFallback = new BaseMotionFallbackContinuation(transaction, nextTier);
                } else if (ResolveBaseMotionFailureDisposition(failureCategory, failureReason) == BaseMotionFailureDisposition.Cleanup) {
                    // The renderer canceled the base because a motion issued beside the orchestrator
                    // (the editor's motion preview) replaced it: no failure, and the base resumes
                    // when that motion ends (OnRendererMotionPlaybackStateChanged).
                    ClearBaseTransactionLocked(state, playback.BaseTransaction);
                    return;
                }
                else if (playback.BaseTransaction is { } baseTransaction && IsCurrentBaseIntent(state, baseTransaction.Intent)) {
                    state.ActiveBaseTransaction = baseTransaction;
                    previewBaseFailure = MarkBaseTransactionFailedLocked(
                        state,
                        baseTransaction,
                        failureCategory,
                        failureReason,
                        ResolvePreviewBaseMotionRecoveryKind(failureCategory),
                        "The Preview base-motion candidate failed to play.");
                }
            } else {
                // Any other playback kind falls back to resuming the desired posture.
                resumePosture = true;
            }
        }

        // These cleanups run outside the lock, so renderer callbacks they trigger can take _gate
        // again without deadlocking.
        CancelPendingRequest(pendingCancellationToCancel);
        ExecuteDragCompletionCleanup(target, terminalSuccessorDragCompletionCleanup, true);
        ExecuteStableConvergenceCleanup(target, terminalSuccessorPresentationCleanup);
        NotifyPreviewBaseMotionExhausted(previewBaseFailure);
        // At most one follow-up motion is issued. Successor continuations take precedence over the
        // generic resume branches below.
        if (reservedSuccessor?.ReservedBase is { } reservedBase) {
            await PlayReservedSuccessorBaseAsync(target, reservedSuccessor, reservedBase).ConfigureAwait(false);
        } else if (nextSuccessorBaseFallback is { } nextSuccessor) {
            await ResolveAndPlayNextSuccessorBaseAsync(
                target,
                nextSuccessor.Transaction,
                nextSuccessor.FirstNextTier).ConfigureAwait(false);
        } else if (terminalSuccessorToReevaluate is not null) {
            await ResumeDesiredPostureOrBaseAsync(
                target,
                expectedGeneration: terminalSuccessorToReevaluate.Generation).ConfigureAwait(false);
        } else if (playback.PostureSuccessor is null && resumePostureTemporaryCompleted && playbackState == MotionPlaybackState.Completed) {
            if (playback.Kind == MotionPlaybackRequestKind.Temporary) {
                var definition = MotionStateCatalog.Get(playback.Key);
                await PlayDefinitionAsync(
                    target,
                    definition,
                    playback.Generation,
                    0L,
                    default,
                    null,
                    new MotionArbitrationRequest(MotionArbitrationIntent.Drag, definition.Priority),
                    null).ConfigureAwait(false);
            } else {
                await ResumeDesiredPostureOrBaseAsync(
                    target,
                    expectedGeneration: playback.Generation).ConfigureAwait(false);
            }
        } else if (playback.PostureSuccessor is null && nextBaseFallback is not null) {
            await PlayBaseTransactionAsync(target, nextBaseFallback.Transaction, nextBaseFallback.NextTier).ConfigureAwait(false);
        } else if (playback.PostureSuccessor is null && (resumePosture || playbackState != MotionPlaybackState.Completed)) {
            await ResumeDesiredPostureOrBaseAsync(
                target,
                expectedGeneration: playback.Generation).ConfigureAwait(false);
        }
    }

    private void OnCharacterClicked(CharacterRendererTarget target)
    {
        // Clicks on targets that were never registered are ignored.
        if (!_states.ContainsKey(target)) {
            return;
        }

        TriggerClickReaction(target);
    }

    /// <summary>
    /// A motion that the orchestrator did not issue ended while the target has no playback of its
    /// own (it replaced the base): the base resumes.
    /// </summary>
    private void OnRendererMotionPlaybackStateChanged(MotionPlaybackStateEvent stateEvent)
    {
        if (stateEvent.State is not (MotionPlaybackState.Completed or MotionPlaybackState.Failed)
            || !Enum.TryParse<CharacterRendererTarget>(stateEvent.Target, ignoreCase: true, out var target)
            || !_states.ContainsKey(target)) {
            return;
        }

        long generation;
        lock (_gate) {
            var state = GetState(target);
            if (!state.IsActive || state.CurrentPlayback is not null || state.ActiveBaseTransaction is not null) {
                return;
            }

            generation = state.Generation;
        }

        StartTracked(() => ResumeDesiredPostureOrBaseAsync(target, generation));
    }

    private void OnPreviewNormalMotionIssuanceReady(RendererNormalMotionIssuanceToken readyIssuance)
    {
        // Readiness from a renderer issuance that is no longer current is dropped.
        if (!_renderer.IsCurrentNormalMotionIssuance(readyIssuance)) {
            return;
        }

        // Deferred issuance is resumed before stale playback is superseded. Pending recovery runs
        // last, so it sees the cleared state.
        ResumeDeferredMotionIssuanceIfAvailable(CharacterRendererTarget.Preview, readyIssuance.OwnerLease);
        SupersedeStalePendingPreviewPlayback(readyIssuance);
        // A retained revision remains resumable after an exact Superseded/Resume
        // transition, so a new live lease creates a pass without a fresh request.
        ResumePendingPreviewIssuance(readyIssuance);
    }

    private void SupersedeStalePendingPreviewPlayback(RendererNormalMotionIssuanceToken readyIssuance)
    {
        MotionPlaybackTicket? ticketToCancel = null;
        PostureSuccessorTransaction? displayedSuccessorToSuspend = null;
        PostureSuccessorTransaction? retryDisplayedSuccessor = null;
        CancellationTokenSource? timeoutToCancel = null;
        bool retrySuspendedMotion = false;

        lock (_gate) {
            var state = GetState(CharacterRendererTarget.Preview);
            if (!state.IsActive || state.OwnerLease != readyIssuance.OwnerLease) {
                return;
            }

            // A first-avatar successor can stop at Transition+Play if its
            // Ready event is lost. Treat its Ready-time captures as stale and
            // deterministically abort/replay after Superseded. A displayed
            // successor is different: its Transition may still be visibly
            // playing, so let it finish over the replacement avatar while its
            // reserved destination Base is issued there.
            if (state.ActivePostureSuccessor is { PreviewIssuanceToken: { } successorToken } successor && IsSupersededPreviewIssuance(successorToken, readyIssuance)) {
                // A successor that has not yet been displayed simply rebinds to the new issuance
                // and keeps its phase.
                if (successor.Phase is PostureSuccessorPhase.TransitionLoading or PostureSuccessorPhase.TransitionPlaying) {
                    successor.PreviewIssuanceToken = readyIssuance;
                } else {
                    // The Transition can become visible before this aggregate's
                    // ReservedBase capture. Once its captured visibility is true,
                    // that displayed fact owns the replacement avatar regardless
                    // of the now-superseded ApplyingTransitionPlay issuance.
                    if (successor.TransitionWasPlaying && successor.ReservedBase is { } reservedBaseForDisplayedSuccessor) {
                        timeoutToCancel = DetachSuccessorDeadlineLocked(successor);
                        if (state.CurrentPlayback is { PostureSuccessor.TransactionId: { } currentSuccessorGeneration }
                            && currentSuccessorGeneration == successor.TransactionId) {
                            // The visible Transition tied to this stale first
                            // issuance is owned by the cancelled successor.
                            ticketToCancel = state.CurrentPlayback.Ticket;
                            state.CurrentPlayback = null;
                        }
                        successor.Phase = PostureSuccessorPhase.Aborted;
                        // A displayed successor is aborted and replaced by a fresh transaction
                        // with a new id, bound to the ready issuance and already in BaseIssuing.
                        // This way callbacks for the old id can no longer match it.
                        var suspendedSuccessor = new PostureSuccessorTransaction(
                            ++state.NextPostureSuccessorId,
                            successor.Generation,
                            successor.PostureTransitionRequestId,
                            successor.SourcePosture,
                            successor.TargetPosture,
                            successor.DestinationBaseDefinition,
                            successor.Intent,
                            successor.OwnerLease,
                            readyIssuance)
                        {
                            ReservedBase = reservedBaseForDisplayedSuccessor,
                            DragCompletion = successor.DragCompletion,
                            TransitionDefinition = successor.TransitionDefinition,
                            TransitionWasPlaying = true,
                            Phase = PostureSuccessorPhase.BaseIssuing
                        };
                        // The drag completion must point at the replacement, or its release would
                        // target the aborted transaction.
                        if (suspendedSuccessor.DragCompletion is { } suspendedDragCompletion) {
                            suspendedDragCompletion.Successor = suspendedSuccessor;
                        }
                        state.ActivePostureSuccessor = suspendedSuccessor;
                        retryDisplayedSuccessor = suspendedSuccessor;
                    } else {
                        displayedSuccessorToSuspend = successor;
                    }
                }
            }

            // A PendingPlaying playback from a stale issuance is cancelled whatever its role. A Playing
            // one is cancelled only if it is a plain ordinary base with no successor.
            if (state.CurrentPlayback is { Phase: ActivePlaybackPhase.PendingPlaying
                } published && published.Ticket.NormalMotionIssuanceToken is { } publishedToken
                && IsSupersededPreviewIssuance(publishedToken, readyIssuance)) {
                ticketToCancel = published.Ticket;
                // A successor owned by the cancelled loading playback is aborted below unless a
                // displayed one was already chosen.
                displayedSuccessorToSuspend ??= published.PostureSuccessor;
                state.CurrentPlayback = null;
                if (state.ActiveTemporary?.Ticket == published.Ticket) {
                    state.ActiveTemporary = null;
                }
                ClearBaseTransactionLocked(state, published.BaseTransaction);
                retrySuspendedMotion = true;
            }

            if (state.CurrentPlayback is { Phase: ActivePlaybackPhase.Playing, Role: ActivePlaybackRole.OrdinaryBase, PostureSuccessor: null
                } basePlayback && basePlayback.Ticket.NormalMotionIssuanceToken is { } playbackToken
                && IsSupersededPreviewIssuance(playbackToken, readyIssuance)) {
                ticketToCancel = basePlayback.Ticket;
                state.CurrentPlayback = null;
                ClearBaseTransactionLocked(state, basePlayback.BaseTransaction);
                retrySuspendedMotion = true;
            }

            if (state.ActiveBaseTransaction is { PreviewIssuanceToken: { } baseToken } baseTransaction
                && IsSupersededPreviewIssuance(baseToken, readyIssuance)) {
                // A visibly failed fallback has no renderer ticket, yet still
                // owns Failed/recovery state for its now-detached Loading
                // publication. Clear that authority before beginning a new one.
                state.ActiveBaseTransaction = null;
                if (state.FailedMotionIntent == baseTransaction.Intent) {
                    state.FailedMotionIntent = null;
                }
                ClearPreviewBaseMotionFailureLocked(state, baseTransaction.Intent);
                retrySuspendedMotion = true;
            }

            // Recovery is ensured inside the same lock that cleared state, so no other action can
            // issue in between.
            if (retrySuspendedMotion) {
                // The detached/cancelled Loading is not itself the visual owner.
                // For a superseding avatar, its authoritative basis is now Idle.
                // That lease-scoped true base is a state fact, so no later true
                // readiness edge or new user action remains necessary.
                EnsurePendingPreviewIssuanceRecoveryLocked(state, readyIssuance.OwnerLease);
            }
        }

        CancelPendingRequest(timeoutToCancel);
        CancelPlayback(ticketToCancel);
        var retryReservedBase = retryDisplayedSuccessor?.ReservedBase;
        if (retryReservedBase is not null) {
            StartTracked(() => PlayReservedSuccessorBaseAsync(
                CharacterRendererTarget.Preview,
                retryDisplayedSuccessor!,
                retryReservedBase));
        }
        if (displayedSuccessorToSuspend is not null) {
            AbortPostureSuccessor(CharacterRendererTarget.Preview, displayedSuccessorToSuspend);
            // AbortPostureSuccessor runs without the lock held, so state is checked again
            // afterwards. The lease and generation must still match before recovery is bound.
            lock (_gate) {
                var state = GetState(CharacterRendererTarget.Preview);
                if (state.IsActive && state.OwnerLease == readyIssuance.OwnerLease
                    && state.Generation == displayedSuccessorToSuspend.Generation) {
                    if (state.FailedPostureSuccessorIntent == displayedSuccessorToSuspend.Intent) {
                        state.FailedPostureSuccessorIntent = null;
                    }

                    // Even when no stale missed-Ready playback existed, Preview
                    // rearchitecture cancels the renderer pipeline whose true
                    // idle/base authority justified this pre-display successor.
                    // Bind the replacement avatar to its lease identity so
                    // Drag or another action cannot make an unrelated true
                    // state the defer point.
                    EnsurePendingPreviewIssuanceRecoveryLocked(state, readyIssuance.OwnerLease);
                }
            }
        }
    }

    private static bool IsSupersededPreviewIssuance(
        RendererNormalMotionIssuanceToken existing,
        RendererNormalMotionIssuanceToken ready)
    {
        // Treats a token as stale when it belongs to another lease, or to the same lease at an
        // older revision. Equal revisions on the same lease are never stale, so the ready issuance
        // cannot supersede itself.
        return existing.OwnerLease != ready.OwnerLease || existing.Revision < ready.Revision;
    }

    private void ResumePendingPreviewIssuance(RendererNormalMotionIssuanceToken readyIssuance)
    {
        var shouldStartRecovery = false;
        lock (_gate) {
            var state = GetState(CharacterRendererTarget.Preview);
            // Recovery runs only for the same lease, generation and motion-intent revision as the
            // current state. A newer intent invalidates the pending pass.
            if (_stopping
                || state.PendingPreviewIssuanceRecovery is not { } recovery
                || recovery.OwnerLease != readyIssuance.OwnerLease
                || recovery.Generation != state.Generation
                || recovery.MotionIntentRevision != state.MotionIntentRevision
                || !state.IsActive
                || state.OwnerLease != readyIssuance.OwnerLease)
            {
                return;
            }

            // Always retain this lease's newest exact readiness pass. A pass may
            // correctly defer (active drag, new intent, Idle-only successor), so it
            // must remain resumable independently of the current gate state.
            if (recovery.LatestReadyIssuance is not { } latest || readyIssuance.Revision > latest.Revision) {
                recovery.LatestReadyIssuance = readyIssuance;
            }

            // Single-runs ownership: an already-running pass observes the newer
            // token before its next attempt. Claiming a duplicate here can issue
            // the same Idle loop concurrently while the first pass is between gate
            // attempts.
            if (!state.IsMotionIssuanceDeferred && !recovery.RecoveryInFlight) {
                recovery.RecoveryInFlight = true;
                shouldStartRecovery = true;
            }
        }

        if (shouldStartRecovery) {
            StartTracked(RunPendingPreviewIssuanceRecoveryAsync);
        }
    }

    private static void EnsurePendingPreviewIssuanceRecoveryLocked(
        TargetState state,
        RendererOwnerLease ownerLease)
    {
        // Reuse an existing recovery for the same lease and generation. Otherwise replace it,
        // which drops any token that belonged to an older lease or generation.
        if (state.PendingPreviewIssuanceRecovery is { } recovery
            && recovery.OwnerLease == ownerLease
            && recovery.Generation == state.Generation) {
            // Keep the already-issued true Idle/readiness token (if any), but advance
            // to the latest lease revision so a policy Resume/Supersede cycle cannot
            // consume it.
            recovery.MotionIntentRevision = state.MotionIntentRevision;
            return;
        }

        state.PendingPreviewIssuanceRecovery = new PendingPreviewIssuanceRecovery(
            ownerLease,
            state.Generation,
            state.MotionIntentRevision);
    }

    private void SeedCurrentPreviewIssuanceRecovery(RendererOwnerLease ownerLease)
    {
        // Captures the lease's current issuance, if there is one, and feeds it through the same
        // readiness path as a renderer event.
        if (_renderer.TryCaptureNormalMotionIssuance(ownerLease, out var readyIssuance)) {
            ResumePendingPreviewIssuance(readyIssuance);
        }
    }

    private async Task RunPendingPreviewIssuanceRecoveryAsync()
    {
        try {
            await RunPendingPreviewIssuanceRecoveryCoreAsync().ConfigureAwait(false);
        } catch {
            ResetPendingPreviewIssuanceRecoveryAfterFailure();
            throw;
        }
    }
}
