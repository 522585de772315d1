/*
 * Holds the work chat commands and the path that mirrors agent state into the view. Most commands
 * forward a user action to `_agent` with the shared `_shutdownToken`, ignore
 * `OperationCanceledException`, and report other failures through `_notifications`. Inbound,
 * `ApplyAgentSnapshot` copies an agent snapshot into bindable properties with the suppression
 * flags set, then `ApplyWorkChatSnapshot` rebuilds the sidebar and message collections only when
 * the workspace/provider rebuild key changes. `ResetForUserSessionStop` clears everything and
 * bumps `_userSessionGeneration`, so a retry started before the stop leaves the new session alone.
 * Work after a `ConfigureAwait(false)` await goes back through `_dispatcher` before it touches
 * view state.
 */
using System.Threading;
using System.Threading.Tasks;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Avalonia.Controls.Notifications;
using FluentIcons.Common;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Taldevan.Desktop.Features.WorkChat.ViewModels;

public sealed partial class WorkChatViewModel
{
    [RelayCommand]
    private async Task ConfirmArchiveWorkChatConversationAsync()
    {
        // The conversation was stored when the confirmation dialog opened. If it has since gone,
        // or can no longer be archived, the cancel path closes the dialog instead.
        var conversation = _archiveConfirmationConversation;
        if (conversation is null || !conversation.CanArchive)
        {
            CancelArchiveWorkChatConversation();
            return;
        }

        // The dialog state is cleared before the first await, so a second confirm while the call
        // is in flight finds null and only cancels.
        _archiveConfirmationConversation = null;
        ArchiveConfirmationTitle = string.Empty;
        IsArchiveConfirmationOpen = false;
        // Captured before the optimistic `MarkArchiving`, so the catch block can put the
        // conversation back exactly as it was.
        var lifecycleStateBeforeArchive = conversation.LifecycleState;
        conversation.MarkArchiving();
        ClearConversationTransientStateForArchive(conversation.Id);

        try
        {
            // `ConfigureAwait(false)` means the continuation may run off the UI thread. That is
            // why the lifecycle updates below go through `_dispatcher`.
            var result = await _agent.ArchiveWorkConversationAsync(conversation.Id, _shutdownToken).ConfigureAwait(false);
            await _dispatcher.DispatchAsync(() =>
            {
                // The agent's returned state wins over the optimistic Archiving mark. It can come
                // back Active if the archive did not happen.
                conversation.UpdateLifecycleState(result.LifecycleState);
                if (IsSelectedConversation(conversation.Id))
                {
                    SelectedConversationLifecycleState = result.LifecycleState;
                    // The transient state was cleared before the call. When the conversation stays
                    // Active and is selected, its messages are rebuilt with image loading started.
                    if (result.LifecycleState == CharacterConversationLifecycleState.Active)
                    {
                        RebuildWorkChatMessages(startImageLoading: true);
                    }
                }
            }).ConfigureAwait(false);

            // The agent can report an error without throwing. A result still in Archiving gives a
            // warning, and any other state gives an error.
            if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
            {
                var severity = result.LifecycleState == CharacterConversationLifecycleState.Archiving
                    ? NotificationType.Warning
                    : NotificationType.Error;
                _notifications.SetStatus(result.ErrorMessage, severity);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // On failure the saved lifecycle state is restored. If the conversation is selected,
            // the message list is rebuilt because its transient state was cleared up front.
            await _dispatcher.DispatchAsync(() =>
            {
                conversation.UpdateLifecycleState(lifecycleStateBeforeArchive);
                if (IsSelectedConversation(conversation.Id))
                {
                    SelectedConversationLifecycleState = lifecycleStateBeforeArchive;
                    RebuildWorkChatMessages(startImageLoading: true);
                }
            }).ConfigureAwait(false);
            _notifications.SetStatus($"作業チャットをアーカイブできませんでした: {ex.Message}", NotificationType.Error);
        }
    }

    [RelayCommand]
    private async Task DeleteWorkChatConversationAsync(WorkChatConversationItemView conversation)
    {
        // A null parameter, as a command binding can pass, is ignored.
        if (conversation is null)
        {
            return;
        }

        try
        {
            // Only the agent is called. No collection in this view model is edited here.
            await _agent.DeleteWorkConversationAsync(conversation.Id, _shutdownToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _notifications.SetStatus($"作業チャット履歴を削除できませんでした: {ex.Message}", NotificationType.Error);
        }
    }

    [RelayCommand]
    private async Task DeleteWorkProjectAsync(WorkChatProjectSectionView project)
    {
        if (project is null)
        {
            return;
        }

        try
        {
            // The id leaves the collapsed set before the agent call, so it is dropped even when
            // the delete then fails.
            _collapsedWorkProjectIds.Remove(project.Id);
            await _agent.DeleteWorkProjectAsync(project.Id, _shutdownToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _notifications.SetStatus($"Project履歴を削除できませんでした: {ex.Message}", NotificationType.Error);
        }
    }

    [RelayCommand]
    private async Task ToggleWorkerPanelAsync()
    {
        // Read-only conversations cannot open or close the panel.
        if (IsSelectedConversationReadOnly) return;
        IsWorkerPanelOpen = !IsWorkerPanelOpen;
        // Closing only flips the flag. Worker content is refreshed only when the panel is opened.
        if (!IsWorkerPanelOpen)
        {
            return;
        }

        try
        {
            await _agent.RefreshWorkerContentAsync(_shutdownToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _notifications.SetStatus($"WorkerAIの作業内容を読み込めませんでした: {ex.Message}", NotificationType.Error);
        }
    }

    /// <summary>
    /// The command is enabled only while the worker can be stopped and the selected conversation is
    /// writable.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStopSelectedWorker))]
    private async Task StopWorkerAsync()
    {
        try
        {
            // With no `ConfigureAwait`, the catch runs on the captured context.
            await _agent.StopWorkerAsync(_shutdownToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The innermost exception's message is appended when it differs from the outer one.
            // For example, an outer "A" wrapping an inner "B" reports "A B", and a lone "A"
            // reports just "A".
            var baseMessage = ex.GetBaseException().Message;
            var detail = string.Equals(ex.Message, baseMessage, StringComparison.Ordinal)
                ? ex.Message
                : $"{ex.Message} {baseMessage}";
            _notifications.SetStatus($"WorkerAIを停止できませんでした: {detail}", NotificationType.Error);
        }
    }

    private bool CanStopSelectedWorker() =>
        CanStopWorker && !IsSelectedConversationReadOnly;

    [RelayCommand(CanExecute = nameof(CanToggleVoiceCapture))]
    private async Task ToggleVoiceCaptureAsync()
    {
        // The command can still be invoked for a read-only conversation, so the guard sits in the
        // body as well.
        if (IsSelectedConversationReadOnly)
        {
            return;
        }

        // A preparation step runs only when capture is not already on. If it returns false, the
        // status reports that the mic could not be turned on and the agent is not asked to toggle.
        if (!_isConversationVoiceCaptureEnabled &&
            !await _prepareConversationVoiceCaptureAsync(_shutdownToken).ConfigureAwait(false))
        {
            _notifications.SetStatus("VADテストを終了できなかったため、マイクをONにできませんでした。", NotificationType.Error);
            return;
        }

        await _agent.ToggleVoiceCaptureAsync(ChatSourceKind.WorkChat).ConfigureAwait(false);
    }

    /// <summary>
    /// Disabled in push-to-talk mode and while agent updates are restricted.
    /// </summary>
    private bool CanToggleVoiceCapture() => !_isPushToTalkModeEnabled && !_agent.IsUpdateRestricted;

    public void SetPushToTalkModeEnabled(bool enabled)
    {
        // Setting the same value raises nothing, so the command's CanExecute is re-queried only on
        // a real change.
        if (_isPushToTalkModeEnabled == enabled)
        {
            return;
        }

        _isPushToTalkModeEnabled = enabled;
        ToggleVoiceCaptureCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The four approval commands differ only in the decision they hand to `ApproveAsync`.
    /// </summary>
    [RelayCommand]
    private Task ApproveActiveAsync() => ApproveAsync(ApprovalDecision.Accept);

    [RelayCommand]
    private Task ApproveActiveForSessionAsync() => ApproveAsync(ApprovalDecision.AcceptForSession);

    [RelayCommand]
    private Task DeclineActiveAsync() => ApproveAsync(ApprovalDecision.Decline);

    [RelayCommand]
    private Task CancelActiveApprovalAsync() => ApproveAsync(ApprovalDecision.Cancel);

    /// <summary>
    /// No catch here: failures from the agent reach the caller.
    /// </summary>
    public Task SetWorkspaceAsync(string? workspace) => _agent.SetWorkspaceAsync(workspace, _shutdownToken);

    public void ResetForUserSessionStop()
    {
        if (IsDisposed)
        {
            return;
        }

        // Retries compare the generation they captured against this counter. Bumping it makes any
        // retry already in flight skip its cleanup and UI rebuild.
        _ = Interlocked.Increment(ref _userSessionGeneration);
        _selectedCharacterId = null;
        _workspacePath = null;
        DraftMessage = string.Empty;
        // The draft text and the image attachment composer are reset together, so no attachment
        // outlives its draft.
        ResetChatImageAttachmentComposer();
        _latestWorkChatWorkspace = null;
        _workChatRebuildKey = null;
        _workerPanelHistoryCount = 0;
        // Reset to an empty array, never null, which keeps the `SequenceEqual` comparison in
        // `ApplyWorkChatSnapshot` valid.
        _pendingVoiceTranscriptions = Array.Empty<VoiceTranscriptionPendingMessage>();
        _pendingAssistantResponse = null;
        // Pending submissions and the retrying set are cleared here, which is why a retry from the
        // old generation must not remove its id again.
        _pendingWorkChatSubmissions.Clear();
        _retryingWorkChatSubmissionIds.Clear();
        _collapsedWorkProjectIds.Clear();
        _expandedArchivedWorkProjectIds.Clear();
        // Image loading is canceled before the message collections are disposed.
        CancelWorkChatImageLoading();
        _archiveConfirmationConversation = null;
        IsArchiveConfirmationOpen = false;
        ArchiveConfirmationTitle = string.Empty;
        SelectedConversationLifecycleState = CharacterConversationLifecycleState.Active;
        WorkChatProjectName = "Project";
        WorkChatWorkspacePath = string.Empty;
        WorkChatProjectChats.Clear();
        WorkChatProjects.Clear();
        WorkChatInstantChats.Clear();
        // Message collections are disposed item by item. The other collections are only cleared.
        DisposeAndClear(WorkChatMessages);
        WorkChatWorkerRuns.Clear();
        DisposeAndClear(WorkChatWorkerMessages);
        // Worker configuration is reset inside its own suppression scope.
        ResetWorkerConfigurationForUserSessionStop();
        WorkerTitle = "WorkerAIの作業内容";
        WorkerStatus = "待機中";
        WorkerDetailText = string.Empty;
        IsWorkerPanelOpen = false;
        CanStopWorker = false;
        IsWorkerRunning = false;
        IsCharacterResponding = false;
        ActiveApproval = null;
        HasActiveApproval = false;
        IsRetryingAgentAvailability = false;
        // Set to available with no message, so the reset view shows no unavailable-provider state
        // until a snapshot says otherwise.
        SelectedAgentProviderAvailable = true;
        SelectedAgentUnavailableMessage = string.Empty;
        IsVoiceListening = false;
        MicButtonText = "Mic";
        MicButtonSymbol = Symbol.Mic;
    }

    private void ResetWorkerConfigurationForUserSessionStop()
    {
        // The previous flag values are saved and restored rather than forced to false, so a caller
        // already suppressing updates keeps that suppression after this returns.
        var suppressAgentUpdates = _suppressAgentUpdates;
        var suppressWorkerModelOptionUpdates = _suppressWorkerModelOptionUpdates;
        _suppressAgentUpdates = true;
        _suppressWorkerModelOptionUpdates = true;
        try
        {
            CanRunWorker = false;
            IsWorkerRuntimeWarningVisible = false;
            WorkerRuntimeWarningMessage = string.Empty;
            WorkerRuntimeWarningSeverity = WorkerRuntimeNoticeSeverity.Warning;
            WorkerConfigurationState = AgentConfigurationPublicationState.NotRequested;
            IsWorkerModelCatalogAvailable = false;
            WorkerModelCatalogMessage = "Worker model一覧をまだ取得していません。";
            WorkerConfigurationOptions.Clear();
            ResetCodexPermissionModeForUserSessionStop();
            // The option collections are replaced through the same builders used elsewhere, fed
            // empty arrays, instead of being cleared in place.
            WorkerModelOptions = CreateWorkerModelOptionsCollection(
                WorkerModelOptions,
                Array.Empty<WorkerModelOptionView>());
            WorkerEffortOptions = CreateSelectionOptionsCollection(
                WorkerEffortOptions,
                Array.Empty<WorkerEffortOptionView>(),
                (left, right) => left == right);
            SelectedWorkerModelOption = null;
            SelectedWorkerEffortOption = null;
            IsWorkerFastMode = false;
            WorkerModelLabel = "Worker model";
            // `IsWorkerConfigurationOptionsVisible` is raised by hand because the configuration
            // options just changed.
            OnPropertyChanged(nameof(IsWorkerConfigurationOptionsVisible));
            NotifyWorkerModelCapabilityStateChanged();
        }
        finally
        {
            _suppressWorkerModelOptionUpdates = suppressWorkerModelOptionUpdates;
            _suppressAgentUpdates = suppressAgentUpdates;
        }
    }

    protected override void DisposeCore()
    {
        // Image loading is canceled before the message views it may be filling are disposed, and
        // the base cleanup runs last.
        CancelWorkChatImageLoading();
        DisposeAndClear(WorkChatMessages);
        DisposeAndClear(WorkChatWorkerMessages);
        base.DisposeCore();
    }

    private async Task SetAgentProviderAsync(string providerId)
    {
        try
        {
            await _agent.SetRuntimeProviderAsync(providerId, _shutdownToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _notifications.SetStatus(
                $"AI providerを切り替えられませんでした: {ex.Message}",
                NotificationType.Error);
        }
        finally
        {
            // The `finally` always runs, so after success, failure or cancellation the provider
            // selection is re-synced to the provider the agent actually reports. The `Dispatch` is
            // needed because the await above may resume off the UI thread.
            _dispatcher.Dispatch(RestoreActualAgentProviderOption);
        }
    }

    private void RestoreActualAgentProviderOption()
    {
        // Marks the assignment as mirroring agent state rather than as a user choice. The flag is
        // reset to false unconditionally afterward, not restored to an earlier value.
        _suppressAgentProviderOptionUpdates = true;
        try
        {
            SelectedAgentProviderOption = FindAgentProviderOption(_agent.CurrentRuntimeProviderId, null);
        }
        finally
        {
            _suppressAgentProviderOptionUpdates = false;
        }
    }

    private void RestoreActualWorkerModelOption()
    {
        // Same pattern as the provider restore: the selection is rebuilt from
        // `_agent.CurrentWorkModel` with option updates suppressed.
        _suppressWorkerModelOptionUpdates = true;
        try
        {
            SelectWorkerModel(_agent.CurrentWorkModel);
        }
        finally
        {
            _suppressWorkerModelOptionUpdates = false;
        }
    }

    private void SelectWorkerModel(WorkModelSettings settings)
    {
        // The selected option is assigned first, because the effort options and fast mode below
        // are derived from its model.
        SelectedWorkerModelOption = FindOrCreateWorkerModelOption(settings);
        SyncWorkerEffortOptions(SelectedWorkerModelOption.Model, settings.Effort);
        // Fast mode is on only when the model supports it and the service tier is "fast", compared
        // case-insensitively. A tier of "FAST" on a supporting model gives true, and the same tier
        // on a non-supporting model gives false.
        IsWorkerFastMode = SelectedWorkerModelOption.Model.SupportsFastMode &&
            string.Equals(settings.ServiceTier, "fast", StringComparison.OrdinalIgnoreCase);
        UpdateCurrentWorkerModelLabel();
        NotifyWorkerModelCapabilityStateChanged();
    }

    [RelayCommand(CanExecute = nameof(CanRetryAgentAvailability))]
    private async Task RetryAgentAvailabilityAsync()
    {
        // The flag both blocks re-entry and drives `CanRetryAgentAvailability`. It is cleared in
        // `finally` whatever the outcome.
        if (IsRetryingAgentAvailability)
        {
            return;
        }

        IsRetryingAgentAvailability = true;
        try
        {
            await _agent.RetryRuntimeAsync(_shutdownToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _notifications.SetStatus(
                $"AI providerを再確認できませんでした: {ex.Message}",
                NotificationType.Error);
        }
        finally
        {
            IsRetryingAgentAvailability = false;
        }
    }

    private bool CanRetryAgentAvailability() => !IsRetryingAgentAvailability;

    [RelayCommand(CanExecute = nameof(CanRefreshWorkerModelCatalog))]
    private async Task RefreshWorkerModelCatalogAsync()
    {
        // Same re-entry guard as the availability retry, using the catalog refresh flag.
        if (IsRefreshingWorkerModelCatalog)
        {
            return;
        }

        IsRefreshingWorkerModelCatalog = true;
        try
        {
            await _agent.RefreshWorkModelCatalogAsync(_shutdownToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _notifications.SetStatus($"WorkerAIのモデル一覧を更新できませんでした: {ex.Message}", NotificationType.Error);
        }
        finally
        {
            IsRefreshingWorkerModelCatalog = false;
        }
    }

    private async Task SetWorkerModelIdAsync(string modelId)
    {
        // When switching is not allowed, the selection the user just changed is put back at once,
        // synchronously before any await.
        if (!CanSwitchWorkerModel)
        {
            RestoreActualWorkerModelOption();
            return;
        }

        try
        {
            await _agent.SetWorkModelIdAsync(modelId, _shutdownToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // After a failed switch, the selection is restored through the dispatcher because the
            // await used `ConfigureAwait(false)`. A cancellation restores nothing.
            _dispatcher.Dispatch(RestoreActualWorkerModelOption);
            _notifications.SetStatus($"Worker modelを切り替えられませんでした: {ex.Message}", NotificationType.Error);
        }
    }

    private async Task SetWorkerEffortAsync(string effort)
    {
        // Same guard and restore pattern as the model switch, applied to effort.
        if (!CanSwitchWorkerModel)
        {
            RestoreActualWorkerModelOption();
            return;
        }

        try
        {
            await _agent.SetWorkEffortAsync(effort, _shutdownToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _dispatcher.Dispatch(RestoreActualWorkerModelOption);
            _notifications.SetStatus($"Worker Effortを切り替えられませんでした: {ex.Message}", NotificationType.Error);
        }
    }

    private async Task SetWorkerFastModeAsync(bool enabled)
    {
        // Same guard and restore pattern, applied to fast mode.
        if (!CanSwitchWorkerModel)
        {
            RestoreActualWorkerModelOption();
            return;
        }

        try
        {
            await _agent.SetWorkFastModeAsync(enabled, _shutdownToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _dispatcher.Dispatch(RestoreActualWorkerModelOption);
            _notifications.SetStatus($"Worker Fast modeを切り替えられませんでした: {ex.Message}", NotificationType.Error);
        }
    }

    /// <summary>
    /// The string and bool overloads send the value straight to the provider configuration. Unlike
    /// the model setters, neither restores a selection on failure.
    /// </summary>
    private async Task SetWorkerConfigurationAsync(string optionId, string? value)
    {
        try
        {
            await _agent.SetProviderConfigurationAsync(optionId, value, _shutdownToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _notifications.SetStatus($"WorkerAI設定を変更できませんでした: {ex.Message}", NotificationType.Error);
        }
    }

    private async Task SetWorkerConfigurationAsync(string optionId, bool value)
    {
        try
        {
            await _agent.SetProviderConfigurationAsync(optionId, value, _shutdownToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _notifications.SetStatus($"WorkerAI設定を変更できませんでした: {ex.Message}", NotificationType.Error);
        }
    }

    private Task ApproveAsync(ApprovalDecision decision)
    {
        // `ActiveApproval` is read once, so the membership check and the call act on the same
        // approval.
        var approval = ActiveApproval;
        if (IsSelectedConversationReadOnly) return Task.CompletedTask;
        // A decision is sent only when an approval exists and lists that decision among its
        // `AvailableDecisions`. Otherwise a completed task returns and nothing reaches the agent.
        // Errors from `_agent.ApproveAsync` reach the command.
        return
            approval is not null &&
            approval.AvailableDecisions.Contains(decision)
                ? _agent.ApproveAsync(approval.Id, decision, _shutdownToken)
                : Task.CompletedTask;
    }

    /// <summary>
    /// Takes in one agent snapshot: the provider, connection and runtime warning, the worker model
    /// and configuration, approvals, voice state, then the work chat itself. Selections are set with
    /// the change handlers suppressed, so mirroring the agent's state sends nothing back to it.
    /// </summary>
    public void ApplyAgentSnapshot(AgentSnapshot snapshot, string workspaceLabel)
    {
        if (IsDisposed)
        {
            return;
        }

        _selectedCharacterId = snapshot.SelectedCharacterId;
        _workspacePath = snapshot.Workspace;
        ApplyChatImageAttachmentCapability(snapshot.CanPassImagesToWorker, snapshot.ImageAttachmentStatus);
        // The configuration is resolved before suppression begins. The warning, message and
        // options below all read from this single resolved value.
        var configuration = ResolveWorkerConfiguration(snapshot);
        // Only `_suppressAgentUpdates` goes back to its prior value. The provider and model flags
        // are reset to false in `finally`.
        var suppressAgentUpdates = _suppressAgentUpdates;
        _suppressAgentUpdates = true;
        _suppressAgentProviderOptionUpdates = true;
        _suppressWorkerModelOptionUpdates = true;
        try
        {
            SelectedAgentProviderOption = FindAgentProviderOption(snapshot.ProviderId, snapshot.ProviderDisplayName);
            SelectedAgentConnectionState = ResolveAgentConnectionState(snapshot);
            SelectedAgentProviderAvailable = snapshot.ProviderAvailable;
            SelectedAgentUnavailableMessage = snapshot.ProviderAvailable
                ? string.Empty
                : ResolveAgentUnavailableMessage(snapshot);
            IsWorkerRuntimeWarningVisible = ShouldShowWorkerRuntimeWarning(snapshot, configuration);
            WorkerRuntimeWarningSeverity = ResolveWorkerRuntimeWarningSeverity(snapshot, configuration);
            // The message is filled only while the warning is visible.
            WorkerRuntimeWarningMessage = IsWorkerRuntimeWarningVisible
                ? ResolveWorkerRuntimeWarningMessage(snapshot, configuration)
                : string.Empty;
            // Running a worker needs an available provider and no runtime warning.
            CanRunWorker = snapshot.ProviderAvailable && !IsWorkerRuntimeWarningVisible;
            WorkerConfigurationState = configuration.State;
            IsWorkerModelCatalogAvailable = snapshot.WorkModelCatalogAvailable;
            WorkerModelCatalogMessage = ResolveWorkerConfigurationMessage(snapshot, configuration);
            SyncWorkerModelOptions(snapshot.WorkModelOptions, snapshot.WorkModel, includeCurrentFallback: true);
            SyncWorkerConfigurationOptions(configuration);
            SelectWorkerModel(snapshot.WorkModel);
        }
        finally
        {
            _suppressWorkerModelOptionUpdates = false;
            _suppressAgentProviderOptionUpdates = false;
            _suppressAgentUpdates = suppressAgentUpdates;
        }

        // The permission mode, voice state and approvals are applied after the suppressed block
        // ends.
        SyncCodexPermissionMode(snapshot.CodexPermissionMode);
        IsCharacterResponding = snapshot.IsCharacterResponding;
        IsVoiceListening = snapshot.IsVoiceListening;
        // The mic button mirrors the listening state, showing the off label and `MicOff` icon
        // while listening.
        MicButtonText = snapshot.IsVoiceListening ? "マイクをオフ" : "Mic";
        MicButtonSymbol = snapshot.IsVoiceListening ? Symbol.MicOff : Symbol.Mic;
        // Only the first pending approval is surfaced, and `HasActiveApproval` follows it.
        ActiveApproval = snapshot.Approvals.FirstOrDefault();
        HasActiveApproval = ActiveApproval is not null;
        // When the snapshot's workspace is null or whitespace, the caller's `workspaceLabel` is
        // passed as the path instead.
        ApplyWorkChatSnapshot(snapshot.WorkChat, string.IsNullOrWhiteSpace(snapshot.Workspace) ? workspaceLabel : snapshot.Workspace);
    }

    private void ApplyWorkChatSnapshot(AgentWorkChatSnapshot snapshot, string workspacePath)
    {
        WorkerTitle = snapshot.WorkerTitle;
        WorkerStatus = snapshot.WorkerStatus;
        WorkerDetailText = snapshot.WorkerDetailText;
        CanStopWorker = snapshot.CanStopWorker;
        IsWorkerRunning = snapshot.IsWorkerRunning;
        // A null pending list becomes an empty array so it can be compared and stored.
        var nextPendingVoiceTranscriptions =
            snapshot.PendingVoiceTranscriptions ?? Array.Empty<VoiceTranscriptionPendingMessage>();
        // Pending rendering counts as changed when the transcription list differs element by
        // element, or when the pending assistant response is not equal to the stored one. Either
        // case alone triggers a lighter message rebuild later.
        var pendingRenderingChanged =
            !_pendingVoiceTranscriptions.SequenceEqual(nextPendingVoiceTranscriptions) ||
            _pendingAssistantResponse != snapshot.PendingAssistantResponse;
        _pendingVoiceTranscriptions = nextPendingVoiceTranscriptions;
        _pendingAssistantResponse = snapshot.PendingAssistantResponse;
        // The provider id comes from the selected option, or from the agent when nothing is
        // selected.
        var selectedProviderId =
            SelectedAgentProviderOption?.ProviderId ??
            _agent.CurrentRuntimeProviderId;
        var nextKey = new WorkChatRebuildKey(snapshot.Workspace, selectedProviderId);
        // A full reload is forced whenever there is no stored key or it does not match. For
        // example, the first snapshot after `ResetForUserSessionStop` has a null key, so it always
        // reloads.
        var forceReload = _workChatRebuildKey?.Matches(nextKey) != true;
        _latestWorkChatWorkspace = snapshot.Workspace;

        // With no workspace the sidebar, worker runs and worker messages are emptied on a forced
        // reload. The message list is rebuilt from the pending state alone.
        if (snapshot.Workspace is null)
        {
            SelectedConversationLifecycleState = CharacterConversationLifecycleState.Active;
            WorkChatProjectName = "Project";
            WorkChatWorkspacePath = workspacePath;
            WorkerModelLabel = SelectedWorkerModelOption?.Label ?? "Worker model";
            if (forceReload)
            {
                CancelWorkChatImageLoading();
                WorkChatProjectChats.Clear();
                WorkChatProjects.Clear();
                WorkChatInstantChats.Clear();
                RebuildWorkChatMessages(startImageLoading: false);
                WorkChatWorkerRuns.Clear();
                DisposeAndClear(WorkChatWorkerMessages);
                _workerPanelHistoryCount = 0;
                // Images load once, after the rebuild, which itself runs with image loading off.
                StartLoadingWorkChatImages();
                // The key is stored only at the end of a reload, so a reload interrupted by an
                // exception is attempted again on the next snapshot.
                _workChatRebuildKey = nextKey;
            }
            else if (pendingRenderingChanged)
            {
                RebuildWorkChatMessages(startImageLoading: false);
            }

            return;
        }

        SelectedConversationLifecycleState = snapshot.Workspace.SelectedConversation?.LifecycleState
            ?? CharacterConversationLifecycleState.Active;
        // Pending submissions the workspace now lists are removed before anything is rendered.
        RemoveConfirmedPendingSubmissions(snapshot.Workspace.Submissions ?? Array.Empty<WorkChatSubmission>());
        var selectedConversation = snapshot.Workspace.SelectedConversation;
        // A selected conversation that is not active drops its pending submissions.
        if (selectedConversation is not null && !selectedConversation.IsActive)
        {
            RemovePendingSubmissionsForConversation(selectedConversation.Id);
        }

        WorkChatProjectName = snapshot.Workspace.Project.DisplayName;
        WorkChatWorkspacePath = snapshot.Workspace.Project.WorkspacePath;
        // A model recorded on the conversation takes priority. Otherwise the label falls back to
        // the selected option's label, then to "Worker model".
        WorkerModelLabel = string.IsNullOrWhiteSpace(snapshot.Workspace.SelectedConversation?.WorkerModel)
            ? SelectedWorkerModelOption?.Label ?? "Worker model"
            : FormatConversationWorkerModel(snapshot.Workspace.SelectedConversation!);
        // Without a forced reload the sidebar collections are left as they are. Messages are
        // rebuilt only when pending rendering changed, and the worker panel's live suffix is
        // re-synced.
        if (!forceReload)
        {
            if (pendingRenderingChanged)
            {
                RebuildWorkChatMessages(startImageLoading: false);
            }
            SyncWorkerPanelLiveSuffix(snapshot.Workspace, WorkerDetailText, IsWorkerRunning);
            return;
        }

        var selectedId = snapshot.Workspace.SelectedConversation?.Id;
        var currentProjectId = snapshot.Workspace.Project.Id;
        // Each view item records whether it is the selected conversation and carries its project's
        // workspace path.
        SyncCollection(
            WorkChatProjectChats,
            snapshot.Workspace.ProjectChats.Select(conversation => new WorkChatConversationItemView(
                conversation,
                conversation.Id == selectedId,
                snapshot.Workspace.Project.WorkspacePath,
                ResolveConversationWorkerProviderDisplayName(conversation))).ToArray());
        SyncCollection(
            WorkChatProjects,
            snapshot.Workspace.SidebarProjects.Select(project => new WorkChatProjectSectionView(
                project.Project,
                project.ProjectChats.Select(conversation => new WorkChatConversationItemView(
                    conversation,
                    conversation.Id == selectedId,
                    project.Project.WorkspacePath,
                    ResolveConversationWorkerProviderDisplayName(conversation))).ToArray(),
                project.Project.Id == currentProjectId,
                project.ProjectChats.Count > 0 && _collapsedWorkProjectIds.Contains(project.Project.Id),
                ResolveArchivedConversations(snapshot.Workspace, project).Select(conversation =>
                    new WorkChatConversationItemView(
                        conversation,
                        conversation.Id == selectedId,
                        project.Project.WorkspacePath,
                        ResolveConversationWorkerProviderDisplayName(conversation))).ToArray(),
                !_expandedArchivedWorkProjectIds.Contains(project.Project.Id))).ToArray());
        SyncCollection(
            WorkChatInstantChats,
            snapshot.Workspace.InstantChats.Select(conversation => new WorkChatConversationItemView(
                conversation,
                conversation.Id == selectedId,
                snapshot.Workspace.Project.WorkspacePath,
                ResolveConversationWorkerProviderDisplayName(conversation))).ToArray());

        RebuildWorkChatMessages(startImageLoading: false);
        SyncCollection(
            WorkChatWorkerRuns,
            snapshot.Workspace.WorkerRuns.Select(run =>
            {
                // Runs with no resolvable provider id get a null display name, and the agent is
                // not asked.
                var providerId = WorkChatWorkerRunView.ResolveWorkerProviderId(run);
                return new WorkChatWorkerRunView(
                    run,
                    providerId is null ? null : _agent.ResolveProviderDisplayName(providerId));
            }).ToArray());
        // Worker panel messages are rebuilt from the workspace, using the detail text and running
        // flag assigned at the top.
        RebuildWorkerPanelMessages(snapshot.Workspace, WorkerDetailText, IsWorkerRunning);
        StartLoadingWorkChatImages();
        _workChatRebuildKey = nextKey;
    }

    private async Task RetryWorkChatAsync(WorkChatMessageView message, bool retryResponse)
    {
        // The generation is captured before any await. It travels into `ApplySubmissionResult` and
        // gates the cleanup in `finally`.
        var userSessionGeneration = Volatile.Read(ref _userSessionGeneration);
        if (IsSelectedConversationReadOnly || message?.Submission is not { } submission)
        {
            return;
        }

        var retryEnvelope = ResolveRetryEnvelope(submission, message.IsPersisted);
        // Adding to the retrying set fails when this message id is already being retried. That
        // stops duplicate concurrent retries of the same message.
        if (retryEnvelope is null || !_retryingWorkChatSubmissionIds.Add(submission.MessageId))
        {
            return;
        }

        // The list is rebuilt once the id is in the retrying set.
        RebuildWorkChatMessages(startImageLoading: true);
        try
        {
            // A response retry calls `RetryWorkChatResponseAsync`. Otherwise a persisted message
            // calls `RetryWorkChatSubmissionAsync`, and an unpersisted one is sent fresh with
            // `SendWorkChatSubmissionAsync`.
            var result = retryResponse
                ? await _agent.RetryWorkChatResponseAsync(retryEnvelope, _shutdownToken)
                : message.IsPersisted
                    ? await _agent.RetryWorkChatSubmissionAsync(retryEnvelope, _shutdownToken)
                    : await _agent.SendWorkChatSubmissionAsync(retryEnvelope, _shutdownToken);
            ApplySubmissionResult(retryEnvelope, result, userSessionGeneration);
        }
        catch (Exception ex)
        {
            ApplySubmissionResult(
                retryEnvelope,
                new WorkChatSubmissionResult(
                    retryResponse ? WorkChatSubmissionState.ProcessingFailed : WorkChatSubmissionState.NotAccepted,
                    submission.MessageId,
                    submission.ConversationId,
                    ex.Message,
                    message.IsPersisted),
                userSessionGeneration);
        }
        finally
        {
            // Cleanup runs only if no session stop happened meanwhile. After a stop the retrying
            // set was already cleared, and a rebuild would act on the new session.
            if (userSessionGeneration == Volatile.Read(ref _userSessionGeneration))
            {
                _ = _retryingWorkChatSubmissionIds.Remove(submission.MessageId);
                RebuildWorkChatMessages(startImageLoading: true);
            }
        }
    }
}
