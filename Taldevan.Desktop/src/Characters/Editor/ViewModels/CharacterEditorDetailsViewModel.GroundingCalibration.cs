/*
 * Manages the character editor's cancellable side operations and the grounding-calibration
 * workflow for a motion slot in the preview. Download and motion-preview operations each pair a
 * revision counter with a CancellationOperation under _operationCancellationSync. Starting a new
 * one cancels its predecessor, and an operation counts as current only while both its revision and
 * its cancellation object still match the fields. Opening a calibration runs on the dispatcher
 * under _previewLifecycleGate, creates a GroundingCalibrationOperation with a fresh session id and
 * claims a body-motion override and a preview-host calibration. It then prepares the assignment,
 * hands the preview's playback over and queues calibration playback, rechecking after most awaits
 * that the session is still current. Apply, Clear and Cancel all end in
 * CompleteGroundingCalibration, which detaches the operation, finishes the body override, restores
 * normal preview motion and resets the view state.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using Taldevan.Desktop.Async;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;


namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class CharacterEditorDetailsViewModel
{
    /// <summary>
    /// Bumps the revision and swaps in a new CancellationOperation linked to the caller's token,
    /// inside one lock so both fields always describe the same download. The returned pair is what
    /// IsCurrentOfficialVrmDownloadOperation later compares against.
    /// </summary>
    private (int Revision, CancellationOperation Cancellation) BeginOfficialVrmDownloadOperation(
        CancellationToken cancellationToken)
    {
        CancellationOperation? previous;
        CancellationOperation cancellation;
        int revision;
        lock (_operationCancellationSync)
        {
            revision = ++_officialVrmDownloadRevision;
            previous = _officialVrmDownloadCancellation;
            cancellation = new CancellationOperation(cancellationToken);
            _officialVrmDownloadCancellation = cancellation;
        }

        // The previous download is cancelled only after the lock is released, so whatever that
        // cancellation triggers never runs while _operationCancellationSync is held.
        previous?.Cancel();
        return (revision, cancellation);
    }

    /// <summary>
    /// Returns true only if the authoring operation is still current, this download's own
    /// cancellation has not fired, and no later Begin or Cancel call has replaced it. For example,
    /// if revision 3 was handed out and a second download bumped the counter to 4, the check fails
    /// for the first one even though its token is still live.
    /// </summary>
    private bool IsCurrentOfficialVrmDownloadOperation(
        LocalAuthoringOperation operation,
        int revision,
        CancellationOperation cancellation)
    {
        if (!IsCurrentLocalAuthoringOperation(operation)
            || cancellation.IsCancellationRequested)
        {
            return false;
        }

        lock (_operationCancellationSync)
        {
            // Both parts are compared: the revision catches a Cancel that only bumps the counter
            // and nulls the field, and the reference check catches a field that another operation
            // has replaced.
            return revision == _officialVrmDownloadRevision
                && ReferenceEquals(
                    _officialVrmDownloadCancellation,
                    cancellation);
        }
    }

    /// <summary>
    /// Bumping the revision without creating a new operation invalidates any download still in
    /// flight. Its IsCurrent check then fails even if it ignores its token.
    /// </summary>
    private void CancelOfficialVrmDownloadOperation()
    {
        CancellationOperation? cancellation;
        lock (_operationCancellationSync)
        {
            _officialVrmDownloadRevision++;
            cancellation = _officialVrmDownloadCancellation;
            _officialVrmDownloadCancellation = null;
        }

        cancellation?.Cancel();
    }

    /// <summary>
    /// Same begin pattern as the download path, but the new cancellation is linked to the authoring
    /// operation's token. The result is wrapped in a MotionPreviewOperation so callers carry the
    /// authoring operation, revision and cancellation together.
    /// </summary>
    private MotionPreviewOperation BeginMotionPreviewOperation(
        LocalAuthoringOperation authoring)
    {
        CancellationOperation? previous;
        CancellationOperation cancellation;
        int revision;
        lock (_operationCancellationSync)
        {
            revision = ++_motionPreviewRevision;
            previous = _motionPreviewCancellation;
            cancellation = new CancellationOperation(authoring.CancellationToken);
            _motionPreviewCancellation = cancellation;
        }

        previous?.Cancel();
        return new MotionPreviewOperation(authoring, revision, cancellation);
    }

    /// <summary>
    /// Current means the authoring operation is still current, this preview's cancellation has not
    /// fired, and its revision and cancellation object still match the fields.
    /// </summary>
    private bool IsCurrentMotionPreviewOperation(MotionPreviewOperation operation)
    {
        if (!IsCurrentLocalAuthoringOperation(operation.Authoring)
            || operation.Cancellation.IsCancellationRequested)
        {
            return false;
        }

        lock (_operationCancellationSync)
        {
            return operation.Revision == _motionPreviewRevision
                && ReferenceEquals(
                    _motionPreviewCancellation,
                    operation.Cancellation);
        }
    }

    /// <summary>
    /// Invalidates the running motion preview by advancing the revision, then cancels it outside
    /// the lock.
    /// </summary>
    private void CancelMotionPreviewOperation()
    {
        CancellationOperation? cancellation;
        lock (_operationCancellationSync)
        {
            _motionPreviewRevision++;
            cancellation = _motionPreviewCancellation;
            _motionPreviewCancellation = null;
        }

        cancellation?.Cancel();
    }

    /// <summary>
    /// Clears the shared field only if it still holds this cancellation, so a finishing operation
    /// never erases a newer one that replaced it. Dispose is called either way, because the caller
    /// owns the instance it was given.
    /// </summary>
    private void CompleteOfficialVrmListOperation(CancellationOperation cancellation)
    {
        lock (_operationCancellationSync)
        {
            if (ReferenceEquals(_officialVrmListCancellation, cancellation))
            {
                _officialVrmListCancellation = null;
            }
        }

        cancellation.Dispose();
    }

    private void CompleteOfficialVrmDownloadOperation(
        CancellationOperation cancellation)
    {
        lock (_operationCancellationSync)
        {
            if (ReferenceEquals(_officialVrmDownloadCancellation, cancellation))
            {
                _officialVrmDownloadCancellation = null;
            }
        }

        cancellation.Dispose();
    }

    private void CompleteMotionPreviewOperation(CancellationOperation cancellation)
    {
        lock (_operationCancellationSync)
        {
            if (ReferenceEquals(_motionPreviewCancellation, cancellation))
            {
                _motionPreviewCancellation = null;
            }
        }

        cancellation.Dispose();
    }

    /// <summary>
    /// Records the current draft's fingerprint as the saved state, which later comparisons against
    /// BuildCharacterEditorFingerprint rely on.
    /// </summary>
    private void CaptureCharacterEditorSavedFingerprint()
    {
        Session.SavedFingerprint = BuildCharacterEditorFingerprint();
    }

    private string BuildCharacterEditorFingerprint()
    {
        // With no draft loaded the fingerprint is an empty string. Otherwise it combines the draft
        // with the expression map currently in the editor, so expression edits count as changes
        // too.
        return CharacterEditorDraft is { } draft
            ? CharacterEditorDraftFingerprint.Create(
                draft,
                BuildExpressionMapFromEditor())
            : string.Empty;
    }

    [RelayCommand]
    private void RemoveCharacterMotion(CharacterMotionSlotView? motion)
    {
        // Motion slots cannot be removed while a calibration is open, because the open calibration
        // targets one of them.
        if (IsGroundingCalibrationOpen)
        {
            return;
        }

        CharacterEditorDraft?.RemoveMotion(motion);
        // After a removal the preview's motion source is resynchronised so it no longer refers to
        // the removed slot.
        SyncCharacterEditorPreviewMotionSource();
    }

    [RelayCommand]
    private async Task PreviewCharacterMotionAsync(CharacterMotionSlotView? motion)
    {
        if (motion is null) return;
        await PlayPreviewMotionAssignmentAsync(motion).ConfigureAwait(false);
    }

    /// <summary>
    /// This is the command's CanExecute check. It also requires the motion to still belong to one
    /// of the draft's motion groups, so a stale slot view from a replaced draft is refused.
    /// </summary>
    private bool CanOpenGroundingCalibration(CharacterMotionSlotView? motion)
    {
        return !_disposed
            && !Session.IsSaving
            && !IsGroundingCalibrationOpen
            && IsPreviewPresentationReady
            && motion is not null
            && motion.CanCalibrateGrounding
            && CharacterEditorDraft?.MotionGroups
                .SelectMany(static group => group.Motions)
                .Contains(motion) == true;
    }

    /// <summary>
    /// A stricter, lock-held version of the open check, evaluated on the dispatcher inside
    /// _previewLifecycleGate. It requires the calibration state to be Closed with no operation
    /// stored, and the captured preview operation to still be current.
    /// </summary>
    private bool CanStartGroundingCalibrationUnsafe(
        CharacterMotionSlotView motion,
        PreviewOperationToken previewOperation)
    {
        return !_disposed
            && !Session.IsSaving
            && GroundingCalibrationState == GroundingCalibrationState.Closed
            && _groundingCalibrationOperation is null
            && IsPreviewPresentationReady
            && IsCurrentPreviewOperationUnsafe(
                previewOperation.OwnerLease,
                previewOperation.LifecycleVersion)
            && motion.CanCalibrateGrounding
            && CharacterEditorDraft?.MotionGroups
                .SelectMany(static group => group.Motions)
                .Contains(motion) == true;
    }

    [RelayCommand(CanExecute = nameof(CanOpenGroundingCalibration))]
    private async Task OpenGroundingCalibrationAsync(
        CharacterMotionSlotView? motion)
    {
        // The check is repeated because a command can be invoked directly, bypassing CanExecute.
        if (!CanOpenGroundingCalibration(motion) || motion is null)
        {
            return;
        }

        // Captures the preview operation the calibration will bind to. The check is rerun
        // afterwards in case state changed while capturing.
        if (!TryCaptureCurrentPreviewOperation(out var previewOperation)
            || !CanOpenGroundingCalibration(motion))
        {
            return;
        }

        // Only motion states with a catalog definition can be calibrated; the definition supplies
        // the posture used for the floor inset.
        if (!MotionStateCatalog.TryGet(
                new MotionStateKey(motion.State),
                out var definition))
        {
            _notifications.SetStatus(
                "このモーションは接地位置を校正できません。",
                NotificationType.Error);
            return;
        }

        GroundingCalibrationOperation? calibration = null;
        // The default is Superseded, so a dispatcher callback that exits early without setting a
        // result is treated as a lost race rather than a renderer failure.
        var startResult = GroundingCalibrationStartResult.Superseded;
        MotionAssignmentSpec? preparedAssignment;
        try
        {
            await _dispatcher.DispatchAsync(() =>
            {
                lock (_previewLifecycleGate)
                {
                    if (!CanStartGroundingCalibrationUnsafe(
                            motion,
                            previewOperation))
                    {
                        startResult = GroundingCalibrationStartResult.Superseded;
                        return;
                    }

                    // Session ids come from a checked increment, so overflow throws instead of
                    // wrapping. For example, a sequence of 4 gives session 5.
                    var sessionId = checked(_groundingCalibrationSessionSequence + 1);
                    _groundingCalibrationSessionSequence = sessionId;
                    calibration = new GroundingCalibrationOperation(
                        sessionId,
                        previewOperation,
                        motion,
                        motion.BuildPreviewAssignment(),
                        definition.Posture,
                        motion.ConfiguredGroundingOffsetMeters,
                        _shutdownToken);
                    // The operation is stored before any renderer call, so the IsCurrent checks
                    // made by other paths see this session from this point on.
                    _groundingCalibrationOperation = calibration;
                    ClearPreviewBaseMotionRecoveryUnsafe();
                    GroundingCalibrationTarget = motion;
                    // The working offset starts at the motion's configured offset as resolved by
                    // ResolveRuntime, set without a live update because no calibration playback
                    // exists yet.
                    SetGroundingCalibrationWorkingOffsetWithoutLiveUpdate(
                        MotionGroundingOffset.ResolveRuntime(
                            motion.ConfiguredGroundingOffsetMeters));
                    GroundingCalibrationStatusText =
                        "校正用モーションを準備しています…";
                    GroundingCalibrationState =
                        GroundingCalibrationState.Opening;

                    // The view-state setters above run while the lock is held, so currency is
                    // checked again before the renderer is touched.
                    if (!IsCurrentGroundingCalibrationUnsafe(sessionId))
                    {
                        startResult = GroundingCalibrationStartResult.Superseded;
                        return;
                    }

                    // The body override can only be taken from the accepted normal-motion issuance
                    // of this same preview owner lease, and only while the renderer still treats
                    // that issuance as current.
                    if (_acceptedPreviewNormalMotionIssuance is
                            RendererNormalMotionIssuanceToken issuance
                        && issuance.OwnerLease == calibration.PreviewOperation.OwnerLease
                        && _renderer.IsCurrentNormalMotionIssuance(issuance)
                        && _bodyMotion.TryBeginPreviewCalibrationOverride(
                            issuance,
                            out var overrideToken))
                    {
                        calibration.BodyOverrideToken = overrideToken;
                        calibration.RendererCalibrationBegun = true;
                        // The preview host also has to enter calibration for the expected model
                        // identity. The identity it returns replaces the expected one for this
                        // session.
                        if (_previewPresentationExpectedModelIntentIdentity
                                is ModelIntentIdentity expectedModelIntentIdentity
                            && _previewHost.TryBeginPreviewCalibration(
                                calibration.PreviewOperation.OwnerLease,
                                expectedModelIntentIdentity,
                                issuance,
                                out var presentationIssuance)
                            && presentationIssuance is not null)
                        {
                            calibration.ExpectedModelIntentIdentity =
                                presentationIssuance.Identity;
                            // Even after both steps succeed, the session must still be current to
                            // count as Started.
                            startResult = IsCurrentGroundingCalibrationUnsafe(sessionId)
                                ? GroundingCalibrationStartResult.Started
                                : GroundingCalibrationStartResult.Superseded;
                            return;
                        }

                        // If the host refused, the body override taken just above is abandoned so
                        // it does not stay claimed without a calibration.
                        calibration.RendererCalibrationBegun = false;
                        _bodyMotion.AbandonPreviewCalibrationOverride(overrideToken);
                    }

                    // Rollback on rejection: the operation is detached and the sequence moves past
                    // this session id, so the next open gets a new one. For example, with session
                    // 5 the sequence becomes Max(5,5)+1 = 6 and the next session is 7.
                    _groundingCalibrationOperation = null;
                    _groundingCalibrationSessionSequence =
                        checked(Math.Max(_groundingCalibrationSessionSequence, sessionId) + 1);
                    ResetGroundingCalibrationViewStateCore();
                    startResult =
                        GroundingCalibrationStartResult.RendererRejected;
                }
            }).ConfigureAwait(false);

            // A superseded start may already have created an operation, which is cancelled by
            // session id. If the start was superseded before creation, there is nothing to clean
            // up.
            if (startResult == GroundingCalibrationStartResult.Superseded)
            {
                if (calibration is not null)
                {
                    CancelGroundingCalibrationSession(calibration.SessionId);
                }

                return;
            }

            // The rejection path already reset state under the lock, so only pending work is
            // cancelled and the user is told.
            if (startResult == GroundingCalibrationStartResult.RendererRejected)
            {
                calibration?.CancelPendingOperations();
                _notifications.SetStatus(
                    "Previewの校正モードを開始できませんでした。",
                    NotificationType.Error);
                return;
            }

            if (calibration is null)
            {
                return;
            }

            // The assignment is prepared outside the lock, on the calibration's own token, so
            // cancelling the session stops the preparation as well.
            preparedAssignment = await PreparePreviewAssignmentAsync(
                calibration.Assignment,
                calibration.PreviewOperation,
                calibration.CancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            if (calibration is not null)
            {
                CancelGroundingCalibrationSession(calibration.SessionId);
            }

            return;
        }
        catch (Exception ex)
        {
            // The failure is reported only if this session was still current, or was never
            // created. A stale session's error is dropped silently.
            var current = calibration is null
                || IsCurrentGroundingCalibration(calibration.SessionId);
            if (calibration is not null)
            {
                CancelGroundingCalibrationSession(calibration.SessionId);
            }

            if (current)
            {
                _notifications.SetStatus(
                    "校正用モーションの準備に失敗しました: " + ex.Message,
                    NotificationType.Error);
            }

            return;
        }

        if (calibration is null)
        {
            return;
        }

        // A null preparation result is treated as a silent cancellation, with no error shown.
        if (preparedAssignment is null)
        {
            CancelGroundingCalibrationSession(calibration.SessionId);
            return;
        }

        // The prepared assignment is stored only while the session is still current.
        // AssignmentPrepared is one of the flags that TryQueueGroundingCalibrationPlaybackAsync
        // requires.
        var preparedAssignmentRetained = false;
        lock (_previewLifecycleGate)
        {
            if (IsCurrentGroundingCalibrationUnsafe(calibration.SessionId))
            {
                calibration.Assignment = preparedAssignment;
                calibration.AssignmentPrepared = true;
                preparedAssignmentRetained = true;
            }
        }

        if (!preparedAssignmentRetained)
        {
            CancelGroundingCalibrationSession(calibration.SessionId);
            return;
        }

        // Marketplace assignments skip the file check. Any other assignment needs an existing
        // local VRMA path before playback is attempted.
        var assetPath = preparedAssignment.Asset.Path;
        if (!IsMarketplaceMotionAssignment(preparedAssignment)
            && (string.IsNullOrWhiteSpace(assetPath)
                || !File.Exists(assetPath)))
        {
            FailGroundingCalibration(
                calibration.SessionId,
                "校正対象のVRMAファイルが見つかりません。",
                PreviewCalibrationOverrideCompletionReason.Cancel);
            return;
        }

        try
        {
            var transferred = false;
            lock (_previewLifecycleGate)
            {
                if (IsCurrentGroundingCalibrationUnsafe(calibration.SessionId))
                {
                    // Cancels the preview's current motion playback for this owner lease, which
                    // hands the preview over to calibration. A false result means the handover did
                    // not happen.
                    transferred = _renderer.QueueCancelMotionPlayback(
                        calibration.PreviewOperation.OwnerLease,
                        null);
                }
            }

            // If the session is still current, a failed handover is reported to the user.
            // Otherwise the session is only cleaned up.
            if (!transferred)
            {
                if (IsCurrentGroundingCalibration(calibration.SessionId))
                {
                    FailGroundingCalibration(
                        calibration.SessionId,
                        "表示中のPreviewを接地校正へ引き継げませんでした。",
                        PreviewCalibrationOverrideCompletionReason.Cancel);
                }
                else
                {
                    CancelGroundingCalibrationSession(calibration.SessionId);
                }

                return;
            }

            await TryQueueGroundingCalibrationPlaybackOrCloseAsync(
                calibration.SessionId).ConfigureAwait(false);
            // Queueing can finish after the session was superseded, so leftover state for this id
            // is cancelled.
            if (!IsCurrentGroundingCalibration(calibration.SessionId))
            {
                CancelGroundingCalibrationSession(calibration.SessionId);
            }
        }
        catch (OperationCanceledException)
        {
            CancelGroundingCalibrationSession(calibration.SessionId);
        }
        catch (Exception ex)
        {
            var current = IsCurrentGroundingCalibration(calibration.SessionId);
            CancelGroundingCalibrationSession(calibration.SessionId);
            if (current)
            {
                _notifications.SetStatus(
                    "接地校正の再生開始に失敗しました: " + ex.Message,
                    NotificationType.Error);
            }
        }
    }

    /// <summary>
    /// Queues calibration playback at most once per session. It snapshots everything under the
    /// lock, shows the ground guide, then asks the playback controller to play the prepared
    /// assignment with the current working offset.
    /// </summary>
    private async Task TryQueueGroundingCalibrationPlaybackAsync(
        long sessionId)
    {
        GroundingCalibrationOperation? calibration;
        RendererPreviewCalibrationIssuanceToken issuanceToken;
        // A fresh playback id is generated for each attempt. It is stored on the operation so
        // CompleteGroundingCalibration can queue a cleanup cancel for exactly this playback.
        var playbackId = Guid.NewGuid().ToString("N");
        double workingOffsetMeters;
        double floorInsetPx;
        lock (_previewLifecycleGate)
        {
            // Exits quietly unless the session is current, the renderer calibration has begun, the
            // assignment is prepared, queueing has not started yet, and the renderer can issue a
            // calibration token for this owner lease.
            if (!IsCurrentGroundingCalibrationUnsafe(sessionId)
                || _groundingCalibrationOperation is not { } currentCalibration
                || !currentCalibration.RendererCalibrationBegun
                || !currentCalibration.AssignmentPrepared
                || currentCalibration.PlaybackQueueStarted
                || !_renderer.TryCapturePreviewCalibrationIssuance(
                    currentCalibration.PreviewOperation.OwnerLease,
                    out issuanceToken))
            {
                return;
            }

            calibration = currentCalibration;
            // The offset and floor inset are read while the lock is held, so playback starts from
            // one consistent snapshot even if the UI changes the working offset afterwards.
            workingOffsetMeters = MotionGroundingOffset.ResolveRuntime(
                GroundingCalibrationWorkingOffsetMeters);
            floorInsetPx = ResolveGroundingCalibrationFloorInsetPx(
                currentCalibration.Posture);
            // PlaybackQueueStarted is set before the lock is released, so a concurrent call fails
            // the guard above and cannot queue a second playback.
            currentCalibration.PlaybackQueueStarted = true;
            currentCalibration.IssuanceToken = issuanceToken;
            currentCalibration.PlaybackId = playbackId;
        }

        // The floor guide uses the posture-specific inset. If it cannot be shown, the session
        // fails with Cancel before any motion plays.
        if (!_renderer.QueuePreviewCalibrationStageGrounding(
                issuanceToken,
                floorInsetPx))
        {
            FailGroundingCalibration(
                sessionId,
                "接地ガイドを表示できませんでした。",
                PreviewCalibrationOverrideCompletionReason.Cancel);
            return;
        }

        await _dispatcher.DispatchAsync(() =>
        {
            if (IsCurrentGroundingCalibration(sessionId))
            {
                GroundingCalibrationStatusText =
                    "校正用モーションの再生開始を待っています…";
            }
        }).ConfigureAwait(false);
        // The dispatcher hop is an await, so currency is checked again before the longer playback
        // request.
        if (!IsCurrentGroundingCalibration(sessionId))
        {
            CancelGroundingCalibrationSession(sessionId);
            return;
        }

        // Reads the assignment stored during opening, which is the prepared one because
        // AssignmentPrepared was required above.
        var assignment = calibration.Assignment;
        MotionPlaybackQueueResult playback;
        try
        {
            playback = await _motionPlaybackController
                .PlayPreviewCalibrationAssignmentAsync(
                    issuanceToken,
                    assignment,
                    workingOffsetMeters,
                    playbackId,
                    calibration.CancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            CancelGroundingCalibrationSession(sessionId);
            return;
        }
        catch (Exception ex)
        {
            FailGroundingCalibration(
                sessionId,
                "校正用モーションを再生できませんでした: " + ex.Message,
                PreviewCalibrationOverrideCompletionReason.Cancel);
            return;
        }

        // The result is kept only if both the session and the renderer issuance token are still
        // current. A playback queued for a replaced issuance is discarded through a session
        // cancel.
        var outcomeRetained = false;
        lock (_previewLifecycleGate)
        {
            if (IsCurrentGroundingCalibrationUnsafe(sessionId)
                && _renderer.IsCurrentPreviewCalibrationIssuance(issuanceToken))
            {
                outcomeRetained = true;
            }
        }
        if (!outcomeRetained)
        {
            CancelGroundingCalibrationSession(sessionId);
            return;
        }

        // A playback that was not queued fails the session using the controller's own message.
        if (!playback.Queued)
        {
            FailGroundingCalibration(
                sessionId,
                playback.Message,
                PreviewCalibrationOverrideCompletionReason.Cancel);
            return;
        }

        await _dispatcher.DispatchAsync(() =>
        {
            if (IsCurrentGroundingCalibration(sessionId))
            {
                GroundingCalibrationStatusText = "モーションを読み込んでいます…";
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps queueing so any exception closes the session. It then checks whether the preview owner
    /// was suspended because no resident model matched.
    /// </summary>
    private async Task TryQueueGroundingCalibrationPlaybackOrCloseAsync(
        long sessionId)
    {
        try
        {
            await TryQueueGroundingCalibrationPlaybackAsync(sessionId)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            CancelGroundingCalibrationSession(sessionId);
            return;
        }
        catch (Exception ex)
        {
            var current = IsCurrentGroundingCalibration(sessionId);
            CancelGroundingCalibrationSession(sessionId);
            if (current)
            {
                _notifications.SetStatus(
                    "校正用モーションを再生できませんでした: " + ex.Message,
                    NotificationType.Error);
            }
            return;
        }

        if (!IsCurrentGroundingCalibration(sessionId))
        {
            CancelGroundingCalibrationSession(sessionId);
            return;
        }

        // A NoMatchingResident suspension means the current VRM cannot be applied to the preview.
        // The session therefore fails with ModelContextFailed, which makes completion restore
        // without resident context.
        if (_renderer.PreviewOwner.IssuanceState is
            PreviewIssuanceState.SuspendedState
            {
                Reason: PreviewIssuanceSuspensionReason.NoMatchingResident
            })
        {
            FailGroundingCalibration(
                sessionId,
                "現在のVRMをPreviewへ適用できないため接地校正を開始できませんでした。",
                PreviewCalibrationOverrideCompletionReason.ModelContextFailed);
        }
    }

    /// <summary>
    /// Resets the working offset and its text field together, so the bound text does not show a
    /// stale value.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUseGroundingCalibrationControls))]
    private void SetGroundingOffsetZero()
    {
        GroundingCalibrationWorkingOffsetMeters = 0d;
        SynchronizeGroundingCalibrationWorkingOffsetText(0d);
    }

    [RelayCommand(CanExecute = nameof(CanApplyGroundingCalibration))]
    private void ApplyGroundingCalibration()
    {
        if (!CanApplyGroundingCalibration)
        {
            return;
        }

        // The value is resolved before completion, so the target receives the same
        // runtime-normalised offset that playback used.
        var value = MotionGroundingOffset.ResolveRuntime(
            GroundingCalibrationWorkingOffsetMeters);
        // The commit runs only if this call actually detaches an open operation. On false nothing
        // was applied, and no success message is shown.
        if (!CompleteGroundingCalibration(
                PreviewCalibrationOverrideCompletionReason.Apply,
                operation => operation.Target.ApplyGroundingCalibration(value)))
        {
            return;
        }

        _notifications.SetStatus(
            "接地位置を編集内容へ反映しました。",
            NotificationType.Success);
    }

    [RelayCommand(CanExecute = nameof(CanUseGroundingCalibrationControls))]
    private void ClearGroundingCalibration()
    {
        if (!CompleteGroundingCalibration(
                PreviewCalibrationOverrideCompletionReason.Clear,
                operation => operation.Target.ClearGroundingCalibration()))
        {
            return;
        }

        _notifications.SetStatus(
            "接地位置の校正を解除しました。",
            NotificationType.Information);
    }

    /// <summary>
    /// Cancelling is allowed whenever the calibration is open, regardless of whether saving or
    /// preview readiness would block other controls.
    /// </summary>
    private bool CanCancelGroundingCalibration()
    {
        return IsGroundingCalibrationOpen;
    }

    [RelayCommand(CanExecute = nameof(CanCancelGroundingCalibration))]
    private void CancelGroundingCalibration()
    {
        CompleteGroundingCalibration(
            PreviewCalibrationOverrideCompletionReason.Cancel);
    }

    /// <summary>
    /// Ends the current calibration, or only the session given by expectedSessionId. It commits the
    /// edit if a commit is provided, then restores the preview. It returns true only when the
    /// commit, editor sync and renderer restore all succeed.
    /// </summary>
    private bool CompleteGroundingCalibration(
        PreviewCalibrationOverrideCompletionReason reason,
        Action<GroundingCalibrationOperation>? commit = null,
        long? expectedSessionId = null)
    {
        // Undefined enum values are rejected up front, because the reason decides which restore
        // branch runs below.
        if (!Enum.IsDefined(reason))
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }

        GroundingCalibrationOperation? calibration;
        // Detaching the operation and advancing the sequence in one lock means at most one caller
        // completes a given session. Later IsCurrent checks for that id fail.
        lock (_previewLifecycleGate)
        {
            calibration = _groundingCalibrationOperation;
            if (calibration is null
                || (expectedSessionId is { } sessionId
                    && calibration.SessionId != sessionId))
            {
                return false;
            }

            _groundingCalibrationOperation = null;
            _groundingCalibrationSessionSequence =
                checked(Math.Max(
                    _groundingCalibrationSessionSequence,
                    calibration.SessionId) + 1);
        }

        // Pending preparation and playback work is cancelled before renderer cleanup, so it cannot
        // requeue anything.
        calibration.CancelPendingOperations();
        // After a transport reset the renderer side is gone. Only the body override is closed, no
        // commit runs, and false is returned.
        if (_renderer.PreviewOwner.IssuanceState is
                PreviewIssuanceState.SuspendedState
                {
                    Reason: PreviewIssuanceSuspensionReason.TransportReset
                })
        {
            CompleteBodyCalibrationOverride(
                calibration,
                PreviewCalibrationOverrideCompletionReason.TransportReset);
            ResetGroundingCalibrationViewState();
            return false;
        }

        // The suspension state is captured before cleanup and commit run. The restore branch uses
        // it when no resident-context proof can be created.
        var noMatchingResident = _renderer.PreviewOwner.IssuanceState is
            PreviewIssuanceState.SuspendedState
            {
                Reason: PreviewIssuanceSuspensionReason.NoMatchingResident
            };
        // ModelContextFailed restores without a resident context. Every other reason restores
        // pending a model context and then tries to prove the resident context.
        var recoverModelContext = reason ==
            PreviewCalibrationOverrideCompletionReason.ModelContextFailed;
        // TransportReset and PageLeave skip restoring normal motion entirely.
        var restoreNormalMotion = reason !=
            PreviewCalibrationOverrideCompletionReason.TransportReset &&
            reason != PreviewCalibrationOverrideCompletionReason.PageLeave;
        // Only Apply and Clear change the draft, so only they resync the editor's preview motion
        // source.
        var synchronizeEditorMotion = reason is
            PreviewCalibrationOverrideCompletionReason.Apply or
            PreviewCalibrationOverrideCompletionReason.Clear;
        var bodyOverrideCompleted = false;
        var committed = false;
        try
        {
            // A cleanup cancel is queued only when renderer calibration began and a playback id
            // was assigned, meaning a playback may actually be running.
            if (calibration.RendererCalibrationBegun
                && !string.IsNullOrWhiteSpace(calibration.PlaybackId))
            {
                _renderer.QueuePreviewCalibrationCleanupCancel(
                    calibration.PreviewOperation.OwnerLease,
                    calibration.PlaybackId);
            }

            // committed is set only after the commit returns. A throwing commit therefore produces
            // the shutdown-failure message rather than the "applied but not synced" one.
            commit?.Invoke(calibration);
            committed = commit is not null;
            // If the draft changed but the preview could not follow it, the body override is
            // closed as ModelContextFailed and the preview is suspended. The edit stays applied
            // and false is returned.
            if (synchronizeEditorMotion
                && !SyncCharacterEditorPreviewMotionSource())
            {
                bodyOverrideCompleted = true;
                CompleteBodyCalibrationOverride(
                    calibration,
                    PreviewCalibrationOverrideCompletionReason
                        .ModelContextFailed);
                SuspendPreviewAfterGroundingCalibrationSyncFailure(
                    calibration);
                _notifications.SetStatus(
                    "接地位置の変更は編集内容へ反映されましたが、Previewへの同期に失敗しました。Previewを開き直してください。",
                    NotificationType.Error);
                return false;
            }

            // The flag is set before the call, so the catch block never completes the body
            // override a second time.
            bodyOverrideCompleted = true;
            CompleteBodyCalibrationOverride(calibration, reason);
            if (calibration.RendererCalibrationBegun && restoreNormalMotion)
            {
                if (recoverModelContext)
                {
                    _renderer.RestorePreviewNormalWithoutResidentContext(
                        calibration.PreviewOperation.OwnerLease);
                }
                else
                {
                    _renderer.RestorePreviewNormalPendingModelContext(
                        calibration.PreviewOperation.OwnerLease);
                }
            }

            // Restoring pending a model context needs proof of the resident context. A proof for a
            // different model suspends the preview instead of marking it ready.
            if (calibration.RendererCalibrationBegun
                && restoreNormalMotion
                && !recoverModelContext)
            {
                if (_previewHost.TryCreateResidentContextProof(
                        CharacterRendererTarget.Preview,
                        out var residentContextProof)
                    && residentContextProof is not null)
                {
                    var readyOutcome = _renderer.MarkPreviewReady(
                        calibration.PreviewOperation.OwnerLease,
                        residentContextProof);
                    if (readyOutcome ==
                        RendererOwnerMutationOutcome.MismatchedResidentContext)
                    {
                        _renderer.SuspendPreviewForNoMatchingResident(
                            calibration.PreviewOperation.OwnerLease);
                    }
                }
                else if (noMatchingResident)
                {
                    // With no proof and a NoMatchingResident suspension seen earlier, the preview
                    // is suspended again rather than left waiting.
                    _renderer.SuspendPreviewForNoMatchingResident(
                        calibration.PreviewOperation.OwnerLease);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            // The body override is always closed, using ModelContextFailed if the exception struck
            // before the normal completion.
            if (!bodyOverrideCompleted)
            {
                CompleteBodyCalibrationOverride(
                    calibration,
                    PreviewCalibrationOverrideCompletionReason
                        .ModelContextFailed);
            }
            SuspendPreviewAfterGroundingCalibrationSyncFailure(calibration);
            // The message tells the user whether their edit was already written to the draft
            // before the failure.
            var message = committed
                ? "接地位置の変更は編集内容へ反映されましたが、Previewへの同期に失敗しました: " +
                  ex.Message
                : "接地校正の終了処理に失敗しました: " + ex.Message;
            _notifications.SetStatus(
                message,
                NotificationType.Error);
            return false;
        }
        finally
        {
            // View state is reset on every path that got past the early returns, including the
            // sync-failure return and any exception.
            ResetGroundingCalibrationViewState();
        }
    }
}
