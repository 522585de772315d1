/*
 * Tears down the editor's preview and authoring state, supplies small static helpers for motion
 * and expression keys and status severity, drives the commands that create, edit, duplicate and
 * delete owned motion sets, and captures state for recovery. Motion set writes go through
 * MotionSetSaveDialog, which is built with three delegates that each get an access token and then
 * call the motion catalog client. After a save or delete succeeds, the open motion set dialog is
 * reloaded and a set is reselected. Dispose clears preview state under _previewLifecycleGate and
 * then unsubscribes handlers in its finally block. A second call to Dispose returns early.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.ExpressionEditor.ViewModels;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentIcons.Common;
using Velopack;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class CharacterEditorDetailsViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    private bool _isCharacterEditorDetailsEntering;

    public void Dispose()
    {
        // These flags are declared outside the try so that the finally block can see what the
        // locked section managed to do, even if a later step throws.
        var disposeLocalAuthoring = false;
        var restoreGrounding = false;
        GroundingCalibrationOperation? detachedGroundingCalibrationUnsafe = null;
        try
        {
            lock (_previewLifecycleGate)
            {
                // A repeated call leaves disposeLocalAuthoring false, so the finally block also
                // skips disposal and unsubscription.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                disposeLocalAuthoring = true;
                _hasUnsavedExplicitModelReplacement = false;
                // Work that captured the earlier version value can detect the change. The checked
                // keyword makes an overflow throw instead of wrapping back to a value already
                // used.
                _previewLifecycleVersion = checked(_previewLifecycleVersion + 1);
                // The lease is copied before the field is cleared because it is still needed to
                // ask the host for the current load request id and to deactivate the owner below.
                var capturedPreviewOwnerLease = _previewOwnerLease;
                var staleLoadRequestId = capturedPreviewOwnerLease is { } capturedPreviewOwnerLeaseValue
                    ? _previewHost.GetCurrentModelLoadRequestId(capturedPreviewOwnerLeaseValue)
                    : null;
                _previewOwnerLease = null;
                _previewPresentationId = null;
                _previewPresentationExpectedModelIntentIdentity = null;
                _acceptedPreviewPresentationPreparedReceipt = null;
                _acceptedPreviewNormalMotionIssuance = null;
                ClearPendingPreviewModelContextPublicationUnsafe();
                ClearPreviewBaseMotionRecoveryUnsafe();
                IsPreviewPresentationPrepared = false;
                IsPreviewPresentationReady = false;
                IsPreviewRetryAvailable = false;
                // The grounding calibration is detached while the lock is held. Its detached flag
                // and calibration object are carried out so that cancellation and completion can
                // run after the lock is released.
                var pageLeaveGroundingState = DetachGroundingCalibrationForPageLeaveUnsafe();
                restoreGrounding = pageLeaveGroundingState.Detached;
                detachedGroundingCalibrationUnsafe = pageLeaveGroundingState.Calibration;
                // Interlocked increments change the expression and motion library preview counters
                // atomically, so anything that compares against the old values sees them change.
                Interlocked.Increment(ref _expressionPreviewVersion);
                Interlocked.Increment(ref _motionLibraryPreviewVersion);
                if (capturedPreviewOwnerLease is { } capturedPreviewOwnerLeaseForDeactivation)
                {
                    // The task is stored rather than awaited. The callback turns off preview mode,
                    // deactivates the preview body motion target and clears the preview motion
                    // source.
                    _previewOwnerDeactivationTask = DeactivatePreviewOwnerAfterHostTransitionAsync(
                        capturedPreviewOwnerLeaseForDeactivation,
                        pageLeaveGroundingState.PlaybackId,
                        staleLoadRequestId,
                        () =>
                        {
                            Session.IsCharacterEditorPreviewMode = false;
                            _bodyMotion.DeactivateTarget(CharacterRendererTarget.Preview);
                            _motionPlaybackController.SetCharacterMotionSource(
                                CharacterRendererTarget.Preview,
                                source: null);
                        });
                }
            }
            // Pending local operations are cancelled before their container is disposed, and both
            // steps run outside the lock.
            CancelLocalAuthoringOperations();
            _localAuthoringOperations.Dispose();
            detachedGroundingCalibrationUnsafe?.CancelPendingOperations();
            if (detachedGroundingCalibrationUnsafe is { } groundingCalibration)
            {
                // The detached calibration is completed with the PageLeave reason. This runs only
                // when a calibration was actually detached.
                CompleteBodyCalibrationOverride(
                    groundingCalibration,
                    PreviewCalibrationOverrideCompletionReason.PageLeave);
            }

            if (restoreGrounding)
            {
                // The grounding view state is reset only when detaching reported success.
                ResetGroundingCalibrationViewState();
            }
        }
        finally
        {
            // This repeats the cancellation from the try block so that it still happens if an
            // earlier step in the try throws.
            detachedGroundingCalibrationUnsafe?.CancelPendingOperations();
            // Only the call that set _disposed gets here. It disposes the owned dialogs, removes
            // every handler this view model attached, and finally stops observing the draft.
            if (disposeLocalAuthoring)
            {
                VrmModelPicker.Dispose();
                CharacterCardImageDialog.Dispose();
                ResponseTestMessages.CollectionChanged -= OnResponseTestMessagesCollectionChanged;
                MotionLibraryPicker.PropertyChanged -= OnMotionLibraryPickerPropertyChanged;
                MotionSetDialog.PropertyChanged -= OnMotionSetDialogPropertyChanged;
                MotionSetSaveDialog.PropertyChanged -= OnMotionSetSaveDialogPropertyChanged;
                VoicepacketPicker.PropertyChanged -= OnLocalAuthoringModalPropertyChanged;
                VrmModelPicker.PropertyChanged -= OnLocalAuthoringModalPropertyChanged;
                CharacterCardImageDialog.PropertyChanged -= OnLocalAuthoringModalPropertyChanged;
                MotionLibraryPicker.Dispose();
                MotionSetDialog.Dispose();
                MotionSetSaveDialog.Dispose();
                _session.PropertyChanged -= OnSessionPropertyChanged;
                _renderer.VrmExpressionCatalogChanged -= OnVrmExpressionCatalogChanged;
                _renderer.MotionPlaybackStateChanged -= OnGroundingCalibrationPlaybackStateChanged;
                _renderer.PreviewPresentationPrepared -= OnPreviewPresentationPrepared;
                _renderer.PreviewFramePresented -= OnPreviewFramePresented;
                _renderer.PreviewFramePresentationInvalidated -= OnPreviewFramePresentationInvalidated;
                _renderer.TransportResetStarted -= OnGroundingCalibrationTransportResetStarted;
                _bodyMotion.PreviewBaseMotionExhausted -= OnPreviewBaseMotionExhausted;
                _agent.SnapshotChanged -= ApplyAgentAvailabilitySnapshot;
                ObserveDraft(null);
            }
        }
    }

    /// <summary>
    /// A null, empty or whitespace target maps to StandingBaseWaiting. Any other string is used
    /// as-is without trimming, so " walk " keeps its spaces.
    /// </summary>
    private static MotionStateKey ParseMotionStateKey(string? target)
    {
        return new MotionStateKey(string.IsNullOrWhiteSpace(target)
            ? MotionStateKey.StandingBaseWaiting.Value
            : target);
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "Block" or any unknown value maps to None.
    /// </summary>
    private static ExpressionOverrideMode ToProtoOverrideMode(string value)
    {
        return value switch
        {
            "block" => ExpressionOverrideMode.Block,
            "blend" => ExpressionOverrideMode.Blend,
            _ => ExpressionOverrideMode.None
        };
    }

    /// <summary>
    /// For example, preset "Custom" with the name "smile" gives "custom:smile", and "custom" with a
    /// null name gives "custom:". Any other preset is returned unchanged and customName is ignored.
    /// </summary>
    private static string BuildExpressionKey(string preset, string? customName)
    {
        return string.Equals(preset, "custom", StringComparison.OrdinalIgnoreCase)
            ? "custom:" + (customName ?? string.Empty)
            : preset;
    }

    /// <summary>
    /// The first choice is a neutral preset with no custom name. Otherwise the first expression is
    /// returned, or null when the sequence is empty. The sequence may be enumerated twice.
    /// </summary>
    internal static CharacterExpressionEditorItemView? SelectInitialCharacterExpression(
        IEnumerable<CharacterExpressionEditorItemView> expressions)
    {
        return expressions.FirstOrDefault(static expression =>
            expression.CustomName is null
            && string.Equals(expression.Preset, "neutral", StringComparison.OrdinalIgnoreCase))
            ?? expressions.FirstOrDefault();
    }

    /// <summary>
    /// The severity is inferred from substrings, checked in order: error terms, then warning terms,
    /// then success terms, and otherwise Information. The first matching group wins, so "Model
    /// loaded with error" is an Error even though it contains "loaded". Matching is by substring,
    /// so "unregistered" counts as Success.
    /// </summary>
    private static NotificationType ResolveStatusType(string message)
    {
        if (message.Contains("failed", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("error", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("rejected", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("invalid", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("not found", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("失敗", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("見つかりません", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("利用できません", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("未対応", StringComparison.OrdinalIgnoreCase))
        {
            return NotificationType.Error;
        }

        if (message.Contains("stopped", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("exited", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("中断", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("無効", StringComparison.OrdinalIgnoreCase))
        {
            return NotificationType.Warning;
        }

        if (message.Contains("registered", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("launched", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("listening", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("downloaded", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("queued", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("moved", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("loaded", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("playing", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("completed", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("transfer", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("キュー", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("追加しました", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("再生", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("ダウンロード済み", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("ありません", StringComparison.OrdinalIgnoreCase))
        {
            return NotificationType.Success;
        }

        return NotificationType.Information;
    }

    /// <summary>
    /// This is false when the dialog is not in the mine scope, when there is no selected set or
    /// details, when the owner id is null, or when the origin is anything other than "mine".
    /// </summary>
    public bool CanManageSelectedMotionSet =>
        MotionSetDialog.IsMineScope
        && MotionSetDialog.SelectedSet is { Details: { OwnerUserId: not null, Origin: "mine" } };

    /// <summary>
    /// Unlike managing a set, duplicating needs neither ownership nor a draft. The selected set
    /// only needs loaded details, the grounding calibration must be closed, and the save dialog
    /// must not be busy.
    /// </summary>
    public bool CanDuplicateSelectedMotionSet =>
        !IsGroundingCalibrationOpen
        && !MotionSetSaveDialog.IsBusy
        && MotionSetDialog.SelectedSet?.Details is not null;

    /// <summary>
    /// The save dialog receives the create, update and delete delegates plus the shutdown token.
    /// The PropertyChanged subscription made here is removed in Dispose.
    /// </summary>
    private void InitializeMotionSetAuthoring()
    {
        // Motion set authoring is owned by this feature VM and must be stopped together.
        MotionSetSaveDialog = new(
            CreateOwnedMotionSetAsync,
            UpdateOwnedMotionSetAsync,
            DeleteOwnedMotionSetAsync,
            _shutdownToken);
        MotionSetSaveDialog.PropertyChanged += OnMotionSetSaveDialogPropertyChanged;
    }

    /// <summary>
    /// A token is obtained first and then passed to the catalog call. Failures from either step
    /// propagate to the save dialog that invoked the delegate.
    /// </summary>
    private async Task<DesktopMotionSetDetails> CreateOwnedMotionSetAsync(
        Taldevan.Shared.BackendDesktop.Motions.CreateMotionSetRequest request,
        CancellationToken cancellationToken)
    {
        var accessToken = await RequireMotionCatalogAccessTokenAsync(cancellationToken)
            .ConfigureAwait(false);
        return await _motionCatalogClient
            .CreateMotionSetAsync(accessToken, request, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<DesktopMotionSetDetails> UpdateOwnedMotionSetAsync(
        Guid motionSetId,
        Taldevan.Shared.BackendDesktop.Motions.UpdateMotionSetRequest request,
        CancellationToken cancellationToken)
    {
        var accessToken = await RequireMotionCatalogAccessTokenAsync(cancellationToken)
            .ConfigureAwait(false);
        return await _motionCatalogClient
            .UpdateMotionSetAsync(accessToken, motionSetId, request, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The expected revision is passed straight through to the catalog client along with the set
    /// id.
    /// </summary>
    private async Task DeleteOwnedMotionSetAsync(
        Guid motionSetId,
        long expectedRevision,
        CancellationToken cancellationToken)
    {
        var accessToken = await RequireMotionCatalogAccessTokenAsync(cancellationToken)
            .ConfigureAwait(false);
        await _motionCatalogClient
            .DeleteMotionSetAsync(accessToken, motionSetId, expectedRevision, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Every editor-opening command shares this base gate: a draft must exist, grounding
    /// calibration must be closed, and the save dialog must not be busy.
    /// </summary>
    private bool CanOpenMotionSetSaveDialog()
    {
        return CharacterEditorDraft is not null
               && !IsGroundingCalibrationOpen
               && !MotionSetSaveDialog.IsBusy;
    }

    [RelayCommand(CanExecute = nameof(CanOpenMotionSetSaveDialog))]
    private void OpenMotionSetSaveDialog()
    {
        // The draft is checked again here because it can change between the CanExecute evaluation
        // and the command's execution.
        if (CharacterEditorDraft is not { } draft)
        {
            return;
        }

        IsMotionSetDeleteConfirmationVisible = false;
        MotionSetSaveDialog.OpenCreate(draft);
    }

    /// <summary>
    /// Editing an existing set requires both the base opening conditions and ownership through
    /// CanManageSelectedMotionSet.
    /// </summary>
    private bool CanOpenSelectedMotionSetEditor() =>
        CanOpenMotionSetSaveDialog() && CanManageSelectedMotionSet;

    [RelayCommand(CanExecute = nameof(CanOpenSelectedMotionSetEditor))]
    private void OpenSelectedMotionSetMetadataEditor()
    {
        if (MotionSetDialog.SelectedSet?.Details is not { } details)
        {
            return;
        }

        IsMotionSetDeleteConfirmationVisible = false;
        MotionSetSaveDialog.OpenUpdate(details);
    }

    [RelayCommand(CanExecute = nameof(CanOpenSelectedMotionSetEditor))]
    private void OpenSelectedMotionSetEditor()
    {
        if (CharacterEditorDraft is not { } draft
            || MotionSetDialog.SelectedSet?.Details is not { } details)
        {
            return;
        }

        IsMotionSetDeleteConfirmationVisible = false;
        MotionSetSaveDialog.OpenUpdate(draft, details);
    }

    /// <summary>
    /// This command is gated by the same property that OnMotionSetSaveDialogPropertyChanged raises,
    /// so the button state follows changes to the save dialog.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDuplicateSelectedMotionSet))]
    private void OpenSelectedMotionSetDuplicate()
    {
        if (MotionSetDialog.SelectedSet?.Details is not { } details)
        {
            return;
        }

        IsMotionSetDeleteConfirmationVisible = false;
        MotionSetSaveDialog.OpenDuplicate(details);
    }

    private bool CanCancelMotionSetSaveDialog()
    {
        return MotionSetSaveDialog.IsOpen && !MotionSetSaveDialog.IsBusy;
    }

    [RelayCommand(CanExecute = nameof(CanCancelMotionSetSaveDialog))]
    private void CancelMotionSetSaveDialog()
    {
        IsMotionSetDeleteConfirmationVisible = false;
        MotionSetSaveDialog.Close();
    }

    /// <summary>
    /// A reload is only offered when both dialogs are open, a revision conflict has been flagged,
    /// and no operation is running.
    /// </summary>
    private bool CanReloadMotionSetAfterConflict()
    {
        return MotionSetDialog.IsOpen
               && MotionSetSaveDialog.IsOpen
               && MotionSetSaveDialog.HasRevisionConflict
               && !MotionSetSaveDialog.IsBusy;
    }

    [RelayCommand(CanExecute = nameof(CanReloadMotionSetAfterConflict))]
    private async Task ReloadMotionSetAfterConflictAsync()
    {
        // The id is read before the dialog is closed, so it identifies the set that was being
        // edited when the command ran.
        var selectedSetId = MotionSetSaveDialog.EditingSetId;
        IsMotionSetDeleteConfirmationVisible = false;
        MotionSetSaveDialog.Close();
        // ConfigureAwait(true) resumes on the captured context, so the later status update and
        // property writes happen there.
        await RefreshOpenMotionSetDialogAfterMutationAsync(selectedSetId)
            .ConfigureAwait(true);
        _notifications.SetStatus(
            "モーションセットの最新内容を読み込みました。もう一度編集してください。",
            NotificationType.Information);
    }

    private bool CanSaveMotionSet()
    {
        return !IsGroundingCalibrationOpen && MotionSetSaveDialog.CanSave;
    }

    [RelayCommand(CanExecute = nameof(CanSaveMotionSet))]
    private async Task SaveMotionSetAsync()
    {
        // The mode is read before saving, so the message reflects the action that was started. A
        // null result means nothing was saved, and the method returns without any status message.
        var mode = MotionSetSaveDialog.Mode;
        var saved = await MotionSetSaveDialog.SaveAsync().ConfigureAwait(true);
        if (saved is null)
        {
            return;
        }

        IsMotionSetDeleteConfirmationVisible = false;
        await RefreshOpenMotionSetDialogAfterMutationAsync(saved.Id).ConfigureAwait(true);
        // Update mode gets one verb, and both create and duplicate get the other.
        var action = mode == MotionSetSaveDialogMode.Update ? "更新" : "保存";
        _notifications.SetStatus(
            $"{saved.Name} をモーションセットとして{action}しました。",
            NotificationType.Success);
    }

    /// <summary>
    /// The delete request is disabled while its confirmation is already showing, which stops a
    /// second request from stacking on the first.
    /// </summary>
    private bool CanRequestMotionSetDelete()
    {
        return MotionSetSaveDialog.CanDelete && !IsMotionSetDeleteConfirmationVisible;
    }

    [RelayCommand(CanExecute = nameof(CanRequestMotionSetDelete))]
    private void RequestMotionSetDelete()
    {
        IsMotionSetDeleteConfirmationVisible = true;
    }

    [RelayCommand]
    private void CancelMotionSetDelete()
    {
        IsMotionSetDeleteConfirmationVisible = false;
    }

    private bool CanConfirmMotionSetDelete()
    {
        return IsMotionSetDeleteConfirmationVisible && MotionSetSaveDialog.CanDelete;
    }

    [RelayCommand(CanExecute = nameof(CanConfirmMotionSetDelete))]
    private async Task ConfirmMotionSetDeleteAsync()
    {
        // The name is captured and trimmed before deletion, while the dialog still holds it, and
        // is used later in the success message.
        var deletedName = MotionSetSaveDialog.Name.Trim();
        IsMotionSetDeleteConfirmationVisible = false;
        if (!await MotionSetSaveDialog.DeleteAsync().ConfigureAwait(true))
        {
            return;
        }

        // After a delete, no id is passed, so the refresh selects the first remaining set.
        await RefreshOpenMotionSetDialogAfterMutationAsync(selectedSetId: null)
            .ConfigureAwait(true);
        _notifications.SetStatus(
            $"{deletedName} を削除しました。適用済みキャラクターのモーションは変更されません。",
            NotificationType.Success);
    }

    /// <summary>
    /// This does nothing when the motion set dialog is closed. If the requested id is not found
    /// after the reload, or the list is empty, null is passed to SelectSetAsync.
    /// </summary>
    private async Task RefreshOpenMotionSetDialogAfterMutationAsync(Guid? selectedSetId)
    {
        if (!MotionSetDialog.IsOpen)
        {
            return;
        }

        await MotionSetDialog.ReloadCommand.ExecuteAsync(null).ConfigureAwait(true);
        var selectedItem = selectedSetId is { } id
            ? MotionSetDialog.Sets.FirstOrDefault(item => item.Set.Id == id)
            : MotionSetDialog.Sets.FirstOrDefault();
        await MotionSetDialog.SelectSetAsync(selectedItem).ConfigureAwait(true);
    }

    private void OnMotionSetSaveDialogPropertyChanged(
        object? sender,
        PropertyChangedEventArgs e)
    {
        // A change to any of these six properties can affect the gates above, so all related
        // commands re-query CanExecute.
        if (e.PropertyName is nameof(MotionSetSaveDialogViewModel.IsOpen)
            or nameof(MotionSetSaveDialogViewModel.IsBusy)
            or nameof(MotionSetSaveDialogViewModel.Name)
            or nameof(MotionSetSaveDialogViewModel.Description)
            or nameof(MotionSetSaveDialogViewModel.EditingSetId)
            or nameof(MotionSetSaveDialogViewModel.ExpectedRevision))
        {
            OpenMotionSetSaveDialogCommand.NotifyCanExecuteChanged();
            OpenSelectedMotionSetEditorCommand.NotifyCanExecuteChanged();
            OpenSelectedMotionSetMetadataEditorCommand.NotifyCanExecuteChanged();
            OpenSelectedMotionSetDuplicateCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CanDuplicateSelectedMotionSet));
            CancelMotionSetSaveDialogCommand.NotifyCanExecuteChanged();
            ReloadMotionSetAfterConflictCommand.NotifyCanExecuteChanged();
            SaveMotionSetCommand.NotifyCanExecuteChanged();
            RequestMotionSetDeleteCommand.NotifyCanExecuteChanged();
            ConfirmMotionSetDeleteCommand.NotifyCanExecuteChanged();
        }

        // Only open and busy changes affect whether a local authoring modal is active.
        if (e.PropertyName is nameof(MotionSetSaveDialogViewModel.IsOpen)
            or nameof(MotionSetSaveDialogViewModel.IsBusy))
        {
            NotifyLocalAuthoringModalStateChanged();
        }

        // A conflict change only affects the reload command.
        if (e.PropertyName == nameof(MotionSetSaveDialogViewModel.HasRevisionConflict))
        {
            ReloadMotionSetAfterConflictCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// This is true while any one of the listed saves, assistant or test runs, generations, dialog
    /// operations or downloads is in progress.
    /// </summary>
    public bool HasInFlightUpdateWork =>
        Session.IsSaving
        || IsSystemPromptAssistantBusy
        || IsResponseTestBusy
        || CharacterCardImageDialog.IsGenerating
        || MotionSetSaveDialog.IsBusy
        || MotionLibraryPicker.IsBusy
        || MotionSetDialog.IsBusy
        || VrmModelPicker.IsDownloading;

    public CharacterExpressionMap CaptureRecoveryExpressions() =>
        BuildExpressionMapFromEditor();

    /// <summary>
    /// The key names written here must match those read in RestorePersistedInputStateAsync. The motion
    /// set and grounding entries are written only while their UI is open, so restore treats them as
    /// optional.
    /// </summary>
    public Dictionary<string, JsonElement> CaptureUpdateRecovery()
    {
        // The declared recovery inputs are captured first. The card image entries are added
        // afterwards under fixed keys, overwriting any existing value with the same key.
        var values = RecoveryInputValues.Capture(this, RecoveryInputs);
        values["CardImageInstruction"] = JsonSerializer.SerializeToElement(
            CharacterCardImageDialog.Instruction);
        values["CardImageResultPath"] = JsonSerializer.SerializeToElement(
            CharacterCardImageDialog.ResultImagePath);
        values["CardImageOpen"] = JsonSerializer.SerializeToElement(
            CharacterCardImageDialog.IsOpen);
        // The motion set entry is written only while the save dialog is open.
        if (MotionSetSaveDialog.IsOpen)
        {
            values["MotionSetDialog"] = JsonSerializer.SerializeToElement(
                MotionSetSaveDialog.CaptureUpdateRecovery());
        }
        // The grounding entry needs both an open calibration and a non-null target. It stores the
        // target's state and path along with the working offset in meters and its text form.
        if (IsGroundingCalibrationOpen
            && GroundingCalibrationTarget is { } groundingTarget)
        {
            values["Grounding"] = JsonSerializer.SerializeToElement(
                new GroundingRecovery(
                    groundingTarget.State,
                    groundingTarget.Path,
                    GroundingCalibrationWorkingOffsetMeters,
                    GroundingCalibrationWorkingOffsetText));
        }

        return values;
    }
}
