/*
 * Manages the Codex permission mode for the work chat. It keeps three pieces of state: the last
 * committed mode, an option waiting for confirmation, and a saving flag. Gate properties combine
 * these with provider, connection, worker, response and approval state to decide when the mode may
 * change. Confirming saves through the agent daemon and then, on the UI dispatcher, either commits
 * the new mode or moves the selection back to the committed one. Mode updates from outside and
 * stopping the user session go through the same commit path, which keeps the selection and the
 * derived properties in step.
 */
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;
using Taldevan.Desktop.Features.Shell.Ports;

namespace Taldevan.Desktop.Features.WorkChat.ViewModels;

public sealed partial class WorkChatViewModel : ChatImageAttachmentComposerViewModel
{
    /// <summary>
    /// True only while RestoreCommittedCodexPermissionModeOption assigns the selection, which marks
    /// that assignment as coming from the committed mode rather than from a user pick.
    /// </summary>
    private bool _suppressCodexPermissionModeUpdates;
    /// <summary>
    /// Option awaiting confirmation. It is cleared on cancel, after every save attempt and on
    /// session stop, and confirming needs it to be non-null.
    /// </summary>
    private CodexPermissionModeOptionView? _pendingCodexPermissionModeOption;

    /// <summary>
    /// While open, changing the mode is blocked, and SyncCodexPermissionMode leaves the selection
    /// alone so the pending choice stays on screen.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangeCodexPermissionMode))]
    [NotifyPropertyChangedFor(nameof(CanConfirmCodexPermissionModeConfirmation))]
    [NotifyPropertyChangedFor(nameof(CodexPermissionModeToolTip))]
    [NotifyPropertyChangedFor(nameof(CanSwitchAgentProvider))]
    [NotifyPropertyChangedFor(nameof(IsAgentProviderSwitchBlocked))]
    [NotifyPropertyChangedFor(nameof(IsAgentProviderStatusVisible))]
    [NotifyPropertyChangedFor(nameof(IsWorkerAiDetailVisible))]
    [NotifyPropertyChangedFor(nameof(AgentProviderSwitchToolTip))]
    [NotifyPropertyChangedFor(nameof(AgentProviderSwitchBlockedMessage))]
    private bool _isCodexPermissionModeConfirmationOpen;

    /// <summary>
    /// Set from the start of a save until its dispatched completion runs. While set, it blocks
    /// cancel, changing the mode and confirming.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangeCodexPermissionMode))]
    [NotifyPropertyChangedFor(nameof(CanConfirmCodexPermissionModeConfirmation))]
    [NotifyPropertyChangedFor(nameof(CodexPermissionModeToolTip))]
    [NotifyPropertyChangedFor(nameof(CanSwitchAgentProvider))]
    [NotifyPropertyChangedFor(nameof(IsAgentProviderSwitchBlocked))]
    [NotifyPropertyChangedFor(nameof(IsAgentProviderStatusVisible))]
    [NotifyPropertyChangedFor(nameof(IsWorkerAiDetailVisible))]
    [NotifyPropertyChangedFor(nameof(AgentProviderSwitchToolTip))]
    [NotifyPropertyChangedFor(nameof(AgentProviderSwitchBlockedMessage))]
    private bool _isSavingCodexPermissionMode;
    /// <summary>
    /// Used here to persist the permission mode.
    /// </summary>
    private readonly LocalAgentDaemon _agent;
    /// <summary>
    /// Save results are applied through this dispatcher, because the save continues with
    /// ConfigureAwait(false).
    /// </summary>
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// Save failures, except cancellation, are reported here as error status.
    /// </summary>
    private readonly IUserNotificationService _notifications;
    /// <summary>
    /// Passed to the save, so cancellation through it ends as "canceled" with no error shown.
    /// </summary>
    private readonly CancellationToken _shutdownToken;
    private readonly TimeProvider _workerPanelTimeProvider;
    private readonly Func<CancellationToken, global::System.Threading.Tasks.Task<bool>> _prepareConversationVoiceCaptureAsync;
    private AssistantResponsePendingMessage? _pendingAssistantResponse;
    private CharacterChatWorkspaceSnapshot? _latestWorkChatWorkspace;
    private WorkChatRebuildKey _workChatRebuildKey;
    private CancellationTokenSource? _workChatImageLoadCancellation;
    private WorkChatConversationItemView? _archiveConfirmationConversation;
    private int _workerPanelHistoryCount;
    private bool _suppressAgentUpdates;
    private bool _suppressWorkerModelOptionUpdates;
    private bool _suppressAgentProviderOptionUpdates;
    private bool _isPushToTalkModeEnabled;
    private bool _isConversationVoiceCaptureEnabled;
    private int _userSessionGeneration;
    private string _selectedCharacterId = "opencode";
    private string _workspacePath;

    [ObservableProperty]
    private bool _isArchiveConfirmationOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSwitchAgentProvider))]
    [NotifyPropertyChangedFor(nameof(IsAgentProviderSwitchBlocked))]
    [NotifyPropertyChangedFor(nameof(IsAgentProviderStatusVisible))]
    [NotifyPropertyChangedFor(nameof(IsWorkerAiDetailVisible))]
    [NotifyPropertyChangedFor(nameof(AgentProviderSwitchToolTip))]
    private bool _isCharacterDisplayActive;

    [ObservableProperty]
    private bool _canRunWorker;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWorkerConfigurationMessageVisible))]
    [NotifyPropertyChangedFor(nameof(IsWorkerAiDetailVisible))]
    [NotifyPropertyChangedFor(nameof(IsWorkerRuntimeWarningError))]
    [NotifyPropertyChangedFor(nameof(IsWorkerRuntimeWarningWarning))]
    private bool _isWorkerRuntimeWarningVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWorkerRuntimeWarningError))]
    [NotifyPropertyChangedFor(nameof(IsWorkerRuntimeWarningWarning))]
    [NotifyPropertyChangedFor(nameof(WorkerRuntimeWarningSymbol))]
    private WorkerRuntimeNoticeSeverity _workerRuntimeWarningSeverity = WorkerRuntimeNoticeSeverity.Warning;

    [ObservableProperty]
    private bool _isRetryingAgentAvailability;

    [ObservableProperty]
    private bool _isWorkerFastMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWorkerModelCatalogUnavailable))]
    [NotifyPropertyChangedFor(nameof(CanSelectWorkerModel))]
    [NotifyPropertyChangedFor(nameof(IsWorkerModelSelectorVisible))]
    [NotifyPropertyChangedFor(nameof(IsWorkerConfigurationMessageVisible))]
    [NotifyPropertyChangedFor(nameof(IsWorkerEffortVisible))]
    [NotifyPropertyChangedFor(nameof(IsWorkerFastModeVisible))]
    [NotifyPropertyChangedFor(nameof(CanRefreshWorkerModelCatalog))]
    [NotifyPropertyChangedFor(nameof(WorkerModelCatalogRefreshToolTip))]
    [NotifyCanExecuteChangedFor(nameof(RefreshWorkerModelCatalogCommand))]
    private bool _isWorkerModelCatalogAvailable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRefreshWorkerModelCatalog))]
    [NotifyPropertyChangedFor(nameof(WorkerModelCatalogRefreshToolTip))]
    [NotifyCanExecuteChangedFor(nameof(RefreshWorkerModelCatalogCommand))]
    private bool _isRefreshingWorkerModelCatalog;

    [ObservableProperty]
    private bool _isWorkerPanelOpen;

    /// <summary>
    /// Changing this re-evaluates whether StopWorkerCommand can execute.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StopWorkerCommand))]
    private bool _canStopWorker;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSwitchWorkerModel))]
    [NotifyPropertyChangedFor(nameof(CanSelectWorkerModel))]
    [NotifyPropertyChangedFor(nameof(CanRefreshWorkerModelCatalog))]
    [NotifyPropertyChangedFor(nameof(WorkerModelSwitchToolTip))]
    [NotifyPropertyChangedFor(nameof(WorkerModelCatalogRefreshToolTip))]
    [NotifyCanExecuteChangedFor(nameof(RefreshWorkerModelCatalogCommand))]
    private bool _isWorkerRunning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSwitchWorkerModel))]
    [NotifyPropertyChangedFor(nameof(CanSelectWorkerModel))]
    [NotifyPropertyChangedFor(nameof(CanRefreshWorkerModelCatalog))]
    [NotifyPropertyChangedFor(nameof(WorkerModelSwitchToolTip))]
    [NotifyPropertyChangedFor(nameof(WorkerModelCatalogRefreshToolTip))]
    [NotifyCanExecuteChangedFor(nameof(RefreshWorkerModelCatalogCommand))]
    private bool _isCharacterResponding;

    [ObservableProperty]
    private bool _isVoiceListening;

    /// <summary>
    /// Each change re-raises the four approval-availability properties.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApproveActive))]
    [NotifyPropertyChangedFor(nameof(CanApproveActiveForSession))]
    [NotifyPropertyChangedFor(nameof(CanDeclineActive))]
    [NotifyPropertyChangedFor(nameof(CanCancelActiveApproval))]
    private ApprovalRequestView? _activeApproval;

    [ObservableProperty]
    private bool _hasActiveApproval;

    public bool IsSelectedAgentConnected
        => SelectedAgentConnectionState == AgentConnectionState.Connected;

    /// <summary>
    /// Ordinal comparison against "openai-codex"; a null provider option gives false.
    /// </summary>
    public bool IsCodexPermissionModeApplicable
        => string.Equals(SelectedAgentProviderOption?.ProviderId, "openai-codex", StringComparison.Ordinal);

    /// <summary>
    /// Elevating requires the provider to be available and connected, but full access can still be
    /// turned off without a connection. For example, with Codex selected, the agent disconnected
    /// and the committed mode "full-access", CanElevate is false but IsCodexFullAccessEnabled is
    /// true, so this holds as long as nothing is busy or open.
    /// </summary>
    public bool CanChangeCodexPermissionMode
        => IsCodexPermissionModeApplicable
           && (CanElevateCodexPermissionMode || IsCodexFullAccessEnabled)
           && !IsWorkerRunning
           && !IsCharacterResponding
           && !HasActiveApproval
           && !IsCodexPermissionModeConfirmationOpen
           && !IsSavingCodexPermissionMode;

    /// <summary>
    /// Unlike CanChangeCodexPermissionMode, confirming always needs an available, connected
    /// provider, even when full access is already enabled.
    /// </summary>
    public bool CanConfirmCodexPermissionModeConfirmation
        => IsCodexPermissionModeConfirmationOpen
           && _pendingCodexPermissionModeOption is not null
           && IsCodexPermissionModeApplicable
           && CanElevateCodexPermissionMode
           && !IsWorkerRunning
           && !IsCharacterResponding
           && !HasActiveApproval
           && !IsSavingCodexPermissionMode;

    private bool CanElevateCodexPermissionMode
        => SelectedAgentProviderAvailable && IsSelectedAgentConnected;

    /// <summary>
    /// Reads the normalized committed mode, not the current selection, so a pending unconfirmed
    /// choice does not count.
    /// </summary>
    public bool IsCodexFullAccessEnabled
        => IsCodexPermissionModeApplicable
           && string.Equals(_committedCodexPermissionMode, "full-access", StringComparison.Ordinal);

    /// <summary>
    /// The first matching reason wins, in this order: not Codex, saving, dialog open, busy,
    /// approval pending, then cannot elevate (split by whether full access is on). Only when none
    /// apply does it show the selected option's description, falling back to the standard option.
    /// </summary>
    public string CodexPermissionModeToolTip
        => !IsCodexPermissionModeApplicable
            ? "Codexを選択したときだけ設定できます。"
            : IsSavingCodexPermissionMode
                ? "Codexの権限を保存しています。"
            : IsCodexPermissionModeConfirmationOpen
                ? "確認ダイアログを完了してください。"
            : IsWorkerRunning || IsCharacterResponding
                ? "応答またはWorkerAIの作業完了後に変更できます。"
                : HasActiveApproval
                    ? "確認待ちの操作を完了してから変更できます。"
                    : !CanElevateCodexPermissionMode
                        ? IsCodexFullAccessEnabled
                            ? "Codexに接続できない間も標準へ戻せます。"
                            : "Codexへ接続すると変更できます。"
                        : SelectedCodexPermissionModeOption?.Description
                          ?? StandardCodexPermissionModeOption.Description;

    /// <summary>
    /// Fixed notice that full access permits local file operations and command execution without
    /// confirmation, while confirmations specific to external services may remain.
    /// </summary>
    public string CodexFullAccessNoticeToolTip
        => "ローカルのファイル操作とコマンド実行を確認なしで許可します。外部サービス固有の確認は残る場合があります。";

    [RelayCommand]
    private void CancelCodexPermissionModeConfirmation()
    {
        // Ignored during a save, so the dispatched completion stays the only place that clears the
        // dialog state.
        if (IsSavingCodexPermissionMode)
        {
            return;
        }

        // The pending option is dropped before closing, and the selection then goes back to the
        // committed mode.
        _pendingCodexPermissionModeOption = null;
        IsCodexPermissionModeConfirmationOpen = false;
        RestoreCommittedCodexPermissionModeOption();
    }

    [RelayCommand]
    private async Task ConfirmCodexPermissionModeConfirmationAsync()
    {
        // Captures the option before any await and re-checks the gate, so an invocation made while
        // disabled does nothing.
        if (_pendingCodexPermissionModeOption is not { } option || !CanConfirmCodexPermissionModeConfirmation)
        {
            return;
        }

        // The continuation may run off the UI thread, which is why the save marshals its state
        // changes through the dispatcher.
        await SaveCodexPermissionModeAsync(option).ConfigureAwait(false);
    }

    private async Task SaveCodexPermissionModeAsync(CodexPermissionModeOptionView option)
    {
        // Raised before the await, so change and confirm are blocked for the whole round trip.
        IsSavingCodexPermissionMode = true;
        var succeeded = false;
        var canceled = false;
        Exception? failure = null;
        try
        {
            // The value is normalized before sending, and SetCommittedCodexPermissionMode
            // normalizes it again when committing.
            await _agent.SetCodexPermissionModeAsync(
                CodexPermissionModes.Normalize(option.Value),
                _shutdownToken).ConfigureAwait(false);
            succeeded = true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is recorded apart from failure so that no error message is shown for
            // it.
            canceled = true;
        }
        catch (Exception ex)
        {
            // Exceptions are captured rather than rethrown, so the dispatched cleanup below runs
            // on every outcome.
            failure = ex;
        }

        // Every outcome closes the dialog, clears the pending option and ends saving before the
        // result is applied.
        _dispatcher.Dispatch(() =>
        {
            IsSavingCodexPermissionMode = false;
            IsCodexPermissionModeConfirmationOpen = false;
            _pendingCodexPermissionModeOption = null;
            if (succeeded)
            {
                // On success, the chosen value becomes the committed mode and the selection moves
                // to its option.
                SetCommittedCodexPermissionMode(option.Value, updateSelection: true);
            }
            else
            {
                // On failure or cancel, the selection reverts to the last committed mode. Only a
                // failure that is not a cancellation shows the exception message.
                RestoreCommittedCodexPermissionModeOption();
                if (!canceled && failure is not null)
                {
                    _notifications.SetStatus(
                        $"Codexの権限を変更できませんでした: {failure.Message}",
                        NotificationType.Error);
                }
            }
        });
    }

    /// <summary>
    /// Always updates the committed mode, but moves the selection only when no confirmation is
    /// open.
    /// </summary>
    private void SyncCodexPermissionMode(string? permissionMode)
    {
        SetCommittedCodexPermissionMode(
            permissionMode,
            updateSelection: !IsCodexPermissionModeConfirmationOpen);
    }

    private void SetCommittedCodexPermissionMode(string? mode, bool updateSelection)
    {
        // After normalization, only "full-access" maps to the full-access option; any other value
        // maps to standard.
        _committedCodexPermissionMode = CodexPermissionModes.Normalize(mode);
        if (updateSelection)
        {
            RestoreCommittedCodexPermissionModeOption();
        }

        // The committed mode is a plain field, so the properties derived from it have to be raised
        // by hand.
        OnPropertyChanged(nameof(IsCodexFullAccessEnabled));
        OnPropertyChanged(nameof(CanChangeCodexPermissionMode));
        OnPropertyChanged(nameof(CanConfirmCodexPermissionModeConfirmation));
        OnPropertyChanged(nameof(CodexPermissionModeToolTip));
    }

    private void RestoreCommittedCodexPermissionModeOption()
    {
        // Any committed value other than "full-access", including one normalized from null,
        // selects the standard option.
        var option = string.Equals(_committedCodexPermissionMode, "full-access", StringComparison.Ordinal)
            ? FullAccessCodexPermissionModeOption
            : StandardCodexPermissionModeOption;
        // try/finally clears the flag even if the setter or a change handler throws.
        _suppressCodexPermissionModeUpdates = true;
        try
        {
            SelectedCodexPermissionModeOption = option;
        }
        finally
        {
            _suppressCodexPermissionModeUpdates = false;
        }
    }

    /// <summary>
    /// Clears the pending option, the dialog and the saving flag first, then marks the agent
    /// disconnected, so the final commit of "standard" recomputes every gate against that state.
    /// </summary>
    private void ResetCodexPermissionModeForUserSessionStop()
    {
        _pendingCodexPermissionModeOption = null;
        IsCodexPermissionModeConfirmationOpen = false;
        IsSavingCodexPermissionMode = false;
        // Disconnected together with standard mode makes CanElevate and IsCodexFullAccessEnabled
        // both false, so changing the mode is blocked until the agent reconnects.
        SelectedAgentConnectionState = AgentConnectionState.Disconnected;
        SetCommittedCodexPermissionMode("standard", updateSelection: true);
    }
}
