/*
 * Runs the character editor's preview lifecycle: stopping the preview, taking renderer events
 * (presentation prepared, frame presented, frame invalidated, base motion exhausted, model context
 * terminal) and republishing the preview's model context from the draft. State shared with the
 * rest of the class is guarded by _previewLifecycleGate, and the owner lease plus
 * _previewLifecycleVersion let each handler reject events that belong to an earlier preview run.
 * Renderer callbacks filter cheaply and hand off to _dispatcher; the Apply methods then recheck
 * under the lock and set observable properties only after releasing it. Stopping bumps the
 * version, clears the lease and runs owner deactivation behind two semaphores before the UI is
 * reset.
 */
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class CharacterEditorDetailsViewModel
    : ObservableObject,
        IDisposable
{
    /// <summary>
    /// Tears the preview down in three stages: clear lifecycle state under the lock and start owner
    /// deactivation, finish any detached grounding calibration, then await deactivation and reset
    /// the UI through the dispatcher. The lifecycle version captured here lets the final UI step
    /// see whether another stop or a new owner lease came in while it was awaiting.
    /// </summary>
    public async Task StopCharacterEditorPreviewAsync()
    {
        long lifecycleVersion;
        CancelMotionPreviewOperation();
        // Starts as "nothing detached", so if the locked section throws before the detach call,
        // the finally block has no calibration to complete.
        var pageLeaveGroundingState = (Detached: false, PlaybackId: string.Empty, Calibration: null as GroundingCalibrationOperation);
        Task deactivationTask;
        try
        {
            lock (_previewLifecycleGate)
            {
                // checked makes the increment throw OverflowException at long.MaxValue instead of
                // wrapping to a negative version; the finally block still runs with the default
                // grounding state.
                lifecycleVersion = checked(_previewLifecycleVersion + 1);
                _previewLifecycleVersion = lifecycleVersion;
                var ownerLease = _previewOwnerLease;
                // Read before the lease field is cleared, because the host looks the request up by
                // owner; with no lease it stays null.
                var modelLoadRequestId = ownerLease is { } currentOwner
                    ? _previewHost.GetCurrentModelLoadRequestId(currentOwner)
                    : null;
                _previewOwnerLease = null;
                _previewPresentationId = null;
                _previewPresentationExpectedModelIntentIdentity = null;
                _acceptedPreviewPresentationPreparedReceipt = null;
                _acceptedPreviewNormalMotionIssuance = null;
                ClearPendingPreviewModelContextPublicationUnsafe();
                ClearPreviewBaseMotionRecoveryUnsafe();
                pageLeaveGroundingState = DetachGroundingCalibrationForPageLeaveUnsafe();
                // Each counter is bumped atomically, so it moves even for readers that do not take
                // _previewLifecycleGate.
                Interlocked.Increment(ref _expressionPreviewVersion);
                Interlocked.Increment(ref _pettingPreviewVersion);
                Interlocked.Increment(ref _motionLibraryPreviewVersion);
                if (ownerLease is { } capturedOwner)
                {
                    // The cleanup lambda is not run here; it goes to the renderer's page-leave
                    // deactivation. The task is stored in the field so that a later stop can await
                    // it and ResetCompletedPreviewOwnerDeactivation can clear it.
                    _previewOwnerDeactivationTask =
                        DeactivatePreviewOwnerAfterHostTransitionAsync(
                            capturedOwner,
                            pageLeaveGroundingState.PlaybackId,
                            modelLoadRequestId,
                            () =>
                            {
                                Session.IsCharacterEditorPreviewMode = false;
                                _bodyMotion.DeactivateTarget(CharacterRendererTarget.Preview);
                                _motionPlaybackController
                                    .SetCharacterMotionSource(
                                        CharacterRendererTarget.Preview,
                                        null);
                            });
                }
                // With no lease this reads whatever task is already stored, so a second stop still
                // awaits a deactivation started by an earlier one, or the completed task.
                deactivationTask = _previewOwnerDeactivationTask;
            }
        }
        finally
        {
            // In a finally so the detached calibration is cancelled and its override completed
            // with PageLeave even when the locked section throws.
            pageLeaveGroundingState.Calibration?.CancelPendingOperations();
            if (pageLeaveGroundingState.Calibration is not null)
            {
                CompleteBodyCalibrationOverride(
                    pageLeaveGroundingState.Calibration,
                    PreviewCalibrationOverrideCompletionReason.PageLeave);
            }
        }
        // Runs outside the lock and only when a calibration was actually detached.
        if (pageLeaveGroundingState.Detached)
        {
            ResetGroundingCalibrationViewState();
        }
        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the
            // property reset below goes through _dispatcher.
            await deactivationTask.ConfigureAwait(false);
        }
        finally
        {
            // Runs even when deactivation faults, so a failed task is not awaited again by the
            // next stop.
            ResetCompletedPreviewOwnerDeactivation(deactivationTask);
        }
        await _dispatcher.DispatchAsync(() =>
        {
            lock (_previewLifecycleGate)
            {
                // Skips the reset when a newer stop has moved the version past the one captured
                // here, or when a lease has been set since. Example: this call captured version 7
                // and another stop made it 8, so only the later call resets the UI.
                if (_previewLifecycleVersion != lifecycleVersion
                    || _previewOwnerLease is not null)
                {
                    return;
                }
            }
            IsPreviewActive = false;
            IsPreviewPresentationPrepared = false;
            IsPreviewPresentationReady = false;
            IsPreviewRetryAvailable = false;
            PreviewStatusText = "Preview stopped";
            IsMotionPlaybackInProgress = false;
            MotionLibraryPicker.ClearPlayingState();
        })
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Holds the host-transition gate as the outer lock and the motion-queue gate as the inner one
    /// for the whole renderer call. The nested finally blocks release them in reverse order even
    /// when the renderer throws.
    /// </summary>
    private async Task DeactivatePreviewOwnerAfterHostTransitionAsync(
        RendererOwnerLease ownerLease,
        string calibrationPlaybackId,
        string? modelLoadRequestId,
        Action cleanup)
    {
        await _previewHostTransitionGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await _previewMotionQueueGate.WaitAsync().ConfigureAwait(false);
            try
            {
                await _renderer
                    .DeactivatePreviewOwnerForPageLeaveAsync(
                        ownerLease,
                        calibrationPlaybackId,
                        modelLoadRequestId,
                        cleanup)
                    .ConfigureAwait(false);
            }
            finally
            {
                _previewMotionQueueGate.Release();
            }
        }
        finally
        {
            _previewHostTransitionGate.Release();
        }
    }

    /// <summary>
    /// Does nothing for a task that is still running. ReferenceEquals keeps a newer deactivation
    /// task, started by another stop, from being replaced with Task.CompletedTask.
    /// </summary>
    private void ResetCompletedPreviewOwnerDeactivation(Task completedTask)
    {
        if (!completedTask.IsCompleted)
        {
            return;
        }
        lock (_previewLifecycleGate)
        {
            if (ReferenceEquals(_previewOwnerDeactivationTask, completedTask))
            {
                _previewOwnerDeactivationTask = Task.CompletedTask;
            }
        }
    }

    /// <summary>
    /// Drops terminals for targets other than Preview before dispatching, so only preview events
    /// reach ApplyModelContextTerminal on the dispatcher.
    /// </summary>
    public void HandleModelContextTerminal(
        RendererModelContextTerminalEvent terminal)
    {
        if (terminal.Target != CharacterRendererTarget.Preview)
        {
            return;
        }
        _dispatcher.Dispatch(() => ApplyModelContextTerminal(terminal));
    }

    private void OnPreviewPresentationPrepared(
        PreviewPresentationPreparedEvent prepared)
    {
        // Target is matched as the text "preview" in any letter case. Events with no presentation
        // ID are dropped before any dispatch.
        if (!string.Equals(
                prepared.Target,
                "preview",
                StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(prepared.PresentationId))
        {
            return;
        }
        _dispatcher.Dispatch(() => ApplyPreviewPresentationPrepared(prepared));
    }

    /// <summary>
    /// Accepts the receipt only when the model is not disposed, a lease exists, the presentation ID
    /// is current for that lease and version, and the renderer confirms the receipt; it then stores
    /// the correlation. The flag is raised after the lock is released.
    /// </summary>
    private void ApplyPreviewPresentationPrepared(
        PreviewPresentationPreparedEvent prepared)
    {
        lock (_previewLifecycleGate)
        {
            if (!_disposed
                && _previewOwnerLease is { } ownerLease
                && IsCurrentPreviewPresentationUnsafe(
                    ownerLease,
                    _previewLifecycleVersion,
                    prepared.PresentationId)
                && _renderer.IsCurrentPreviewPresentationPreparedReceipt(prepared))
            {
                _acceptedPreviewPresentationPreparedReceipt = prepared.Correlation;
            }
            else
            {
                return;
            }
        }
        IsPreviewPresentationPrepared = true;
    }

    private void OnPreviewFramePresented(
        PreviewFramePresentedEvent presented)
    {
        if (!string.Equals(
                presented.Target,
                "preview",
                StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(presented.PresentationId)
            || string.IsNullOrWhiteSpace(presented.PlaybackId))
        {
            return;
        }
        _dispatcher.Dispatch(() => ApplyPreviewFramePresented(presented));
    }

    /// <summary>
    /// Requires a current presentation and an expected model intent identity. The renderer's
    /// TryAcceptPreviewFramePresentedReceipt is checked last, so it is only asked when every local
    /// check has passed.
    /// </summary>
    private void ApplyPreviewFramePresented(
        PreviewFramePresentedEvent presented)
    {
        lock (_previewLifecycleGate)
        {
            if (!(_previewOwnerLease is { } ownerLease
                && IsCurrentPreviewPresentationUnsafe(
                    ownerLease,
                    _previewLifecycleVersion,
                    presented.PresentationId)
                && _previewPresentationExpectedModelIntentIdentity is not null
                && _renderer.TryAcceptPreviewFramePresentedReceipt(presented)))
            {
                return;
            }

            var normalMotionIssuance =
                presented.Correlation.NormalMotionIssuanceToken;
            // Keeps the highest issuance revision seen; an equal revision replaces the stored
            // token. Example: with revision 4 stored, an incoming 3 is ignored and an incoming 4
            // or 5 is stored.
            if (_acceptedPreviewNormalMotionIssuance is not { } existing
                || normalMotionIssuance.Revision >= existing.Revision)
            {
                _acceptedPreviewNormalMotionIssuance =
                    normalMotionIssuance;
            }
            // Rebuilds the prepared receipt from the frame's correlation, so a presented frame
            // also counts as an accepted preparation for this owner and endpoint.
            _acceptedPreviewPresentationPreparedReceipt =
                new PreviewPresentationPreparedReceiptCorrelation(
                    presented.Correlation.OwnerLease,
                    presented.Correlation.Endpoint,
                    presented.Correlation.RendererEndpointToken);
            // Clears base-motion recovery state inside the lock before the UI reports the preview
            // as live.
            ClearPreviewBaseMotionRecoveryUnsafe();
        }
        IsPreviewPresentationPrepared = true;
        IsPreviewPresentationReady = true;
        IsPreviewRetryAvailable = false;
        PreviewStatusText = "Live Preview";
    }

    /// <summary>
    /// Prefilters on the calling thread before dispatching;
    /// ApplyPreviewFramePresentationInvalidated repeats the same check because the lease or version
    /// may change before the dispatched call runs.
    /// </summary>
    private void OnPreviewFramePresentationInvalidated(
        PreviewFramePresentationInvalidatedEvent invalidated)
    {
        lock (_previewLifecycleGate)
        {
            // The invalidation must name a strictly newer issuance revision than the accepted one,
            // and a missing accepted token counts as 0. Example: with 4 accepted, revision 4 is
            // ignored and 5 proceeds; with none accepted, revision 0 is ignored.
            if (!(_previewOwnerLease is { } ownerLease
                && ownerLease == invalidated.OwnerLease
                && IsCurrentPreviewPresentationUnsafe(
                    ownerLease,
                    _previewLifecycleVersion,
                    invalidated.PresentationId)
                && (_acceptedPreviewNormalMotionIssuance?.Revision ?? 0)
                    < invalidated.NormalMotionIssuanceRevision))
            {
                return;
            }
        }
        _dispatcher.Dispatch(() =>
            ApplyPreviewFramePresentationInvalidated(invalidated));
    }

    private void ApplyPreviewFramePresentationInvalidated(
        PreviewFramePresentationInvalidatedEvent invalidated)
    {
        var shouldContinue = false;
        lock (_previewLifecycleGate)
        {
            if (!(_previewOwnerLease is { } ownerLease
                && ownerLease == invalidated.OwnerLease
                && IsCurrentPreviewPresentationUnsafe(
                    ownerLease,
                    _previewLifecycleVersion,
                    invalidated.PresentationId)
                && (_acceptedPreviewNormalMotionIssuance?.Revision ?? 0)
                    < invalidated.NormalMotionIssuanceRevision))
            {
                return;
            }
            // Shows the loading status only when there is no recorded failure, no retry in flight
            // and no pending publication, and the renderer owner is PreviewNormal with a ready
            // issuance. Otherwise only the ready flag drops and the status text stays as other
            // paths set it.
            shouldContinue =
                _previewBaseMotionFailure is null
                && !_previewBaseMotionRetryInFlight
                && !HasCurrentPendingPreviewModelContextPublicationUnsafe()
                && _renderer.PreviewOwner is { } owner
                && owner.OwnerState == PreviewOwnerState.PreviewNormal
                && owner.IssuanceState is PreviewIssuanceState.ReadyState;
        }
        IsPreviewPresentationReady = false;
        if (shouldContinue)
        {
            IsPreviewRetryAvailable = false;
            PreviewStatusText = "初期モーションを読み込み中";
        }
    }

    private void OnPreviewBaseMotionExhausted(
        PreviewBaseMotionFailure failure)
    {
        _dispatcher.Dispatch(() => ApplyPreviewBaseMotionExhausted(failure));
    }

    /// <summary>
    /// Throws on a null failure. The failure is ignored during grounding calibration, for another
    /// lease, for a non-current operation, without a presentation or expected identity, once the
    /// preview is ready, or when the renderer no longer treats the failure's issuance token as
    /// current.
    /// </summary>
    private void ApplyPreviewBaseMotionExhausted(
        PreviewBaseMotionFailure failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        lock (_previewLifecycleGate)
        {
            if (_disposed
                || _groundingCalibrationOperation is not null
                || _previewOwnerLease is not { } ownerLease
                || ownerLease != failure.Correlation.OwnerLease
                || !IsCurrentPreviewOperationUnsafe(
                    ownerLease,
                    _previewLifecycleVersion)
                || _previewPresentationId is null
                || _previewPresentationExpectedModelIntentIdentity is null
                || IsPreviewPresentationReady
                || !_renderer.IsCurrentNormalMotionIssuance(
                    failure.Correlation.NormalMotionIssuanceToken))
            {
                return;
            }
            // Records the failure and clears the in-flight flag, so the invalidation path stops
            // showing the loading status until the recovery state is cleared.
            _previewBaseMotionFailure = failure;
            _previewBaseMotionRetryInFlight = false;
        }
        IsPreviewPresentationReady = false;
        // Retry is offered for every recovery kind except NotRetryable, and the status text is
        // chosen from the same kind.
        IsPreviewRetryAvailable =
            failure.RecoveryKind != PreviewBaseMotionRecoveryKind.NotRetryable;
        PreviewStatusText = failure.RecoveryKind switch
        {
            PreviewBaseMotionRecoveryKind.ReloadModelContext =>
                "VRMの再読み込みが必要です",
            PreviewBaseMotionRecoveryKind.NotRetryable =>
                "初期モーションのデータが無効です",
            _ => "初期モーションを読み込めませんでした"
        };
    }

    /// <summary>
    /// Under the lock, decides what the terminal means for the preview and for an active grounding
    /// calibration. At most one of the three session IDs is set, and its calibration action runs
    /// only after the lock is released.
    /// </summary>
    private void ApplyModelContextTerminal(
        RendererModelContextTerminalEvent terminal)
    {
        long? completeSessionId = null;
        long? closeSessionId = null;
        long? queueSessionId = null;
        lock (_previewLifecycleGate)
        {
            var correlation = terminal.Correlation;
            // Matching is by lease generation rather than lease equality, and the terminal is
            // dropped unless preview mode is on and the operation is current.
            if (correlation is null
                || _previewOwnerLease is not { } currentOwner
                || currentOwner.Generation != correlation.OwnerLeaseGeneration
                || !Session.IsCharacterEditorPreviewMode
                || !IsCurrentPreviewOperationUnsafe(
                    currentOwner,
                    _previewLifecycleVersion))
            {
                return;
            }

            // While a calibration is open and the load chain is still running, the host is not
            // told. A terminal whose revision is older than the calibration's expected identity is
            // stale; a different identity at the same or a newer revision closes the calibration
            // as superseded; a matching or absent identity waits.
            if (_groundingCalibrationOperation is { } calibration
                && terminal.Outcome
                    == RendererLoadTerminalOutcome.AcceptedChainContinues)
            {
                if (calibration.ExpectedModelIntentIdentity is { } expected
                    && !expected.Equals(correlation.Identity))
                {
                    if (correlation.Identity.ModelIntentRevision
                        < expected.ModelIntentRevision)
                    {
                        return;
                    }
                    completeSessionId = calibration.SessionId;
                }
                else
                {
                    return;
                }
            }
            else
            {
                // Other outcomes go to the host with a callback that updates the preview state;
                // when the host rejects the terminal, calibration handling is skipped too.
                if (!_previewHost.TryApplyCurrentModelContextTerminal(
                        terminal,
                        () =>
                        {
                            // When the desired model is ready, a pending publication keeps the
                            // retry offered. Otherwise the current presentation is queued for
                            // commit against this identity, with allowCurrentMotion false.
                            if (terminal.Outcome
                                == RendererLoadTerminalOutcome
                                    .AcceptedCurrentDesiredReady)
                            {
                                ClearPreviewBaseMotionRecoveryUnsafe();
                                if (HasCurrentPendingPreviewModelContextPublicationUnsafe())
                                {
                                    IsPreviewPresentationReady = false;
                                    IsPreviewRetryAvailable = true;
                                    PreviewStatusText =
                                        PreviewModelContextPublicationRetryStatus;
                                }
                                else
                                {
                                    IsPreviewRetryAvailable = false;
                                    var presentationId = _previewPresentationId;
                                    if (!string.IsNullOrEmpty(presentationId))
                                    {
                                        QueueCommitPreviewPresentationForModelIntentUnsafe(
                                            currentOwner,
                                            _previewLifecycleVersion,
                                            presentationId,
                                            correlation.Identity,
                                            allowCurrentMotion: false);
                                    }
                                }
                                return;
                            }
                            // For these three failure outcomes, retry is offered when a
                            // publication is pending, or when an expected identity exists and
                            // issuance is suspended for NoMatchingResident.
                            if (terminal.Outcome
                                is RendererLoadTerminalOutcome.AcceptedFailedBarrier
                                    or RendererLoadTerminalOutcome
                                        .AcceptedFailurePublicationUnavailable
                                    or RendererLoadTerminalOutcome
                                        .AcceptedFailureInterrupted)
                            {
                                ClearPreviewBaseMotionRecoveryUnsafe();
                                IsPreviewPresentationReady = false;
                                if (HasCurrentPendingPreviewModelContextPublicationUnsafe())
                                {
                                    IsPreviewRetryAvailable = true;
                                    PreviewStatusText =
                                        PreviewModelContextPublicationRetryStatus;
                                    return;
                                }
                                IsPreviewRetryAvailable =
                                    _previewPresentationExpectedModelIntentIdentity is not null
                                    && _renderer.PreviewOwner.IssuanceState
                                        is PreviewIssuanceState.SuspendedState
                                        {
                                            Reason:
                                                PreviewIssuanceSuspensionReason
                                                .NoMatchingResident
                                        };
                                PreviewStatusText = "VRMの読み込みに失敗しました";
                            }
                        }))
                {
                    return;
                }
                // After the host accepts the terminal, a calibration waiting on a model identity
                // is failed on a failure outcome, gets its playback queued when the ready identity
                // matches, and is closed as superseded when it does not.
                if (_groundingCalibrationOperation is { } staleCompletingCalibration
                    && staleCompletingCalibration.ExpectedModelIntentIdentity
                        is { } staleExpected)
                {
                    if (terminal.Outcome
                        is RendererLoadTerminalOutcome.AcceptedFailedBarrier
                            or RendererLoadTerminalOutcome.AcceptedFailureInterrupted
                            or RendererLoadTerminalOutcome
                                .AcceptedFailurePublicationUnavailable)
                    {
                        closeSessionId = staleCompletingCalibration.SessionId;
                    }
                    else if (terminal.Outcome
                        == RendererLoadTerminalOutcome
                            .AcceptedCurrentDesiredReady)
                    {
                        if (staleExpected.Equals(correlation.Identity))
                        {
                            queueSessionId = staleCompletingCalibration.SessionId;
                        }
                        else
                        {
                            completeSessionId = staleCompletingCalibration.SessionId;
                        }
                    }
                }
            }
        }
        // The close path takes priority in the else-if chain, and each call runs outside
        // _previewLifecycleGate.
        if (closeSessionId.HasValue)
        {
            FailGroundingCalibration(
                closeSessionId.Value,
                "VRM model contextの適用に失敗したため接地校正を終了しました。",
                PreviewCalibrationOverrideCompletionReason.ModelContextFailed);
        }
        else if (completeSessionId.HasValue)
        {
            CloseGroundingCalibrationForModelIntentChange(
                completeSessionId.Value);
        }
        else if (queueSessionId.HasValue)
        {
            // Started without awaiting; the returned task is discarded.
            _ = TryQueueGroundingCalibrationPlaybackOrCloseAsync(
                queueSessionId.Value);
        }
    }

    /// <summary>
    /// Shows the status notification only when CompleteGroundingCalibration returns true for this
    /// session.
    /// </summary>
    private void CloseGroundingCalibrationForModelIntentChange(
        long sessionId)
    {
        if (CompleteGroundingCalibration(
            PreviewCalibrationOverrideCompletionReason
                .ModelIntentSuperseded,
            null,
            sessionId))
        {
            _notifications.SetStatus(
                "PreviewのVRMが更新されたため接地校正を終了しました。",
                NotificationType.Information);
        }
    }

    /// <summary>
    /// Builds the publish request from the current draft and throws when no draft exists.
    /// Assignments are all motions of every group, flattened in group order. The VrmIdentity keeps
    /// the path as given, while the load spec gets the full path and file name. Example:
    /// "models/a.vrm" stays in the identity, and the spec gets its absolute form and "a.vrm".
    /// </summary>
    private RendererModelContextPublishRequest CreatePreviewModelContextRequest(
        RendererOwnerLease ownerLease,
        string path,
        RendererModelContextPublishCause publishCause)
    {
        var draft = CharacterEditorDraft
            ?? throw new InvalidOperationException(
                "Character editor draft is unavailable.");
        var assignments = draft.MotionGroups
            .SelectMany(group => group.Motions)
            .Select(motion => motion.BuildPreviewAssignment())
            .ToArray();
        // The motions of a stored character resolve against its folder (an official VRM lies in
        // the shared model cache); otherwise against the VRM's folder. GetFullPath resolves
        // relative paths first; a null directory, as for a root path, throws.
        var directory = !string.IsNullOrWhiteSpace(draft.DirectoryPath)
            ? draft.DirectoryPath
            : Path.GetDirectoryName(Path.GetFullPath(path))
            ?? throw new InvalidOperationException(
                "Preview VRM directory is unavailable.");
        return new RendererModelContextPublishRequest(
            ownerLease,
            draft.CharacterId,
            new VrmIdentity(draft.VrmAssetId, path),
            VrmLoadSpec.FromExpressionMap(
                Path.GetFullPath(path),
                Path.GetFileName(path),
                draft.ExpressionMap),
            new RendererMotionSourceSnapshot(
                draft.CharacterId,
                directory,
                assignments),
            publishCause);
    }

    /// <summary>
    /// Republishes the preview model context and returns true only when a publication is accepted.
    /// A pending publication gets its request replaced and retried; a changed model identity
    /// reserves a new presentation and publishes through it as pending; an unchanged identity
    /// publishes straight to the host.
    /// </summary>
    private bool SyncCharacterEditorPreviewMotionSource()
    {
        PreviewPresentationReservation? retryReservation = null;
        try
        {
            lock (_previewLifecycleGate)
            {
                if (_groundingCalibrationOperation is not null
                    || _previewOwnerLease is not { } ownerLease
                    || string.IsNullOrWhiteSpace(PreviewVrmPath)
                    || !IsCurrentPreviewOperationUnsafe(
                        ownerLease,
                        _previewLifecycleVersion))
                {
                    return false;
                }
                var request = CreatePreviewModelContextRequest(
                    ownerLease,
                    PreviewVrmPath,
                    RendererModelContextPublishCause.ContinueCurrent);
                // A pending publication whose presentation is no longer current is dropped and
                // nothing is published.
                if (_pendingPreviewModelContextPublication is { } pending)
                {
                    if (!IsCurrentPreviewPresentationUnsafe(
                        pending.Presentation.OwnerLease,
                        pending.Presentation.LifecycleVersion,
                        pending.Presentation.PresentationId))
                    {
                        ClearPendingPreviewModelContextPublicationUnsafe(
                            pending.Presentation);
                        return false;
                    }
                    retryReservation = pending.Presentation;
                    var replacement = new PendingPreviewModelContextPublication(
                        pending.Presentation,
                        request);
                    _pendingPreviewModelContextPublication = replacement;
                    return TryPublishPendingPreviewModelContextUnsafe(
                            replacement)
                        == PreviewRetryAttemptOutcome.Accepted;
                }
                // With no expected identity there is nothing to compare the request with, so no
                // publication is attempted.
                if (_previewPresentationExpectedModelIntentIdentity is null)
                {
                    return false;
                }
                if (!IsSameModelIntentIdentity(
                    _previewPresentationExpectedModelIntentIdentity,
                    request))
                {
                    if (!TryReserveAndPreparePreviewPresentationUnsafe(
                        ownerLease,
                        _previewLifecycleVersion,
                        out var reservation,
                        preserveBaseMotionRecovery: false))
                    {
                        return false;
                    }
                    retryReservation = reservation;
                    var replacement = new PendingPreviewModelContextPublication(
                        reservation,
                        request);
                    _pendingPreviewModelContextPublication = replacement;
                    return TryPublishPendingPreviewModelContextUnsafe(
                            replacement)
                        == PreviewRetryAttemptOutcome.Accepted;
                }
                return _previewHost.PublishModelContext(request, out _);
            }
        }
        finally
        {
            // Runs after the lock is released, whether the code above returned or threw. The
            // reservation is marked pending with the retry status when it is still the current
            // pending publication, and with the reload status otherwise.
            if (retryReservation is { } reservation)
            {
                bool retryCurrent;
                lock (_previewLifecycleGate)
                {
                    retryCurrent =
                        IsPendingPreviewModelContextPublicationUnsafe(
                            reservation)
                        && IsCurrentPreviewPresentationUnsafe(
                            reservation.OwnerLease,
                            reservation.LifecycleVersion,
                            reservation.PresentationId);
                }
                MarkPreviewPresentationPending(
                    reservation,
                    retryCurrent
                        ? PreviewModelContextPublicationRetryStatus
                        : "VRMを再読み込み中",
                    retryCurrent);
            }
        }
    }

    /// <summary>
    /// Captures the lease and lifecycle version together under the lock and passes them to the
    /// overload. Without a lease it returns a completed task and does not sync.
    /// </summary>
    private Task SyncPreviewWindowAsync()
    {
        lock (_previewLifecycleGate)
        {
            return _previewOwnerLease is { } ownerLease
                ? SyncPreviewWindowAsync(
                    ownerLease,
                    _previewLifecycleVersion)
                : Task.CompletedTask;
        }
    }
}
