/*
 * Handles the character editor's commands and event reactions: binding blend shapes to the
 * selected expression, editing and trying out the system prompt, running response-test chats
 * against the draft, and following grounding-calibration playback and preview transport resets
 * from the renderer. Session and draft property changes are passed on to dependent properties and
 * to the CanExecute state of commands. Renderer-facing fields are read and changed under
 * _previewLifecycleGate, where the owner lease and lifecycle version are checked before any
 * renderer work is queued. View properties are set after the lock is released, often through
 * _dispatcher. Petting settings are debounced with a version counter so that only the newest
 * change reaches the renderer.
 */
namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using Avalonia.Input.Platform;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.ExpressionEditor.ViewModels;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Vrm.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentIcons.Common;
using FluentIcons.Avalonia;

public sealed partial class CharacterEditorDetailsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Adds a binding from the selected expression to a blend shape, or does nothing when no
    /// expression is selected, no shape is given or selected, or the shape is already bound.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddExpressionBlendShape))]
    private void AddExpressionBlendShape(CharacterExpressionBlendShapeOptionView? blendShape)
    {
        CharacterExpressionEditorItemView? expression = SelectedCharacterExpression;
        // A shape passed as the command parameter takes precedence over the list selection.
        CharacterExpressionBlendShapeOptionView? target = blendShape ?? SelectedExpressionBlendShape;
        if (expression is null || target is null || ContainsBlendShapeBinding(expression, target))
        {
            return;
        }

        // New bindings start at weight 1.0. The callback captures this expression rather than
        // re-reading SelectedCharacterExpression, so a later edit to the binding still reports to
        // the expression it belongs to, even after the selection has moved.
        expression.Bindings.Add(new CharacterExpressionBindingEditorView(
            target.RelativePath,
            target.Index,
            target.Name,
            1.0d,
            () => OnExpressionDefinitionChanged(expression),
            target.DisplayName));
        // Refreshes the bound markers on the shape options before the definition change is
        // announced, so the option list shows the shape as bound.
        SyncExpressionBlendShapeBoundStates();
        OnExpressionDefinitionChanged(expression);
    }

    [RelayCommand]
    private void RemoveExpressionBlendShape(CharacterExpressionBindingEditorView? binding)
    {
        CharacterExpressionEditorItemView? expression = SelectedCharacterExpression;
        if (expression is null || binding is null)
        {
            return;
        }

        // Remove returns false when the binding is not in this expression's list, and then nothing
        // is refreshed or announced.
        if (expression.Bindings.Remove(binding))
        {
            SyncExpressionBlendShapeBoundStates();
            OnExpressionDefinitionChanged(expression);
        }
    }

    [RelayCommand]
    private void OpenSystemPromptEditor()
    {
        string? prompt = CharacterEditorDraft?.PromptText;
        SystemPromptEditorText = string.IsNullOrWhiteSpace(prompt)
            ? LocalAgentDefaults.CharacterSystemPrompt
            : prompt;
        SystemPromptEditMessage = string.Empty;
        SystemPromptAssistantDraft = string.Empty;
        SystemPromptPreviewMessages.Clear();
        IsSystemPromptEditorOpen = true;
    }

    [RelayCommand]
    private void CancelSystemPromptEditor()
    {
        IsSystemPromptEditorOpen = false;
        SystemPromptEditMessage = string.Empty;
        SystemPromptAssistantDraft = string.Empty;
        SystemPromptPreviewMessages.Clear();
    }

    [RelayCommand]
    private void SaveSystemPromptEditor()
    {
        CharacterEditorDraftView? draft = CharacterEditorDraft;
        if (draft is null)
        {
            return;
        }

        draft.PromptText = string.IsNullOrWhiteSpace(SystemPromptEditorText)
            ? LocalAgentDefaults.CharacterSystemPrompt
            : SystemPromptEditorText;
        IsSystemPromptEditorOpen = false;
        SystemPromptPreviewMessages.Clear();
        SystemPromptEditMessage = "System Promptを本文へ保存しました。";
        _notifications.SetStatus("System Promptを更新しました。保存ボタンでキャラクターに反映されます。", NotificationType.Information);
    }

    [RelayCommand]
    private async Task RegenerateSystemPromptAsync()
    {
        if (HasUnsavedCharacterEditorChanges())
        {
            CharacterEditorDialogView dialog = new(
                "System Promptを再生成しますか？",
                "保存されていない変更があります。キャラクター作成ウィザードに戻ったあとでウィザードを中止すると、変更は破棄されます。",
                "キャンセル",
                "ウィザードに戻る",
                null);
            if (!await ShowCharacterEditorDialogAsync(dialog).ConfigureAwait(false))
            {
                return;
            }
        }

        SystemPromptEditMessage = string.Empty;
        // The preview is stopped before the wizard is re-entered, so the wizard does not start
        // while a preview is running here.
        await StopCharacterEditorPreviewAsync().ConfigureAwait(false);
        await _dispatcher.DispatchAsync(_returnToWizard).ConfigureAwait(false);
        _notifications.SetStatus("ウィザードでSystem Promptを再生成します。前回の回答を保持しています。", NotificationType.Information);
    }

    /// <summary>
    /// Tries the prompt being edited, before it is saved: the typed message goes to the preview
    /// with SystemPromptEditorText in place of the draft's prompt, and both turns are listed.
    /// </summary>
    [RelayCommand]
    private async Task SendSystemPromptPreviewMessageAsync()
    {
        string message = SystemPromptAssistantDraft.Trim();
        CharacterEditorDraftView? draft = CharacterEditorDraft;
        if (IsSystemPromptAssistantBusy || message.Length == 0 || draft is null)
        {
            return;
        }

        // The history is built from the listed turns before the new user turn is added, because
        // the new message is sent separately. Failed replies never enter this list, since errors
        // go to SystemPromptEditMessage.
        CharacterPreviewChatMessage[] history = SystemPromptPreviewMessages
            .Select(turn => new CharacterPreviewChatMessage(turn.IsAssistant ? TranscriptRole.Assistant : TranscriptRole.User, turn.Text))
            .ToArray();
        SystemPromptPreviewMessages.Add(new SystemPromptPreviewMessageView(PreviewUserSpeaker, message, false));
        SystemPromptAssistantDraft = string.Empty;
        // Set after the checks above; the busy flag makes a second send return early while a reply
        // is pending.
        IsSystemPromptAssistantBusy = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the reply is added to the
            // bound collection from there.
            string reply = await _agent.PreviewCharacterResponseAsync(
                string.IsNullOrWhiteSpace(SystemPromptEditorText) ? LocalAgentDefaults.CharacterSystemPrompt : SystemPromptEditorText,
                draft.BuildFewShotExamples(),
                history,
                message,
                ResolveCharacterEditorLlmSettings(draft),
                _shutdownToken).ConfigureAwait(true);
            // The assistant turn is only added on success, so a failed request leaves the user
            // turn unanswered in the list.
            SystemPromptPreviewMessages.Add(new SystemPromptPreviewMessageView(SystemPromptPreviewAssistantSpeaker, reply, true));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            SystemPromptEditMessage = exception.Message;
        }
        finally
        {
            IsSystemPromptAssistantBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanClearResponseTestMessages))]
    private void ClearResponseTestMessages()
    {
        if (IsResponseTestBusy)
        {
            return;
        }

        ResponseTestMessages.Clear();
        _notifications.SetStatus("テスト会話を削除しました。", NotificationType.Information);
    }

    [RelayCommand]
    private async Task SendResponseTestMessageAsync()
    {
        if (IsResponseTestBusy)
        {
            return;
        }

        string message = ResponseTestMessage.Trim();
        if (message.Length == 0)
        {
            return;
        }

        CharacterEditorDraftView? draft = CharacterEditorDraft;
        if (draft is null)
        {
            return;
        }

        // The history is taken before the new turn is added, because the user message is sent on
        // its own and the pending assistant placeholder must not be sent at all.
        CharacterPreviewChatMessage[] history = BuildResponseTestConversationHistory();
        ResponseTestMessages.Add(new ResponseTestMessageView(PreviewUserSpeaker, message, isAssistant: false));
        ResponseTestMessage = string.Empty;
        // The placeholder uses the draft's display name as the speaker, or the fallback speaker
        // when that name is blank.
        ResponseTestMessageView assistant = new(
            string.IsNullOrWhiteSpace(draft.DisplayName) ? ResponseTestAssistantFallbackSpeaker : draft.DisplayName,
            string.Empty,
            isAssistant: true,
            isPending: true);
        ResponseTestMessages.Add(assistant);

        IsResponseTestBusy = true;
        try
        {
            // Uses the draft's prompt, not the system prompt editor buffer, so this chat tests the
            // prompt that will be saved.
            string currentPrompt = string.IsNullOrWhiteSpace(draft.PromptText)
                ? LocalAgentDefaults.CharacterSystemPrompt
                : draft.PromptText;
            assistant.Text = await _agent.PreviewCharacterResponseAsync(
                currentPrompt,
                draft.BuildFewShotExamples(),
                history,
                message,
                ResolveCharacterEditorLlmSettings(draft),
                _shutdownToken).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The error text takes the place of the reply. IsFailed keeps this turn out of later
            // history.
            assistant.Text = exception.Message;
            assistant.IsFailed = true;
        }
        finally
        {
            // The pending state is always cleared, even on cancellation, so the placeholder stops
            // looking busy.
            assistant.IsPending = false;
            IsResponseTestBusy = false;
        }
    }

    private CharacterPreviewChatMessage[] BuildResponseTestConversationHistory()
    {
        return ResponseTestMessages
            .Where(message => !message.IsPending && !message.IsFailed && !string.IsNullOrWhiteSpace(message.Text))
            .Select(message => new CharacterPreviewChatMessage(
                message.IsAssistant ? TranscriptRole.Assistant : TranscriptRole.User,
                message.Text))
            .ToArray();
    }

    private CharacterLlmSettings ResolveCharacterEditorLlmSettings()
    {
        // Falls back to CharacterLlmSettings.Default when no draft is loaded.
        CharacterEditorDraftView? draft = CharacterEditorDraft;
        return draft is null ? CharacterLlmSettings.Default : ResolveCharacterEditorLlmSettings(draft);
    }

    private static CharacterLlmSettings ResolveCharacterEditorLlmSettings(CharacterEditorDraftView draft)
    {
        return new CharacterLlmSettings(
            new WorkModelSettings(draft.CharacterModel, draft.CharacterEffort, draft.CharacterServiceTier),
            draft.CharacterProvider);
    }

    private void OnGroundingCalibrationPlaybackStateChanged(MotionPlaybackStateEvent state)
    {
        if (!string.Equals(state.Target, "preview", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _dispatcher.Dispatch(() => ApplyGroundingCalibrationPlaybackState(state));
    }

    private void ApplyGroundingCalibrationPlaybackState(MotionPlaybackStateEvent state)
    {
        // The decision to cancel is made under the lock, but FailGroundingCalibration is called
        // only after the lock is released.
        long? cancelSessionId = null;
        string? cancelMessage = null;
        lock (_previewLifecycleGate)
        {
            GroundingCalibrationOperation? operation = _groundingCalibrationOperation;
            if (operation is null ||
                !string.Equals(operation.PlaybackId, state.PlaybackId, StringComparison.Ordinal) ||
                operation.IssuanceToken is not RendererPreviewCalibrationIssuanceToken issuance ||
                !_renderer.IsCurrentPreviewCalibrationIssuance(issuance) ||
                !IsCurrentGroundingCalibrationUnsafe(operation.SessionId))
            {
                return;
            }

            // Receiving and Loading only update the status. Playing makes the calibration Active.
            // Failed, Completed and Canceled end the session. Any other state changes nothing.
            switch (state.State)
            {
                case MotionPlaybackState.Receiving:
                case MotionPlaybackState.Loading:
                    GroundingCalibrationStatusText = "校正用モーションを読み込んでいます…";
                    break;
                case MotionPlaybackState.Playing:
                    GroundingCalibrationState = GroundingCalibrationState.Active;
                    GroundingCalibrationStatusText = "ガイド線に接触位置を合わせ、編集内容へ反映してください。";
                    break;
                case MotionPlaybackState.Failed:
                    cancelSessionId = operation.SessionId;
                    // The renderer's message is used when it has one. Otherwise the failure reason
                    // is shown, defaulting to RendererError when none is given.
                    cancelMessage = string.IsNullOrWhiteSpace(state.Message)
                        ? $"校正用モーションの再生に失敗しました ({state.FailureReason ?? MotionPlaybackFailureReason.RendererError})。"
                        : $"校正用モーションの再生に失敗しました: {state.Message}";
                    break;
                case MotionPlaybackState.Completed:
                    cancelSessionId = operation.SessionId;
                    cancelMessage = "校正用モーションの再生が終了したため、校正を閉じました。";
                    break;
                case MotionPlaybackState.Canceled:
                    cancelSessionId = operation.SessionId;
                    cancelMessage = "校正用モーションがキャンセルされたため、校正を閉じました。";
                    break;
            }
        }

        if (cancelSessionId is not null && cancelMessage is not null)
        {
            FailGroundingCalibration(
                cancelSessionId.Value,
                cancelMessage,
                PreviewCalibrationOverrideCompletionReason.Cancel);
        }
    }

    private void OnGroundingCalibrationTransportResetStarted(
        CharacterRendererTarget target,
        EndpointResetOperationSnapshot reset)
    {
        if (target != CharacterRendererTarget.Preview)
        {
            return;
        }

        _dispatcher.Dispatch(() =>
        {
            HidePreviewUntilFrameIsPresentedAfterTransportReset(reset);
            AbortGroundingCalibrationForTransportReset(reset);
        });
    }

    private void HidePreviewUntilFrameIsPresentedAfterTransportReset(EndpointResetOperationSnapshot reset)
    {
        bool hasPendingModelContextPublication = false;
        bool preservePresentationPrepared = false;
        lock (_previewLifecycleGate)
        {
            if (_previewOwnerLease is not { } ownerLease ||
                !IsCurrentPreviewOperationUnsafe(ownerLease, _previewLifecycleVersion) ||
                _renderer.GetCurrentEndpointLifecycle(CharacterRendererTarget.Preview) !=
                reset.ReplacementEndpoint)
            {
                return;
            }

            ClearPreviewBaseMotionRecoveryUnsafe();
            // A prepared-presentation receipt survives only if it was issued for the replacement
            // endpoint and is still current. Otherwise it is cleared, and the preview stays hidden
            // until a new frame is prepared.
            preservePresentationPrepared = _acceptedPreviewPresentationPreparedReceipt is { } receipt &&
                receipt.Endpoint == reset.ReplacementEndpoint &&
                HasCurrentPreviewPresentationPreparedReceiptUnsafe();
            if (!preservePresentationPrepared)
            {
                _acceptedPreviewPresentationPreparedReceipt = null;
            }

            // The accepted normal-motion issuance is always dropped, since it belonged to the
            // endpoint before the reset.
            _acceptedPreviewNormalMotionIssuance = null;
            hasPendingModelContextPublication = HasCurrentPendingPreviewModelContextPublicationUnsafe();
        }

        // View properties are set outside the lock. Retry is offered, with its status text, only
        // when a model-context publication is still pending.
        IsPreviewPresentationPrepared = preservePresentationPrepared;
        IsPreviewPresentationReady = false;
        IsPreviewRetryAvailable = hasPendingModelContextPublication;
        if (hasPendingModelContextPublication)
        {
            PreviewStatusText = PreviewModelContextPublicationRetryStatus;
        }
    }

    private void AbortGroundingCalibrationForTransportReset(EndpointResetOperationSnapshot reset)
    {
        GroundingCalibrationOperation? operation = null;
        lock (_previewLifecycleGate)
        {
            GroundingCalibrationOperation? candidate = _groundingCalibrationOperation;
            if (candidate is null ||
                _renderer.GetCurrentEndpointLifecycle(CharacterRendererTarget.Preview) !=
                    reset.ReplacementEndpoint ||
                _renderer.PreviewOwner.IssuanceState is not PreviewIssuanceState.SuspendedState
                {
                    Reason: PreviewIssuanceSuspensionReason.TransportReset
                })
            {
                return;
            }

            // The operation is detached under the lock, so no other path can still treat it as
            // current.
            _groundingCalibrationOperation = null;
            // Moves the sequence past the aborted session's id. For example, a sequence of 4 with
            // session 7 becomes 8. checked throws rather than wrapping on overflow.
            _groundingCalibrationSessionSequence = checked(Math.Max(
                _groundingCalibrationSessionSequence,
                candidate.SessionId) + 1);
            operation = candidate;
        }

        if (operation is null)
        {
            return;
        }

        // Pending work is cancelled and the body override completed only after the lock is
        // released, and then the view state and user are told.
        operation.CancelPendingOperations();
        CompleteBodyCalibrationOverride(
            operation,
            PreviewCalibrationOverrideCompletionReason.TransportReset);
        ResetGroundingCalibrationViewState();
        _notifications.SetStatus(
            "Previewの接続が更新されたため接地校正を終了しました。再接続後にもう一度開いてください。",
            NotificationType.Information);
    }

    private void OnSessionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CharacterAuthoringSession.Draft))
        {
            ObserveDraft(Session.Draft);
            OnPropertyChanged(nameof(CharacterEditorDraft));
            OnPropertyChanged(nameof(EffortOptions));
            OnPropertyChanged(nameof(IsPreviewWaitingForVrm));
            SelectCharacterVoicepacketOption(CharacterEditorDraft?.VoicepacketId);
            SyncCharacterEditorPreviewMotionSource();
            SaveCharacterEditorCommand.NotifyCanExecuteChanged();
            OpenGroundingCalibrationCommand.NotifyCanExecuteChanged();
            OpenMotionSetSaveDialogCommand.NotifyCanExecuteChanged();
            OpenSelectedMotionSetEditorCommand.NotifyCanExecuteChanged();
            OpenSelectedMotionSetMetadataEditorCommand.NotifyCanExecuteChanged();
            OpenSelectedMotionSetDuplicateCommand.NotifyCanExecuteChanged();
        }
        if (e.PropertyName == nameof(CharacterAuthoringSession.IsSaving))
        {
            OnPropertyChanged(nameof(CanUseCharacterEditorOuterActions));
            SaveCharacterEditorCommand.NotifyCanExecuteChanged();
            OpenGroundingCalibrationCommand.NotifyCanExecuteChanged();
        }
    }

    private void ObserveDraft(CharacterEditorDraftView? draft)
    {
        if (_observedDraft is not null)
        {
            _observedDraft.PropertyChanged -= OnDraftPropertyChanged;
        }

        _observedDraft = draft;
        if (_observedDraft is not null)
        {
            _observedDraft.PropertyChanged += OnDraftPropertyChanged;
        }

        NotifyWorkAssistantAvailabilityChanged();
    }

    private void OnDraftPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CharacterEditorDraftView.VoicepacketId))
        {
            SelectCharacterVoicepacketOption(CharacterEditorDraft?.VoicepacketId);
        }
        // VrmPath changes are skipped while _suppressPreviewVrmPathSync is set.
        if (e.PropertyName == nameof(CharacterEditorDraftView.VrmPath) && !_suppressPreviewVrmPathSync)
        {
            SyncCharacterEditorPreviewMotionSource();
        }
        if (e.PropertyName == nameof(CharacterEditorDraftView.Purpose))
        {
            NotifyWorkAssistantAvailabilityChanged();
        }
        if (e.PropertyName == nameof(CharacterEditorDraftView.CharacterProvider))
        {
            OnPropertyChanged(nameof(EffortOptions));
        }
        // The handlers above run in any mode. The renderer updates below are sent only while the
        // editor is in preview mode.
        if (!Session.IsCharacterEditorPreviewMode)
        {
            return;
        }

        // Display and lighting changes are queued at once, while petting changes below go through
        // the debounced path.
        if (e.PropertyName is
            nameof(CharacterEditorDraftView.CameraFramingScale) or
            nameof(CharacterEditorDraftView.LightingBrightness) or
            nameof(CharacterEditorDraftView.CameraOffsetX) or
            nameof(CharacterEditorDraftView.CameraOffsetY) or
            nameof(CharacterEditorDraftView.LightingPresetId) or
            nameof(CharacterEditorDraftView.LightingKeyAzimuthDegrees) or
            nameof(CharacterEditorDraftView.LightingKeyElevationDegrees) or
            nameof(CharacterEditorDraftView.LightingWarmth) or
            nameof(CharacterEditorDraftView.LightingFill) or
            nameof(CharacterEditorDraftView.LightingSkyStrength) or
            nameof(CharacterEditorDraftView.IsLightingInherited) or
            nameof(CharacterEditorDraftView.LightingGroundStrength) or
            nameof(CharacterEditorDraftView.LightingSkyWarmthOffset) or
            nameof(CharacterEditorDraftView.LightingGroundWarmthOffset))
        {
            QueueCurrentPreviewDisplaySettings();
        }
        if (e.PropertyName is
            nameof(CharacterEditorDraftView.PettingCenterOffsetXCentimeters) or
            nameof(CharacterEditorDraftView.PettingCenterOffsetYCentimeters) or
            nameof(CharacterEditorDraftView.PettingWidthCentimeters) or
            nameof(CharacterEditorDraftView.PettingHeightCentimeters))
        {
            QueueCurrentPreviewPettingSettings();
        }
    }

    private void QueueCurrentPreviewDisplaySettings()
    {
        lock (_previewLifecycleGate)
        {
            if (_previewOwnerLease is not { } ownerLease ||
                !_renderer.IsCurrentOwnerLease(ownerLease))
            {
                return;
            }

            _previewHost.QueuePreviewDisplaySettings(ownerLease);
        }
    }

    private bool ShouldEnablePettingCalibrationPreview()
    {
        return Session.IsCharacterEditorPreviewMode &&
               SelectedCharacterEditorTab == CharacterEditorTab.Motion &&
               !IsGroundingCalibrationOpen;
    }

    private bool ShouldShowPettingCalibrationGuide()
    {
        return ShouldEnablePettingCalibrationPreview() && IsPettingCalibrationGuideVisible;
    }

    private void QueueCurrentPettingCalibrationPreview()
    {
        lock (_previewLifecycleGate)
        {
            if (_previewOwnerLease is not { } ownerLease ||
                !_renderer.IsCurrentOwnerLease(ownerLease))
            {
                return;
            }

            // Both flags are evaluated at queue time, so the renderer gets the state as of this
            // call.
            _renderer.QueueSetPettingCalibrationPreview(
                ownerLease,
                ShouldEnablePettingCalibrationPreview(),
                ShouldShowPettingCalibrationGuide());
        }
    }

    private void QueueCurrentPreviewPettingSettings()
    {
        RendererOwnerLease ownerLease;
        long lifecycleVersion;
        lock (_previewLifecycleGate)
        {
            if (_previewOwnerLease is not { } lease ||
                !IsCurrentPreviewOperationUnsafe(lease, _previewLifecycleVersion))
            {
                return;
            }

            ownerLease = lease;
            lifecycleVersion = _previewLifecycleVersion;
        }

        // Every change increments the counter. For example, three slider moves within the delay
        // produce versions 5, 6 and 7, and only the send tagged 7 goes through.
        int version = Interlocked.Increment(ref _pettingPreviewVersion);
        _ = QueueCurrentPreviewPettingSettingsAsync(ownerLease, lifecycleVersion, version);
    }

    private async Task QueueCurrentPreviewPettingSettingsAsync(
        RendererOwnerLease ownerLease,
        long lifecycleVersion,
        int version)
    {
        try
        {
            await Task.Delay(DisplaySettingsDebounceMilliseconds, _shutdownToken)
                .ConfigureAwait(false);
            if (version != Volatile.Read(ref _pettingPreviewVersion) ||
                _shutdownToken.IsCancellationRequested ||
                !IsCurrentPreviewOperation(ownerLease, lifecycleVersion) ||
                CharacterEditorDraft is not { } draft)
            {
                return;
            }

            _renderer.QueueSetPettingSettings(ownerLease, draft.ToCharacterPettingSettings());
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void QueueClearCurrentExpressionPreview()
    {
        // The version is incremented outside the lock and before the clear is queued, so it
        // happens even when no current preview lease exists.
        Interlocked.Increment(ref _expressionPreviewVersion);
        lock (_previewLifecycleGate)
        {
            if (_previewOwnerLease is { } ownerLease &&
                IsCurrentPreviewOperationUnsafe(ownerLease, _previewLifecycleVersion))
            {
                _renderer.QueueClearExpressionPreview(ownerLease);
            }
        }
    }

    private void OnResponseTestMessagesCollectionChanged(
        object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasResponseTestMessages));
        OnPropertyChanged(nameof(IsResponseTestEmpty));
        OnPropertyChanged(nameof(CanClearResponseTestMessages));
        ClearResponseTestMessagesCommand.NotifyCanExecuteChanged();
    }

    private void OnMotionLibraryPickerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MotionLibraryPickerViewModel.SelectedCount) or
            nameof(MotionLibraryPickerViewModel.IsBusy) or
            nameof(MotionLibraryPickerViewModel.IsOpen))
        {
            AddSelectedMotionLibraryItemsCommand.NotifyCanExecuteChanged();
        }

        if (e.PropertyName is nameof(MotionLibraryPickerViewModel.IsOpen) or nameof(MotionLibraryPickerViewModel.IsBusy))
        {
            NotifyLocalAuthoringModalStateChanged();
        }
    }

    private void OnMotionSetDialogPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MotionSetApplyDialogViewModel.SelectedSet) or
            nameof(MotionSetApplyDialogViewModel.CanApplySelectedSet) or
            nameof(MotionSetApplyDialogViewModel.IsSelectedSetDetailsLoading) or
            nameof(MotionSetApplyDialogViewModel.IsBusy) or
            nameof(MotionSetApplyDialogViewModel.IsOpen) or
            nameof(MotionSetApplyDialogViewModel.Scope))
        {
            ApplySelectedMotionSetCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CanManageSelectedMotionSet));
            OnPropertyChanged(nameof(CanDuplicateSelectedMotionSet));
            OpenSelectedMotionSetEditorCommand.NotifyCanExecuteChanged();
            OpenSelectedMotionSetMetadataEditorCommand.NotifyCanExecuteChanged();
            OpenSelectedMotionSetDuplicateCommand.NotifyCanExecuteChanged();
        }

        if (e.PropertyName is nameof(MotionSetApplyDialogViewModel.IsOpen) or nameof(MotionSetApplyDialogViewModel.IsBusy))
        {
            NotifyLocalAuthoringModalStateChanged();
        }
    }

    private void OnLocalAuthoringModalPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(VrmModelPickerViewModel.IsOpen) or
            "IsDownloading" or
            "State")
        {
            NotifyLocalAuthoringModalStateChanged();
        }
    }

    private void NotifyLocalAuthoringModalStateChanged()
    {
        OnPropertyChanged(nameof(IsMotionLibraryPickerVisible));
        OnPropertyChanged(nameof(IsMotionSetDialogVisible));
        OnPropertyChanged(nameof(IsMotionSetSaveDialogVisible));
        OnPropertyChanged(nameof(IsVrmModelPickerVisible));
        OnPropertyChanged(nameof(IsVoicepacketPickerVisible));
        OnPropertyChanged(nameof(IsCharacterCardImageDialogVisible));
        OnPropertyChanged(nameof(HasOpenLocalAuthoringModal));
        OnPropertyChanged(nameof(HasPendingLocalAuthoringWork));
        OnPropertyChanged(nameof(IsCharacterEditorPreviewRendererVisible));
        OnPropertyChanged(nameof(IsCharacterEditorPreviewVisible));
        OnPropertyChanged(nameof(CharacterEditorPreviewRendererOpacity));
    }

    private void ApplyAgentAvailabilitySnapshot(AgentSnapshot snapshot)
    {
        _dispatcher.Dispatch(() =>
        {
            SelectedAgentProviderDisplayName = snapshot.ProviderDisplayName;
            IsSelectedAgentUnavailable = !snapshot.ProviderAvailable;
            NotifyWorkAssistantAvailabilityChanged();
        });
    }

    private void NotifyWorkAssistantAvailabilityChanged()
    {
        OnPropertyChanged(nameof(CanSelectWorkAssistantPurpose));
        OnPropertyChanged(nameof(IsAgentUnavailableNoticeVisible));
        OnPropertyChanged(nameof(WorkAssistantUnavailableMessage));
    }
}
