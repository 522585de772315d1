/*
 * Holds the work chat view model's bindable state and the commands that act on it. Collections
 * feed the conversation sidebar, message list, worker runs and provider, model and effort pickers,
 * and many get-only members derive flags and tooltip text from connection state, conversation
 * lifecycle, worker configuration and running or responding flags. The constructor fills the
 * provider options from the agent daemon and then selects the daemon's current provider while two
 * suppression flags are raised. Sending a message first records a pending local submission and
 * rebuilds the message list, then awaits the daemon and applies its result together with the
 * session generation captured before the await. The other commands either forward to the daemon or
 * flip sidebar collapse state, which is kept in id sets.
 */
using Avalonia.Controls.Notifications;
using Avalonia.Media.Imaging;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;
using Taldevan.Desktop.Features.Shell.Ports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentIcons.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Taldevan.Desktop.Features.WorkChat.ViewModels;

public sealed partial class WorkChatViewModel : ChatImageAttachmentComposerViewModel
{
    /// <summary>
    /// Raises the notifications for every member that reads the permission-mode saving or
    /// confirmation state, so a single call after that state changes refreshes the switch, the
    /// confirm button and the tooltip together.
    /// </summary>
    private void NotifyCodexPermissionModeAvailabilityChanged()
    {
        OnPropertyChanged(nameof(CanChangeCodexPermissionMode));
        OnPropertyChanged(nameof(CanConfirmCodexPermissionModeConfirmation));
        OnPropertyChanged(nameof(CodexPermissionModeToolTip));
    }

    /// <summary>
    /// Starts at Standard and is kept apart from the selected option below, which the picker can
    /// change before anything is committed.
    /// </summary>
    private string _committedCodexPermissionMode = CodexPermissionModeValues.Standard;

    /// <summary>
    /// A fixed two-entry list, Standard first and then full access, wrapped read-only so bindings
    /// cannot add or remove modes.
    /// </summary>
    public IReadOnlyList<CodexPermissionModeOptionView> CodexPermissionModeOptions { get; } =
        Array.AsReadOnly([
            StandardCodexPermissionModeOption,
            FullAccessCodexPermissionModeOption
        ]);

    /// <summary>
    /// The initial selection is the same Standard instance held in the options list, so
    /// reference-based selection in the picker matches it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CodexPermissionModeToolTip))]
    private CodexPermissionModeOptionView? _selectedCodexPermissionModeOption =
        StandardCodexPermissionModeOption;

    public ObservableCollection<WorkChatConversationItemView> WorkChatProjectChats { get; } = [];

    public ObservableCollection<WorkChatProjectSectionView> WorkChatProjects { get; } = [];

    /// <summary>
    /// Uses ordinal comparison, so project ids must match exactly, case included.
    /// </summary>
    private readonly HashSet<string> _collapsedWorkProjectIds =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Archived sections are collapsed by default, so this set records the exceptions that are
    /// expanded, which is the inverse of the set above.
    /// </summary>
    private readonly HashSet<string> _expandedArchivedWorkProjectIds =
        new(StringComparer.Ordinal);

    public ObservableCollection<WorkChatConversationItemView> WorkChatInstantChats { get; } = [];

    public ObservableCollection<WorkChatMessageView> WorkChatMessages { get; } = [];

    public ObservableCollection<WorkChatWorkerRunView> WorkChatWorkerRuns { get; } = [];

    public ObservableCollection<WorkChatWorkerMessageView> WorkChatWorkerMessages { get; } = [];

    public ObservableCollection<AgentProviderOptionView> AgentProviderOptions { get; } = [];

    public ObservableCollection<WorkerConfigurationOptionView> WorkerConfigurationOptions { get; } = [];

    [ObservableProperty]
    private string _archiveConfirmationTitle = string.Empty;

    /// <summary>
    /// Many worker-model flags and tooltips read provider availability, so each one is listed here.
    /// The refresh command's CanExecute is also re-queried so the button enables again once the
    /// provider becomes available.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsSelectedAgentUnavailable),
        nameof(IsAgentProviderStatusVisible),
        nameof(CanSwitchWorkerModel),
        nameof(CanSelectWorkerModel),
        nameof(CanRefreshWorkerModelCatalog),
        nameof(WorkerModelSwitchToolTip),
        nameof(WorkerModelCatalogRefreshToolTip))]
    [NotifyCanExecuteChangedFor(nameof(RefreshWorkerModelCatalogCommand))]
    private bool _selectedAgentProviderAvailable = true;

    [ObservableProperty]
    private string _selectedAgentUnavailableMessage = string.Empty;

    [ObservableProperty]
    private string _workerRuntimeWarningMessage = string.Empty;

    [ObservableProperty]
    private string _draftMessage = string.Empty;

    [ObservableProperty]
    private string _workChatProjectName = "Project";

    [ObservableProperty]
    private string _workChatWorkspacePath = string.Empty;

    [ObservableProperty]
    private string _workerTitle = "WorkerAIの作業内容";

    [ObservableProperty]
    private string _workerStatus = "待機中";

    [ObservableProperty]
    private string _workerDetailText = string.Empty;

    [ObservableProperty]
    private string _workerModelLabel = "Worker model";

    /// <summary>
    /// The configuration message is shown only while this text is non-blank, so a change here has
    /// to re-evaluate that visibility.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWorkerConfigurationMessageVisible))]
    private string _workerModelCatalogMessage = "Worker model一覧をまだ取得していません。";

    private ObservableCollection<WorkerModelOptionView> _workerModelOptions = [];

    /// <summary>
    /// The whole collection can be replaced. SetProperty raises a change only when the new
    /// reference differs from the current one.
    /// </summary>
    public ObservableCollection<WorkerModelOptionView> WorkerModelOptions
    {
        get => _workerModelOptions;
        private set => SetProperty(ref _workerModelOptions, value);
    }

    private ObservableCollection<WorkerEffortOptionView> _workerEffortOptions = [];

    public ObservableCollection<WorkerEffortOptionView> WorkerEffortOptions
    {
        get => _workerEffortOptions;
        private set => SetProperty(ref _workerEffortOptions, value);
    }

    [ObservableProperty]
    private string _micButtonText = "Mic";

    [ObservableProperty]
    private Symbol _micButtonSymbol = Symbol.Mic;

    /// <summary>
    /// Pending submissions are keyed by the message id of each send envelope. The retry set uses
    /// the same ordinal ids.
    /// </summary>
    private readonly Dictionary<string, PendingWorkChatSubmission> _pendingWorkChatSubmissions =
        new(StringComparer.Ordinal);
    private readonly HashSet<string> _retryingWorkChatSubmissionIds =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Starts as an empty array rather than null, so readers can enumerate it without a null check.
    /// </summary>
    private IReadOnlyList<VoiceTranscriptionPendingMessage> _pendingVoiceTranscriptions =
        Array.Empty<VoiceTranscriptionPendingMessage>();

    /// <summary>
    /// Only the preparation callback is rejected when null. A missing preview loader is passed on
    /// to the base class as is, and a missing time provider falls back to the system clock.
    /// </summary>
    public WorkChatViewModel(
        LocalAgentDaemon agent,
        IUiDispatcher dispatcher,
        IUserNotificationService notifications,
        CancellationToken shutdownToken,
        Func<CancellationToken, Task<bool>> prepareConversationVoiceCaptureAsync,
        Func<string, Bitmap>? chatImagePreviewLoader = null,
        TimeProvider? workerPanelTimeProvider = null)
        : base(dispatcher, shutdownToken, chatImagePreviewLoader)
    {
        _agent = agent;
        _dispatcher = dispatcher;
        _notifications = notifications;
        _shutdownToken = shutdownToken;
        _workerPanelTimeProvider = workerPanelTimeProvider ?? TimeProvider.System;
        _prepareConversationVoiceCaptureAsync = prepareConversationVoiceCaptureAsync
            ?? throw new ArgumentNullException(nameof(prepareConversationVoiceCaptureAsync));
        // The options must exist before the selection below, because FindAgentProviderOption looks
        // up the provider in this collection.
        foreach (var option in CreateAgentProviderOptions(_agent.RuntimeProviders))
        {
            AgentProviderOptions.Add(option);
        }

        // Both flags stay raised while the initial selection is assigned and are cleared in
        // finally, so they reset even if the lookup or the setter throws.
        _suppressAgentProviderOptionUpdates = true;
        _suppressWorkerModelOptionUpdates = true;
        try
        {
            var activeProviderId = _agent.CurrentRuntimeProviderId;
            SelectedAgentProviderOption = FindAgentProviderOption(activeProviderId, null);
        }
        finally
        {
            _suppressWorkerModelOptionUpdates = false;
            _suppressAgentProviderOptionUpdates = false;
        }
    }

    public Taldevan.Desktop.Features.Updates.ViewModels.UpdatesViewModel? Updates { get; set; }

    /// <summary>
    /// Switching is blocked while any one of three conditions holds: the character display is
    /// active, the permission confirmation is open, or a permission save is in progress.
    /// </summary>
    public bool CanSwitchAgentProvider =>
        !IsCharacterDisplayActive &&
        !IsCodexPermissionModeConfirmationOpen &&
        !IsSavingCodexPermissionMode;

    public bool IsAgentProviderSwitchBlocked => !CanSwitchAgentProvider;

    public bool IsAgentProviderStatusVisible => SelectedAgentProviderOption is not null;

    /// <summary>
    /// The detail area opens for a runtime warning or for a blocked provider switch, so the
    /// blocked-switch message has a place to appear.
    /// </summary>
    public bool IsWorkerAiDetailVisible => IsWorkerRuntimeWarningVisible || IsAgentProviderSwitchBlocked;

    /// <summary>
    /// The default arm covers Disconnected and any other enum value, so unknown states read as not
    /// connected.
    /// </summary>
    public string AgentProviderConnectionStatusText =>
        SelectedAgentConnectionState switch
        {
            AgentConnectionState.Connected => "接続完了",
            AgentConnectionState.Connecting => "接続中",
            AgentConnectionState.Failed => "接続エラー",
            _ => "未接続"
        };

    public Symbol AgentProviderConnectionStatusSymbol =>
        SelectedAgentConnectionState switch
        {
            AgentConnectionState.Connected => Symbol.CheckmarkCircle,
            AgentConnectionState.Connecting => Symbol.ArrowSync,
            AgentConnectionState.Failed => Symbol.ErrorCircle,
            _ => Symbol.PlugDisconnected
        };

    public bool IsAgentProviderConnectionConnected =>
        SelectedAgentConnectionState == AgentConnectionState.Connected;

    public bool IsAgentProviderConnectionConnecting =>
        SelectedAgentConnectionState == AgentConnectionState.Connecting;

    public bool IsAgentProviderConnectionFailed =>
        SelectedAgentConnectionState == AgentConnectionState.Failed;

    public bool IsAgentProviderConnectionDisconnected =>
        SelectedAgentConnectionState == AgentConnectionState.Disconnected;

    public string AgentProviderSwitchToolTip =>
        CanSwitchAgentProvider
            ? "作業に使うWorkerAI Providerを選択します。"
            : AgentProviderSwitchBlockedMessage;

    /// <summary>
    /// Checks in priority order: saving, then the open confirmation, and otherwise the character
    /// display. That last case is the only remaining reason CanSwitchAgentProvider can be false.
    /// </summary>
    public string AgentProviderSwitchBlockedMessage
    {
        get
        {
            if (IsSavingCodexPermissionMode)
            {
                return "Codexの権限を保存している間はWorkerAI Providerを切り替えられません。";
            }

            return IsCodexPermissionModeConfirmationOpen
                ? "Codexの権限確認を完了してからWorkerAI Providerを切り替えてください。"
                : "キャラクター呼び出し中はWorkerAI Providerを切り替えられません。キャラクターを戻してから変更してください。";
        }
    }

    /// <summary>
    /// Every state other than Active counts as read-only, so both Archiving and Archived block
    /// operations.
    /// </summary>
    public bool IsSelectedConversationReadOnly =>
        SelectedConversationLifecycleState != CharacterConversationLifecycleState.Active;

    public bool CanOperateSelectedConversation => !IsSelectedConversationReadOnly;

    public bool IsSelectedConversationArchiving =>
        SelectedConversationLifecycleState == CharacterConversationLifecycleState.Archiving;

    public bool IsSelectedConversationArchived =>
        SelectedConversationLifecycleState == CharacterConversationLifecycleState.Archived;

    /// <summary>
    /// Active or any unlisted state yields an empty string.
    /// </summary>
    public string SelectedConversationLifecycleMessage =>
        SelectedConversationLifecycleState switch
        {
            CharacterConversationLifecycleState.Archiving =>
                "画像削除を再試行中です。この会話は操作できません。",
            CharacterConversationLifecycleState.Archived =>
                "アーカイブ済みの会話です。添付画像はこの端末から削除されています。",
            _ => string.Empty
        };

    public bool IsSelectedAgentUnavailable => !SelectedAgentProviderAvailable;

    public bool IsWorkerRuntimeWarningError =>
        IsWorkerRuntimeWarningVisible &&
        WorkerRuntimeWarningSeverity == WorkerRuntimeNoticeSeverity.Error;

    public bool IsWorkerRuntimeWarningWarning =>
        IsWorkerRuntimeWarningVisible &&
        WorkerRuntimeWarningSeverity == WorkerRuntimeNoticeSeverity.Warning;

    /// <summary>
    /// Any severity other than Error, including none, uses the warning symbol.
    /// </summary>
    public Symbol WorkerRuntimeWarningSymbol =>
        WorkerRuntimeWarningSeverity == WorkerRuntimeNoticeSeverity.Error
            ? Symbol.ErrorCircle
            : Symbol.Warning;

    public bool IsWorkerModelCatalogUnavailable =>
        WorkerConfigurationState == AgentConfigurationPublicationState.Failed;

    /// <summary>
    /// The message shows when its text is non-blank, no runtime warning is visible, and either
    /// configuration is not yet Available or the catalog is unavailable. For example, Available
    /// with a catalog present hides it, while a Failed state with a message shows it.
    /// </summary>
    public bool IsWorkerConfigurationMessageVisible =>
        !string.IsNullOrWhiteSpace(WorkerModelCatalogMessage) &&
        !IsWorkerRuntimeWarningVisible &&
        (WorkerConfigurationState != AgentConfigurationPublicationState.Available ||
         !IsWorkerModelCatalogAvailable);

    /// <summary>
    /// The selector requires published configuration, an available catalog and at least one model,
    /// so an empty catalog hides it.
    /// </summary>
    public bool IsWorkerModelSelectorVisible =>
        WorkerConfigurationState == AgentConfigurationPublicationState.Available &&
        IsWorkerModelCatalogAvailable &&
        WorkerModelOptions.Count > 0;

    /// <summary>
    /// Adds CanSwitchWorkerModel to the selector conditions, so the picker can be visible but
    /// disabled during a run or in an archived conversation.
    /// </summary>
    public bool CanSelectWorkerModel =>
        WorkerConfigurationState == AgentConfigurationPublicationState.Available &&
        IsWorkerModelCatalogAvailable &&
        WorkerModelOptions.Count > 0 &&
        CanSwitchWorkerModel;

    /// <summary>
    /// Refreshing needs the visible selector and the switch conditions, and is refused while a
    /// refresh is already in progress.
    /// </summary>
    public bool CanRefreshWorkerModelCatalog =>
        !IsRefreshingWorkerModelCatalog &&
        IsWorkerModelSelectorVisible &&
        CanSwitchWorkerModel;

    /// <summary>
    /// With no selected model the comparison is between null and 0, which evaluates to false, so
    /// the effort picker hides.
    /// </summary>
    public bool IsWorkerEffortVisible =>
        IsWorkerModelSelectorVisible && SelectedWorkerModelOption?.Model.SupportedEfforts.Count > 0;

    public bool IsWorkerFastModeVisible =>
        IsWorkerModelSelectorVisible && (SelectedWorkerModelOption?.Model.SupportsFastMode ?? false);

    public bool IsWorkerConfigurationOptionsVisible =>
        WorkerConfigurationState == AgentConfigurationPublicationState.Available &&
        WorkerConfigurationOptions.Count > 0;

    /// <summary>
    /// All four conditions must hold: no worker run, no character response, an available provider
    /// and an Active conversation.
    /// </summary>
    public bool CanSwitchWorkerModel =>
        !IsWorkerRunning && !IsCharacterResponding && SelectedAgentProviderAvailable &&
        !IsSelectedConversationReadOnly;

    /// <summary>
    /// The checks follow a precedence order. Read-only wins, then running or responding, then
    /// provider availability. For an archived conversation during a run, the archived message is
    /// shown.
    /// </summary>
    public string WorkerModelSwitchToolTip =>
        IsSelectedConversationReadOnly
            ? "アーカイブ済みの会話ではWorker modelを変更できません。"
            : IsWorkerRunning || IsCharacterResponding
                ? "応答またはWorkerAIの作業完了後にモデルを変更できます。"
                : SelectedAgentProviderAvailable
                    ? "次のWorkerAI作業で使用するモデルを選択します。"
                    : "WorkerAI Providerへ接続するとモデルを変更できます。";

    /// <summary>
    /// Follows the same order as the switch tooltip, except that an in-progress refresh takes
    /// precedence over everything else.
    /// </summary>
    public string WorkerModelCatalogRefreshToolTip =>
        IsRefreshingWorkerModelCatalog
            ? "WorkerAI Providerが公開するモデル一覧を更新しています。"
            : IsSelectedConversationReadOnly
                ? "アーカイブ済みの会話ではモデル一覧を更新できません。"
                : IsWorkerRunning || IsCharacterResponding
                    ? "応答またはWorkerAIの作業完了後にモデル一覧を更新できます。"
                    : SelectedAgentProviderAvailable
                        ? "現在のWorkerAI Providerが公開するモデル一覧を更新します。"
                        : "WorkerAI Providerへ接続するとモデル一覧を更新できます。";

    /// <summary>
    /// Comparing with true turns a missing approval, whose result is null, into false.
    /// </summary>
    public bool CanApproveActive => ActiveApproval?.AvailableDecisions.Contains(ApprovalDecision.Accept) == true;

    public bool CanApproveActiveForSession =>
        ActiveApproval?.AvailableDecisions.Contains(ApprovalDecision.AcceptForSession) == true;

    public bool CanDeclineActive => ActiveApproval?.AvailableDecisions.Contains(ApprovalDecision.Decline) == true;

    public bool CanCancelActiveApproval => ActiveApproval?.AvailableDecisions.Contains(ApprovalDecision.Cancel) == true;

    public void SetCharacterDisplayActive(bool isActive)
    {
        IsCharacterDisplayActive = isActive;
    }

    /// <summary>
    /// The command may still be invoked after its CanExecute went false, so the condition is
    /// checked again at the start.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSendWorkChatMessage))]
    private async Task SendWorkChatMessageAsync()
    {
        if (!CanSendWorkChatMessage())
        {
            return;
        }

        InvalidateChatImageAttachmentOperation();

        // A blank or whitespace-only draft returns without clearing it or touching attachments
        // beyond the invalidation above.
        var message = DraftMessage.Trim();
        if (message.Length == 0)
        {
            return;
        }

        // Takes a snapshot, so later edits to the attachment collection do not change what is sent
        // or what is disposed.
        var attachments = ChatImageAttachments.ToArray();
        var attachmentPayload = attachments.Select(attachment => attachment.Attachment).ToArray();
        // Limits are checked on both the attachment count and the total payload byte count. On
        // failure nothing is cleared.
        if (!ValidateChatImageAttachmentLimits(
                attachmentPayload.Length,
                attachmentPayload.Sum(GetChatImageAttachmentPayloadByteCount)))
        {
            return;
        }

        if (attachmentPayload.Length > 0 && !CanAttachChatImages)
        {
            ChatImageAttachmentFeedbackText = ResolveChatImageAttachmentUnavailableReason();
            return;
        }

        // Prefers the selected conversation and project from the latest workspace snapshot, and
        // falls back to the locally stored character and workspace path when none is available.
        var sourceConversation = _latestWorkChatWorkspace?.SelectedConversation;
        var characterId = sourceConversation?.CharacterId ?? _selectedCharacterId;
        var workspacePath = _latestWorkChatWorkspace?.Project.WorkspacePath ?? _workspacePath;
        if (string.IsNullOrWhiteSpace(characterId) || string.IsNullOrWhiteSpace(workspacePath))
        {
            _notifications.SetStatus("作業チャットの送信先を特定できません。", NotificationType.Error);
            return;
        }

        // The N format produces 32 hex digits without hyphens, which makes each message id unique
        // per send.
        var envelope = new WorkChatSendEnvelope(
            $"work-chat-message-{System.Guid.NewGuid():N}",
            message,
            Array.AsReadOnly(attachmentPayload),
            DateTimeOffset.UtcNow,
            new ChatConversationTarget(
                ChatSourceKind.WorkChat,
                characterId,
                sourceConversation?.Id,
                workspacePath));

        // Captured before the await so ApplySubmissionResult can compare it with the session that
        // is current when the result arrives.
        var sessionGeneration = Volatile.Read(ref _userSessionGeneration);
        // Attachments are detached before the draft is cleared and the list rebuilt. The detached
        // instances are then disposed after the pending item is visible.
        attachments = DetachChatImageAttachments(attachments);
        DraftMessage = string.Empty;
        // Keyed by the generated message id, which is unique per send, so a new submission never
        // overwrites another pending one; IsPersisted is false because nothing has been saved for
        // this envelope yet.
        _pendingWorkChatSubmissions[envelope.MessageId] = new PendingWorkChatSubmission(
            CreateLocalSubmission(
                envelope,
                WorkChatSubmissionState.Sending,
                errorMessage: null),
            IsPersisted: false,
            envelope);
        // Rebuilds so the new pending submission appears in the Sending state before the daemon
        // call starts.
        RebuildWorkChatMessages();
        DisposeChatImageAttachments(attachments);

        try
        {
            // Uses the shutdown token, so application shutdown cancels the send and surfaces
            // through the catch below.
            var result = await _agent.SendWorkChatSubmissionAsync(envelope, _shutdownToken);
            ApplySubmissionResult(envelope, result, sessionGeneration);
        }
        catch (Exception exception)
        {
            // Any exception, cancellation included, becomes a NotAccepted result carrying the
            // exception message, so the pending item always leaves the Sending state.
            ApplySubmissionResult(
                envelope,
                new WorkChatSubmissionResult(
                    WorkChatSubmissionState.NotAccepted,
                    envelope.MessageId,
                    null,
                    exception.Message,
                    false),
                sessionGeneration);
        }
    }

    /// <summary>
    /// Shares one retry path with response retry and differs only in the flag passed.
    /// </summary>
    public Task RetryWorkChatSubmissionAsync(WorkChatMessageView message)
    {
        return RetryWorkChatAsync(message, false);
    }

    public Task RetryWorkChatResponseAsync(WorkChatMessageView message)
    {
        return RetryWorkChatAsync(message, true);
    }

    /// <summary>
    /// Requires no update restriction, a runnable worker and an Active conversation.
    /// </summary>
    private bool CanSendWorkChatMessage()
    {
        return !_agent.IsUpdateRestricted && CanRunWorker && !IsSelectedConversationReadOnly;
    }

    /// <summary>
    /// Only the update restriction gates new work, so a new chat can be started even from an
    /// archived conversation.
    /// </summary>
    private bool CanStartNewWork()
    {
        return !_agent.IsUpdateRestricted;
    }

    [RelayCommand(CanExecute = nameof(CanStartNewWork))]
    private Task CreateWorkProjectChatAsync()
    {
        return _agent.StartNewWorkChatAsync(
            CharacterConversationKind.ProjectChat,
            _shutdownToken);
    }

    [RelayCommand(CanExecute = nameof(CanStartNewWork))]
    private Task CreateInstantWorkChatAsync()
    {
        return _agent.StartNewWorkChatAsync(
            CharacterConversationKind.InstantChat,
            _shutdownToken);
    }

    /// <summary>
    /// A null parameter completes immediately without asking the daemon to change the selection.
    /// </summary>
    [RelayCommand]
    private Task SelectWorkChatConversationAsync(WorkChatConversationItemView? conversation)
    {
        return conversation is null
            ? Task.CompletedTask
            : _agent.SelectWorkConversationAsync(conversation.Id, _shutdownToken);
    }

    /// <summary>
    /// Selecting a project switches the workspace to that project's path.
    /// </summary>
    [RelayCommand]
    private Task SelectWorkProjectAsync(WorkChatProjectSectionView? project)
    {
        return project is null
            ? Task.CompletedTask
            : SetWorkspaceAsync(project.WorkspacePath);
    }

    /// <summary>
    /// The id set mirrors the section's flag so the collapsed state can be reapplied to new section
    /// views when the list is rebuilt.
    /// </summary>
    [RelayCommand]
    private void ToggleWorkProjectCollapse(WorkChatProjectSectionView? project)
    {
        if (project is null)
        {
            return;
        }

        project.IsCollapsed = !project.IsCollapsed;
        if (project.IsCollapsed)
        {
            _collapsedWorkProjectIds.Add(project.Id);
            return;
        }

        _collapsedWorkProjectIds.Remove(project.Id);
    }

    /// <summary>
    /// Because the set tracks expanded archived sections, collapsing removes the id and expanding
    /// adds it.
    /// </summary>
    [RelayCommand]
    private void ToggleArchivedWorkChatsCollapse(WorkChatProjectSectionView? project)
    {
        if (project is null)
        {
            return;
        }

        project.IsArchivedCollapsed = !project.IsArchivedCollapsed;
        if (project.IsArchivedCollapsed)
        {
            _expandedArchivedWorkProjectIds.Remove(project.Id);
            return;
        }

        _expandedArchivedWorkProjectIds.Add(project.Id);
    }

    /// <summary>
    /// Ignores null and any conversation whose CanArchive is false. Otherwise it remembers the
    /// conversation and opens the confirmation with its title.
    /// </summary>
    public void RequestArchiveWorkChatConversation(WorkChatConversationItemView? conversation)
    {
        if (conversation is not { CanArchive: true })
        {
            return;
        }

        _archiveConfirmationConversation = conversation;
        ArchiveConfirmationTitle = conversation.Title;
        IsArchiveConfirmationOpen = true;
    }

    /// <summary>
    /// Clears the remembered conversation as well as the title, so a later confirm cannot act on a
    /// cancelled request.
    /// </summary>
    [RelayCommand]
    private void CancelArchiveWorkChatConversation()
    {
        _archiveConfirmationConversation = null;
        ArchiveConfirmationTitle = string.Empty;
        IsArchiveConfirmationOpen = false;
    }
}
