/*
 * Partial view model that reacts to changes in its generated observable properties for a chat with
 * a worker agent: the Codex permission mode, conversation lifecycle, agent provider, worker model,
 * effort and fast mode. Each handler first checks suppression flags, which are raised while the
 * code sets these properties itself, so programmatic resets don't trigger saves. A change the
 * current state doesn't allow is rolled back by restoring the committed or actual option. Accepted
 * worker changes invalidate the pending image attachment operation and start an async save without
 * awaiting it. Running, responding, approval and provider-availability changes only refresh the
 * permission-mode availability.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;
using Taldevan.Desktop.Features.WorkChat.Models;
using Taldevan.Desktop.Features.WorkChat.Services;

namespace Taldevan.Desktop.Features.WorkChat.ViewModels;

public sealed partial class WorkChatViewModel : ChatImageAttachmentComposerViewModel
{

    /// <summary>
    /// Publication state of the worker configuration, starting at NotRequested; every assignment
    /// raises change notifications for the derived visibility and capability properties and
    /// re-evaluates whether the refresh command can run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWorkerModelCatalogUnavailable))]
    [NotifyPropertyChangedFor(nameof(CanSelectWorkerModel))]
    [NotifyPropertyChangedFor(nameof(IsWorkerModelSelectorVisible))]
    [NotifyPropertyChangedFor(nameof(IsWorkerConfigurationMessageVisible))]
    [NotifyPropertyChangedFor(nameof(IsWorkerEffortVisible))]
    [NotifyPropertyChangedFor(nameof(IsWorkerFastModeVisible))]
    [NotifyPropertyChangedFor(nameof(IsWorkerConfigurationOptionsVisible))]
    [NotifyPropertyChangedFor(nameof(CanRefreshWorkerModelCatalog))]
    [NotifyPropertyChangedFor(nameof(WorkerModelCatalogRefreshToolTip))]
    [NotifyCanExecuteChangedFor(nameof(RefreshWorkerModelCatalogCommand))]
    private AgentConfigurationPublicationState _workerConfigurationState =
        AgentConfigurationPublicationState.NotRequested;

    partial void OnSelectedCodexPermissionModeOptionChanged(CodexPermissionModeOptionView? value)
    {
        // Set while the code updates the option itself, so that restoring a selection does not
        // re-enter this handler.
        if (_suppressCodexPermissionModeUpdates)
        {
            return;
        }

        // A null selection, or a change while changing is not allowed, reverts the selector to the
        // committed mode.
        if (value is null || !CanChangeCodexPermissionMode)
        {
            RestoreCommittedCodexPermissionModeOption();
            return;
        }

        var normalizedMode = CodexPermissionModes.Normalize(value.Value);
        // Re-selecting the committed mode saves nothing, so a restored selection does not trigger
        // another save.
        if (string.Equals(normalizedMode, _committedCodexPermissionMode, StringComparison.Ordinal))
        {
            return;
        }

        // Full access is not saved here: the requested option is kept as pending, the selector is
        // reverted to the committed mode and a confirmation is opened.
        if (string.Equals(normalizedMode, "full-access", StringComparison.Ordinal))
        {
            _pendingCodexPermissionModeOption = FullAccessCodexPermissionModeOption;
            RestoreCommittedCodexPermissionModeOption();
            IsCodexPermissionModeConfirmationOpen = true;
            return;
        }

        // Any other mode that differs from the committed one is saved as the standard option; the
        // returned task is discarded, not awaited.
        _ = SaveCodexPermissionModeAsync(StandardCodexPermissionModeOption);
    }

    partial void OnSelectedConversationLifecycleStateChanged(CharacterConversationLifecycleState value)
    {
        // Image attachment operations are allowed only while the conversation is Active; the
        // lifecycle message is passed along with that flag.
        SetChatImageAttachmentOperationAvailability(
            value == CharacterConversationLifecycleState.Active,
            SelectedConversationLifecycleMessage);
        // Command availability is re-evaluated through the dispatcher.
        _dispatcher.Dispatch(() =>
        {
            SendWorkChatMessageCommand.NotifyCanExecuteChanged();
            StopWorkerCommand.NotifyCanExecuteChanged();
        });

        if (value == CharacterConversationLifecycleState.Active)
        {
            return;
        }

        // Leaving the Active state closes the worker panel and clears any pending approval.
        IsWorkerPanelOpen = false;
        ActiveApproval = null;
        HasActiveApproval = false;
    }

    partial void OnSelectedAgentProviderOptionChanged(AgentProviderOptionView? value)
    {
        if (_suppressAgentUpdates || _suppressAgentProviderOptionUpdates)
        {
            return;
        }

        // While switching is blocked, the selector is put back to the provider actually in use.
        if (IsAgentProviderSwitchBlocked)
        {
            RestoreActualAgentProviderOption();
            return;
        }

        if (value is null)
        {
            return;
        }
        InvalidateChatImageAttachmentOperation();

        // Connection, warnings and the model catalog are reset before the switch, so no model,
        // effort or fast-mode value from the previous provider remains on screen.
        SelectedAgentConnectionState = AgentConnectionState.Connecting;
        CanRunWorker = false;
        IsWorkerRuntimeWarningVisible = false;
        WorkerRuntimeWarningMessage = "";
        WorkerRuntimeWarningSeverity = WorkerRuntimeNoticeSeverity.Warning;
        WorkerConfigurationState = AgentConfigurationPublicationState.NotRequested;
        IsWorkerModelCatalogAvailable = false;
        WorkerModelCatalogMessage = "WorkerAIの設定項目を取得しています。";
        WorkerConfigurationOptions.Clear();
        OnPropertyChanged(nameof(IsWorkerConfigurationOptionsVisible));
        // Raised while options are emptied, so the model, effort and fast-mode handlers below
        // return early instead of saving nulls or false.
        _suppressWorkerModelOptionUpdates = true;
        try
        {
            WorkerModelOptions = CreateWorkerModelOptionsCollection(
                WorkerModelOptions,
                Array.Empty<WorkerModelOptionView>());
            WorkerEffortOptions = CreateSelectionOptionsCollection(
                WorkerEffortOptions,
                Array.Empty<WorkerEffortOptionView>(),
                static (left, right) => left == right);
            SelectedWorkerModelOption = null;
            SelectedWorkerEffortOption = null;
            IsWorkerFastMode = false;
            WorkerModelLabel = "Worker model";
            NotifyWorkerModelCapabilityStateChanged();
        }
        finally
        {
            // Cleared in finally so a failure while resetting cannot leave worker updates
            // suppressed.
            _suppressWorkerModelOptionUpdates = false;
        }
        _ = SetAgentProviderAsync(value.ProviderId);
    }

    partial void OnSelectedAgentProviderAvailableChanged(bool value)
    {
        NotifyCodexPermissionModeAvailabilityChanged();
    }

    partial void OnSelectedWorkerModelOptionChanged(WorkerModelOptionView? value)
    {
        if (_suppressAgentUpdates || _suppressWorkerModelOptionUpdates)
        {
            return;
        }

        // A change that is not allowed reverts the selector to the model actually in use.
        if (!CanSwitchWorkerModel)
        {
            RestoreActualWorkerModelOption();
            return;
        }

        if (value is null)
        {
            return;
        }
        InvalidateChatImageAttachmentOperation();

        WorkerModelLabel = value.Label;
        // Suppresses the effort and fast-mode handlers while effort options are rebuilt with the
        // model's default, so the model change produces one save instead of several.
        _suppressWorkerModelOptionUpdates = true;
        try
        {
            SyncWorkerEffortOptions(value.Model, value.Model.DefaultEffort);
            // A model without fast mode forces the toggle off.
            if (!value.Model.SupportsFastMode)
            {
                IsWorkerFastMode = false;
            }

            NotifyWorkerModelCapabilityStateChanged();
        }
        finally
        {
            _suppressWorkerModelOptionUpdates = false;
        }
        UpdateCurrentWorkerModelLabel();
        _ = SetWorkerModelIdAsync(value.Model.Id);
    }

    partial void OnSelectedWorkerEffortOptionChanged(WorkerEffortOptionView? value)
    {
        // A null effort, such as when the effort list is emptied, is ignored.
        if (_suppressAgentUpdates
            || _suppressWorkerModelOptionUpdates
            || value is null)
        {
            return;
        }
        InvalidateChatImageAttachmentOperation();

        UpdateCurrentWorkerModelLabel();
        _ = SetWorkerEffortAsync(value.Value);
    }

    partial void OnIsWorkerFastModeChanged(bool value)
    {
        // Changes while the fast-mode toggle is hidden are not saved.
        if (_suppressAgentUpdates
            || _suppressWorkerModelOptionUpdates
            || !IsWorkerFastModeVisible)
        {
            return;
        }
        InvalidateChatImageAttachmentOperation();

        UpdateCurrentWorkerModelLabel();
        _ = SetWorkerFastModeAsync(value);
    }

    partial void OnIsWorkerRunningChanged(bool value)
    {
        // Worker running, character responding and approval changes only refresh whether the
        // permission mode can be changed.
        NotifyCodexPermissionModeAvailabilityChanged();
    }

    partial void OnIsCharacterRespondingChanged(bool value)
    {
        NotifyCodexPermissionModeAvailabilityChanged();
    }

    partial void OnHasActiveApprovalChanged(bool value)
    {
        NotifyCodexPermissionModeAvailabilityChanged();
    }
}
