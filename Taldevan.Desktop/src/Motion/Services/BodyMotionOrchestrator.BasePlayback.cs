/*
 * Drag, priority and base-motion playback for a renderer target all run through per-target
 * TargetState that is read and changed only under _gate. No lock is held across an await, so each
 * lock section re-checks state that another path may have changed. PlayDragAsync and other callers
 * use TryPlayPriorityAsync, which arbitrates a request, records it as the pending priority motion,
 * plays it and may then fall back to a posture transition or a base cue. PlayBaseAsync turns the
 * current posture and activity into a BaseMotionTransaction, and PlayBaseTransactionAsync walks
 * candidate tiers until one starts, the transaction is superseded, or every tier fails. Failures
 * before queueing are either deferred for renderer recovery, dropped, or recorded as failed
 * intents that block retries of the same intent.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Taldevan.Desktop.Features.Motion.Services;

public sealed partial class BodyMotionOrchestrator : global::System.IDisposable, global::System.IAsyncDisposable, IDragCompletionMotionPort, IStableConvergenceMotionPort, INativeWindowLandingPresentationMotionPort, IGroundingOperationCorrelationSource
{
    /// <summary>
    /// The cancellation source is the operation owner of the drag. Ownership is always released and
    /// the source disposed in the finally block. Posture or base maintenance resumes only when this
    /// call's release succeeded and the target is still active, still dragging and has no temporary
    /// motion.
    /// </summary>
    private async Task PlayDragAsync(CharacterRendererTarget target, MotionStateDefinition definition, CancellationTokenSource cancellation)
    {
        // Set inside the lock but read after the finally block, so the resume await runs with no
        // lock held.
        var resumeAfterFailure = false;
        try
        {
            await TryPlayPriorityAsync(target, definition,
                new MotionArbitrationRequest(MotionArbitrationIntent.Drag, definition.Priority),
                cancellation).ConfigureAwait(false);
        }
        finally
        {
            lock (_gate)
            {
                var state = GetState(target);
                if (TryReleasePriorityMotionOperationOwnerLocked(state, cancellation))
                {
                    resumeAfterFailure = state.IsActive && state.IsDragActive && state.ActiveTemporary is null;
                    // Clearing the active transaction here lets PlayBaseAsync's duplicate-intent
                    // check pass again for the same base intent. When a failed intent is already
                    // recorded, the transaction is left as it is.
                    if (resumeAfterFailure && state.FailedMotionIntent is null)
                    {
                        // The lock-owning dock path remains the sole maintenance
                        // author after a failed operation-owned drag tier.
                        state.ActiveBaseTransaction = null;
                    }
                }
            }

            // Disposed only after ownership was released under the lock, on both the success path
            // and the exception path.
            cancellation.Dispose();
        }

        if (resumeAfterFailure)
        {
            // Reached only when the priority play returned normally. An exception from it
            // propagates after the finally block and skips resumption.
            await ResumeDesiredPostureOrBaseAsync(target).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A posture transition takes precedence over a base cue. The optional generation and preview
    /// issuance are passed to both paths so that neither acts on a superseded state.
    /// </summary>
    private async Task ResumeDesiredPostureOrBaseAsync(
        CharacterRendererTarget target,
        long? expectedGeneration = null,
        RendererNormalMotionIssuanceToken? expectedPreviewIssuance = null)
    {
        if (TryStartPostureTransition(target, expectedGeneration, expectedPreviewIssuance))
        {
            return;
        }

        await PlayBaseAsync(target, expectedGeneration, expectedPreviewIssuance).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs after a posture successor commits. It first tries a further posture transition for that
    /// generation. Otherwise it replays the base only when the catalog's base for the current
    /// posture and activity no longer matches the successor's destination base key, for example
    /// after the activity changed during the successor.
    /// </summary>
    private async Task ConvergeAfterSuccessorCommitAsync(
        CharacterRendererTarget target,
        PostureSuccessorTransaction committedSuccessor)
    {
        if (TryStartPostureTransition(target, committedSuccessor.Generation))
        {
            return;
        }

        var shouldResumeBase = false;
        lock (_gate)
        {
            var state = GetState(target);
            // Nothing is done when the target is inactive, the generation has moved on, or the
            // current posture has not yet reached the desired posture.
            if (!state.IsActive || state.Generation != committedSuccessor.Generation ||
                state.CurrentPosture != state.DesiredPosture)
            {
                return;
            }

            shouldResumeBase = MotionStateCatalog.ResolveBase(state.CurrentPosture, state.Activity) !=
                committedSuccessor.DestinationBaseDefinition.Key;
        }

        if (shouldResumeBase)
        {
            await PlayBaseAsync(target, committedSuccessor.Generation).ConfigureAwait(false);
        }
    }

    private async Task TryPlayPriorityAsync(
        CharacterRendererTarget target,
        MotionStateDefinition definition,
        MotionArbitrationRequest request,
        CancellationTokenSource? operationOwner = null)
    {
        System.ArgumentNullException.ThrowIfNull(request);
        // Without an owner the token is default, which can never be canceled, so the requested
        // play is not cancelable through this method.
        var operationOwnerToken = operationOwner?.Token ?? default;
        TargetState state;
        CancellationToken requestToken;
        PendingPriorityMotion pendingMotion;

        lock (_gate)
        {
            state = GetState(target);
            if (!state.IsActive || state.IsMotionIssuanceDeferred)
            {
                return;
            }

            // An owned request proceeds only while its source is still the recorded operation
            // owner and has not been canceled. Drag calls whose ownership was taken over stop
            // here.
            if (operationOwner is not null &&
                (!ReferenceEquals(state.PriorityMotionOperationOwner, operationOwner) ||
                 operationOwnerToken.IsCancellationRequested))
            {
                return;
            }

            // Priority motions are refused while a drag completion is in progress.
            if (state.ActiveDragCompletion is not null)
            {
                return;
            }

            var activeArbitrationPlayback = state.CurrentPlayback is { } activePlayback
                ? new MotionArbitrationPlayback(activePlayback.Kind, activePlayback.Priority)
                : null;
            // A pending request counts in arbitration only if it belongs to the current
            // generation, so a leftover from an older generation cannot block new requests.
            var pendingArbitrationRequest = state.PendingPriorityMotion is { Generation: var pendingGeneration } pending &&
                    pendingGeneration == state.Generation
                ? pending.Request
                : null;
            // The policy sees activity, drag state, whether a posture transition is targeted, the
            // pending request and the kind and priority of what is playing. Any decision other
            // than Allowed drops the request silently.
            var decision = _motionArbitrationPolicy.Evaluate(
                new MotionArbitrationState(
                    state.Activity,
                    state.IsDragActive,
                    state.TransitionTarget != MotionPosture.Unspecified,
                    pendingArbitrationRequest,
                    activeArbitrationPlayback),
                request);
            if (decision != MotionArbitrationDecision.Allowed)
            {
                return;
            }

            // Request ids rise per target, so the finally block can tell this pending entry apart
            // from one written by a later request.
            var requestId = state.NextPriorityMotionRequestId + 1;
            state.NextPriorityMotionRequestId = requestId;
            pendingMotion = new PendingPriorityMotion(
                requestId,
                state.Generation,
                request,
                operationOwner);
            state.PendingPriorityMotion = pendingMotion;
            requestToken = operationOwnerToken;
        }

        try
        {
            var play = await PlayDefinitionAsync(
                target,
                definition,
                null,
                0,
                requestToken,
                null,
                request,
                pendingMotion).ConfigureAwait(false);
            // A stale play belongs to a superseded state, and no follow-up is issued for it.
            if (play.IsStale)
            {
                return;
            }

            // Follow-up maintenance runs only when the play was not queued and the definition is
            // Spot or Temporary. For example, an unqueued Drag gets no follow-up here, because
            // PlayDragAsync handles its own resumption.
            var shouldResumeMaintenance = !play.Result.Queued;
            if (shouldResumeMaintenance)
            {
                shouldResumeMaintenance =
                    definition.Kind == MotionPlaybackRequestKind.Spot ||
                    definition.Kind == MotionPlaybackRequestKind.Temporary;
            }

            if (shouldResumeMaintenance)
            {
                if (TryStartPostureTransition(target, play.Generation))
                {
                    return;
                }

                bool needsBaseCue;
                lock (_gate)
                {
                    state = GetState(target);
                    // A base cue is issued only if nothing has started playing in the same
                    // generation since the priority play finished.
                    needsBaseCue = state.IsActive &&
                        state.Generation == play.Generation &&
                        state.CurrentPlayback is null;
                }

                if (needsBaseCue)
                {
                    await PlayBaseAsync(target, play.Generation).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            lock (_gate)
            {
                state = GetState(target);
                // The pending entry is cleared only if it is still this request's entry. A newer
                // request's entry stays in place for arbitration.
                if (IsSamePendingPriorityMotion(state.PendingPriorityMotion, pendingMotion))
                {
                    state.PendingPriorityMotion = null;
                }
            }
        }
    }

    /// <summary>
    /// Starts a base-motion transaction for the current posture and activity. Preview targets also
    /// need a current normal-motion issuance token from the renderer. The lease is copied out of
    /// the lock so the renderer calls below run unlocked.
    /// </summary>
    private async Task PlayBaseAsync(
        CharacterRendererTarget target,
        long? expectedGeneration = null,
        RendererNormalMotionIssuanceToken? expectedPreviewIssuance = null)
    {
        RendererOwnerLease ownerLease;
        RendererNormalMotionIssuanceToken? previewIssuance = null;

        lock (_gate)
        {
            var state = GetState(target);
            if (!CanStartBaseTransactionLocked(state, expectedGeneration) ||
                state.OwnerLease is not { } currentLease)
            {
                return;
            }

            ownerLease = currentLease;
        }

        if (target == CharacterRendererTarget.Preview)
        {
            RendererNormalMotionIssuanceToken previewToken;
            bool issuanceCurrent;
            // A retained token is reused only if it was issued for this same lease and the
            // renderer still reports it current. Otherwise a fresh token is captured.
            if (expectedPreviewIssuance is { } retainedPreviewIssuance)
            {
                previewToken = retainedPreviewIssuance;
                issuanceCurrent = retainedPreviewIssuance.OwnerLease == ownerLease &&
                    _renderer.IsCurrentNormalMotionIssuance(retainedPreviewIssuance);
            }
            else
            {
                issuanceCurrent = _renderer.TryCaptureNormalMotionIssuance(ownerLease, out previewToken);
            }

            // Without a current issuance, recovery is armed under the lock only while base work is
            // still allowed for the same lease. It is seeded outside the lock, and no transaction
            // is created.
            if (!issuanceCurrent)
            {
                var shouldSeedRecovery = false;
                lock (_gate)
                {
                    var state = GetState(target);
                    if (CanStartBaseTransactionLocked(state, expectedGeneration) &&
                        state.OwnerLease == ownerLease)
                    {
                        EnsurePendingPreviewIssuanceRecoveryLocked(state, ownerLease);
                        shouldSeedRecovery = true;
                    }
                }

                if (shouldSeedRecovery)
                {
                    SeedCurrentPreviewIssuanceRecovery(ownerLease);
                }

                return;
            }

            previewIssuance = previewToken;
        }

        BaseMotionTransaction transaction;
        lock (_gate)
        {
            var state = GetState(target);
            // Re-checked because state may have changed during the unlocked renderer calls above.
            if (!CanStartBaseTransactionLocked(state, expectedGeneration) ||
                state.OwnerLease != ownerLease)
            {
                return;
            }

            var base_ = MotionStateCatalog.ResolveBase(state.CurrentPosture, state.Activity);
            var definition = MotionStateCatalog.Get(base_);
            // An intent is identified by generation, motion intent revision, base key and lease.
            // Repeating the same resolution inside one revision gives an equal intent, which is
            // refused below. Once the revision changes, the intent differs and the key can be
            // tried again.
            var intent = new BaseMotionIntent(
                state.Generation,
                state.MotionIntentRevision,
                definition.Key,
                ownerLease);
            if (state.FailedMotionIntent == intent ||
                state.ActiveBaseTransaction?.Intent == intent)
            {
                // The current-intent terminal fault remains the presentation
                // truth. Only an announced newer intent can retry this key.
                return;
            }

            var transactionId = state.NextBaseTransactionId + 1;
            state.NextBaseTransactionId = transactionId;
            transaction = new BaseMotionTransaction(
                transactionId,
                intent,
                definition,
                previewIssuance);
            // Registering the transaction as active is what the later currency checks compare
            // against. Other paths abandon it by clearing or replacing this field.
            state.ActiveBaseTransaction = transaction;
        }

        // The transaction intentionally survives asynchronous asset I/O and
        // controller startup. Superseded drag/maintenance/posture work sees its
        // cancellation and will rewrite only this exact continuation.
        await PlayBaseTransactionAsync(
            target,
            transaction,
            BaseMotionCandidateTier.RequestedCharacter).ConfigureAwait(false);
    }

    /// <summary>
    /// Each tier is tried in order from the starting tier. Before each try it confirms the
    /// transaction is still current and captures the committed grounding. It then resolves a
    /// candidate and starts the renderer player. The first candidate that starts is published as
    /// the current playback. Fallback categories advance to the next tier, other failures end the
    /// transaction, and running out of tiers records a RetryMotion failure.
    /// </summary>
    private async Task PlayBaseTransactionAsync(
        CharacterRendererTarget target,
        BaseMotionTransaction transaction,
        BaseMotionCandidateTier startingTier)
    {
        string? failureMessage = null;
        // These defaults apply only if no tier records a failure, for example when the enumeration
        // yields no tiers.
        MotionPlaybackFailureCategory failureCategory = MotionPlaybackFailureCategory.AssetUnavailable;

        foreach (var tier in EnumerateBaseCandidateTiers(startingTier))
        {
            // A newer committed grounding may have arrived while an earlier
            // candidate was rejected.
            CommittedGroundingSnapshot? frozenSource;
            lock (_gate)
            {
                var state = GetState(target);
                if (!IsCurrentBaseTransaction(state, transaction))
                {
                    return;
                }

                frozenSource = state.CommittedGrounding;
            }

            MotionPlaybackResolution resolution;
            // Preview transactions pass their captured issuance token, which lets resolution
            // report that the renderer context was superseded.
            if (transaction.PreviewIssuanceToken is { } issuance)
            {
                resolution = await _playback.ResolveBaseCandidateAsync(
                    transaction.Intent.OwnerLease,
                    transaction.Definition.Key,
                    tier,
                    issuance,
                    _lifetimeCancellation.Token).ConfigureAwait(false);
            }
            else
            {
                resolution = await _playback.ResolveBaseCandidateAsync(
                    transaction.Intent.OwnerLease,
                    transaction.Definition.Key,
                    tier,
                    _lifetimeCancellation.Token).ConfigureAwait(false);
            }
            // A stale issuance is treated as a superseded renderer context and deferred, not
            // reported as a failure.
            if (resolution.IssuanceStale)
            {
                DeferBaseTransactionForSupersededRendererContext(target, transaction);
                return;
            }
            var request = resolution.Request;
            // A missing request or base snapshot is a candidate failure. Its message and category
            // are kept so that an exhausted loop reports the last failure seen.
            if (request is null || request.BaseSnapshot is not { } baseSnapshot)
            {
                var category = NormalizeBaseFailureCategory(
                    resolution.FailureCategory,
                    null);
                failureMessage = resolution.FailureMessage;
                failureCategory = category;
                if (CanAdvanceBaseFallback(
                        category,
                        null))
                {
                    continue;
                }

                HandleBaseTransactionFailureBeforeQueue(
                    target,
                    transaction,
                    category,
                    resolution.FailureMessage ?? "Base motion candidate resolution failed.");
                return;
            }

            // Do not await renderer warmup while holding the coordinator lock.
            var start = await _rendererMotionPlayer.StartAsync(
                request,
                _lifetimeCancellation.Token).ConfigureAwait(false);
            var handle = start.Handle;
            if (handle is null)
            {
                // Once the orchestrator's lifetime is canceled, a failed start is always classed
                // as Canceled, whatever category the player reported.
                var category = _lifetimeCancellation.IsCancellationRequested
                    ? MotionPlaybackFailureCategory.Canceled
                    : NormalizeBaseFailureCategory(
                        start.FailureCategory,
                        null);
                failureMessage = start.Message;
                failureCategory = category;
                if (CanAdvanceBaseFallback(
                        category,
                        null))
                {
                    continue;
                }

                HandleBaseTransactionFailureBeforeQueue(target, transaction, category, start.Message);
                return;
            }

            var shouldCancel = false;
            ActivePlayback? activePlayback = null;
            lock (_gate)
            {
                var state = GetState(target);
                // The started handle is published only if the transaction is still current and the
                // request is not superseded. Otherwise the handle is canceled outside the lock,
                // and the transaction is cleared only if it is still the active one.
                shouldCancel = !IsCurrentBaseTransaction(state, transaction) ||
                    IsPlaybackRequestSuperseded(state, transaction.Definition, 0, null, null);
                if (!shouldCancel)
                {
                    // The playback is recorded as PendingPlaying with the grounding captured at
                    // the start of this tier's iteration, and it keeps the transaction for later
                    // continuation.
                    activePlayback = new ActivePlayback(
                        handle,
                        transaction.Definition.Key,
                        MotionPlaybackRequestKind.BaseState,
                        transaction.Definition.Priority,
                        transaction.Definition.TargetPosture,
                        transaction.Intent.Generation,
                        0,
                        request.Snapshot,
                        frozenSource,
                        baseSnapshot,
                        ActivePlaybackRole.OrdinaryBase,
                        ActivePlaybackPhase.PendingPlaying,
                        transaction,
                        null);
                    state.CurrentPlayback = activePlayback;
                }
                else
                {
                    var completedTransactionId = state.ActiveBaseTransaction?.TransactionId;
                    if (completedTransactionId == transaction.TransactionId)
                    {
                        state.ActiveBaseTransaction = null;
                    }
                }
            }

            if (shouldCancel)
            {
                handle.Cancel();
                return;
            }

            // Observation starts outside the lock, and no further tiers are tried after a
            // candidate has started.
            ObservePlayback(target, activePlayback!);
            return;
        }

        // Reached only when every tier failed with a category that allowed fallback. The failure
        // is recorded under the lock and announced outside it.
        PreviewBaseMotionFailure? failure = null;
        lock (_gate)
        {
            failure = MarkBaseTransactionFailedLocked(
                GetState(target),
                transaction,
                failureCategory,
                null,
                PreviewBaseMotionRecoveryKind.RetryMotion,
                failureMessage ?? "No base-motion candidate could be queued.");
        }

        NotifyPreviewBaseMotionExhausted(failure);
    }

    /// <summary>
    /// The normalized category selects a disposition. AwaitReissue defers for renderer recovery,
    /// and Cleanup drops a still-current transaction without a failure. Any other disposition
    /// records a failed intent with a category-specific recovery kind and a default message when
    /// none was given.
    /// </summary>
    private void HandleBaseTransactionFailureBeforeQueue(
        CharacterRendererTarget target,
        BaseMotionTransaction transaction,
        MotionPlaybackFailureCategory failureCategory,
        string message)
    {
        failureCategory = NormalizeBaseFailureCategory(
            failureCategory,
            null);
        var disposition = ResolveBaseMotionFailureDisposition(
            failureCategory,
            null);
        if (disposition == BaseMotionFailureDisposition.AwaitReissue)
        {
            DeferBaseTransactionForSupersededRendererContext(target, transaction);
            return;
        }

        PreviewBaseMotionFailure? failure = null;
        lock (_gate)
        {
            var state = GetState(target);
            // A transaction that has been superseded meanwhile is left alone and no failure is
            // announced.
            if (!IsCurrentBaseTransaction(state, transaction))
            {
                return;
            }

            if (disposition == BaseMotionFailureDisposition.Cleanup)
            {
                state.ActiveBaseTransaction = null;
                return;
            }

            message = string.IsNullOrWhiteSpace(message)
                ? "Base motion playback failed before queue acceptance."
                : message;
            failure = MarkBaseTransactionFailedLocked(
                state,
                transaction,
                failureCategory,
                null,
                ResolvePreviewBaseMotionRecoveryKind(failureCategory),
                message);
        }

        NotifyPreviewBaseMotionExhausted(failure);
    }

    /// <summary>
    /// Releases the transaction if it is still active. For the Preview target, recovery is armed
    /// only while the target is active and still on the transaction's lease and generation, and it
    /// is seeded after the lock is released.
    /// </summary>
    private void DeferBaseTransactionForSupersededRendererContext(
        CharacterRendererTarget target,
        BaseMotionTransaction transaction)
    {
        var shouldRefreshRendererGeneration = false;
        lock (_gate)
        {
            var state = GetState(target);
            var activeTransactionId = state.ActiveBaseTransaction?.TransactionId;
            if (activeTransactionId == transaction.TransactionId)
            {
                state.ActiveBaseTransaction = null;
            }

            if (target == CharacterRendererTarget.Preview &&
                state.IsActive &&
                state.OwnerLease == transaction.Intent.OwnerLease &&
                state.Generation == transaction.Intent.Generation)
            {
                // Synchronize the issuance basis with the replacement renderer
                // after the stale snapshot is released.
                EnsurePendingPreviewIssuanceRecoveryLocked(
                    state,
                    transaction.Intent.OwnerLease);
                shouldRefreshRendererGeneration = true;
            }
        }

        if (shouldRefreshRendererGeneration)
        {
            SeedCurrentPreviewIssuanceRecovery(transaction.Intent.OwnerLease);
        }
    }

    /// <summary>
    /// Must be called with _gate held. Base work is blocked while a posture transition is targeted,
    /// a drag completion or temporary motion is active, an operation owns an active drag, or a
    /// Drag, Spot or Temporary playback is current. A null expected generation skips the generation
    /// check.
    /// </summary>
    private static bool CanStartBaseTransactionLocked(
        TargetState state,
        long? expectedGeneration)
    {
        return state.IsActive &&
            !state.IsMotionIssuanceDeferred &&
            state.OwnerLease.HasValue &&
            state.ActiveDragCompletion is null &&
            (!expectedGeneration.HasValue || state.Generation == expectedGeneration.Value) &&
            state.TransitionTarget == MotionPosture.Unspecified &&
            (!state.IsDragActive || state.PriorityMotionOperationOwner is null) &&
            state.ActiveTemporary is null &&
            state.CurrentPlayback?.Kind is not (
                MotionPlaybackRequestKind.Drag or
                MotionPlaybackRequestKind.Spot or
                MotionPlaybackRequestKind.Temporary);
    }
}
