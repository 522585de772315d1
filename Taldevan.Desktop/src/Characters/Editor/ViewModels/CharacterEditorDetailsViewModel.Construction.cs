/*
 * Builds the character editor's detail view model. The constructor stores the injected session,
 * renderer, motion, voice, memory and agent services, creates the child pickers and dialogs, then
 * subscribes to their change events and the services' events. The view model declares the
 * observable state for calibration, preview, voice, memory, expressions, system prompt and
 * response tests, plus derived visibility flags that combine the selected tab, open modals and the
 * external-interruption flag. PrepareForDraft resets all of this before a draft is shown, and
 * EnterFromWizardAsync opens the conversation tab and starts the preview.
 * ApplyCharacterCardImageAsync saves a card image under a session save lease and applies the
 * result only if the lease and draft are still current.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taldevan.Desktop.Async;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.ExpressionEditor.ViewModels;
using Taldevan.Desktop.Features.Marketplace.Services;
using Taldevan.Desktop.Features.CharacterPreview.Services;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Vrm.Models;
using Taldevan.Desktop.Features.Voice.ViewModels;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Vrm.Services;
using Taldevan.Desktop.Features.Vrm.ViewModels;
using Taldevan.Shared.BackendDesktop.Memory;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class CharacterEditorDetailsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Held while IsGroundingCalibrationOpen reads the calibration operation and state, and while
    /// PrepareForDraft clears the preview presentation fields, so those reads and resets never
    /// interleave.
    /// </summary>
    private readonly object _previewLifecycleGate = new();
    private readonly object _operationCancellationSync = new();
    private readonly SemaphoreSlim _previewHostTransitionGate = new(1, 1);
    private readonly SemaphoreSlim _previewMotionQueueGate = new(1, 1);
    private IReadOnlyList<MemorySettingDto> _memorySettings =
        Array.Empty<MemorySettingDto>();
    private Task _previewOwnerDeactivationTask = Task.CompletedTask;

    [ObservableProperty]
    private bool _isPettingCalibrationGuideVisible = true;

    /// <summary>
    /// Starts at "0.00" and its validity flag below starts true, so the apply command is enabled as
    /// soon as calibration reaches Active, without any edit.
    /// </summary>
    [ObservableProperty]
    private string _groundingCalibrationWorkingOffsetText = "0.00";

    /// <summary>
    /// A change in validity re-raises CanApplyGroundingCalibration and the apply command's
    /// CanExecute, so the button follows the parse result of the offset text with no manual
    /// refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApplyGroundingCalibration))]
    [NotifyCanExecuteChangedFor(nameof(ApplyGroundingCalibrationCommand))]
    private bool _isGroundingCalibrationWorkingOffsetValid = true;

    [ObservableProperty]
    private string _groundingCalibrationStatusText = string.Empty;

    [ObservableProperty]
    private string _previewStatusText = "VRM未設定";

    [ObservableProperty]
    private string _selectedPreviewMotionState = MotionStateKey.StandingBaseWaiting.Value;

    [ObservableProperty]
    private string _motionPlaybackText = "No motion queued.";

    /// <summary>
    /// Starts at the Empty option, which also seeds CharacterVoicepacketOptions. A change refreshes
    /// the derived name and detail text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedCharacterVoicepacketName))]
    [NotifyPropertyChangedFor(nameof(SelectedCharacterVoicepacketDetailText))]
    private VoicepacketOptionView? _selectedCharacterVoicepacketOption = VoicepacketOptionView.Empty;

    [ObservableProperty]
    private string _characterVoicepacketStatusText = string.Empty;

    [ObservableProperty]
    private string _agenticMemoryStatusText = string.Empty;

    /// <summary>
    /// Feeds the provider name shown in WorkAssistantUnavailableMessage, which is re-raised
    /// whenever this value changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WorkAssistantUnavailableMessage))]
    private string _selectedAgentProviderDisplayName = "Codex";

    [ObservableProperty]
    private string _expressionBlendShapeFilterText = string.Empty;

    [ObservableProperty]
    private string _expressionEditorStatusText = "VRMを読み込むとExpressionを編集できます。";

    [ObservableProperty]
    private string _systemPromptEditorText = LocalAgentDefaults.CharacterSystemPrompt;

    [ObservableProperty]
    private string _systemPromptEditMessage = string.Empty;

    [ObservableProperty]
    private string _systemPromptAssistantDraft = string.Empty;

    [ObservableProperty]
    private string _responseTestMessage = string.Empty;

    /// <summary>
    /// The trailing optional services may be null. Null optional services change what the child
    /// pickers can do, as the VRM picker setup below shows, but they do not stop construction.
    /// </summary>
    public CharacterEditorDetailsViewModel(
        CharacterAuthoringSession session,
        CharacterRendererSession renderer,
        CharacterEditorDraftSaveService draftSaveService,
        ICharacterPreviewHost previewHost,
        IShellNavigator navigator,
        IUserNotificationService notifications,
        IUiDispatcher dispatcher,
        DesktopVoicepacketClient voicepacketClient,
        IVoicepacketAuthService voicepacketAuth,
        IDesktopSpeechPlaybackService voicePreviewPlaybackService,
        IDesktopMemoryClient memoryClient,
        LocalAgentDaemon agent,
        MotionPlaybackController motionPlaybackController,
        BodyMotionOrchestrator bodyMotion,
        DesktopMotionCatalogClient motionCatalogClient,
        MotionCatalogCacheService motionCatalogCache,
        Action returnToWizard,
        CancellationToken shutdownToken,
        DesktopVrmModelClient? vrmModelClient = null,
        IOfficialVrmModelCacheService? officialVrmModelCache = null,
        ICharacterCardImageGenerationService? characterCardImageGeneration = null,
        IMarketplaceDownloadService? marketplaceDownloads = null,
        bool marketplaceUiEnabled = false)
    {
        _session = session;
        _renderer = renderer;
        _draftSaveService = draftSaveService;
        _previewHost = previewHost;
        _navigator = navigator;
        _notifications = notifications;
        _dispatcher = dispatcher;
        _voicepacketAuth = voicepacketAuth;
        // The picker service is built here from the client and the auth service. The client itself
        // is not stored on this instance.
        _voicepacketPickerService = new VoicepacketPickerService(voicepacketClient, voicepacketAuth);
        _voicePreviewPlaybackService = voicePreviewPlaybackService;
        _memoryClient = memoryClient;
        _agent = agent;
        _motionPlaybackController = motionPlaybackController;
        _bodyMotion = bodyMotion;
        _motionCatalogClient = motionCatalogClient;
        _motionCatalogCache = motionCatalogCache;
        _marketplaceDownloads = marketplaceDownloads;
        _marketplaceUiEnabled = marketplaceUiEnabled;
        _officialVrmModelCache = officialVrmModelCache;
        _returnToWizard = returnToWizard;
        _shutdownToken = shutdownToken;
        _characterCardImageGeneration = characterCardImageGeneration;
        // Tied to the shutdown token, so application shutdown also cancels the local authoring
        // operations.
        _localAuthoringOperations = new CancellationOperation(_shutdownToken);
        // The motion library picker and the motion-set dialog receive this instance's loader and
        // uploader methods as delegates. Their paging, uploads and detail loads therefore run
        // through this view model's clients and the shutdown token.
        MotionLibraryPicker = new MotionLibraryPickerViewModel(
            LoadMotionLibraryPageAsync,
            UploadMotionLibraryFileCoreAsync,
            _shutdownToken);
        MotionSetDialog = new MotionSetApplyDialogViewModel(
            LoadMotionSetsAsync,
            LoadMotionSetDetailsAsync,
            _shutdownToken);
        InitializeMotionSetAuthoring();
        VoicepacketPicker = new VoicepacketPickerViewModel();
        // Without a VRM model client, the picker's loader ignores its token arguments and returns
        // an empty list, and it has no thumbnail downloader. With a client, listing goes through
        // LoadVrmModelsWithMarketplaceAsync and thumbnails come from the client.
        VrmModelPicker = vrmModelClient is null
            ? new VrmModelPickerViewModel(
                (_, _) => Task.FromResult<IReadOnlyList<OfficialVrmModel>>(Array.Empty<OfficialVrmModel>()),
                null)
            : new VrmModelPickerViewModel(
                (accessToken, cancellationToken) =>
                    LoadVrmModelsWithMarketplaceAsync(vrmModelClient, accessToken, cancellationToken),
                vrmModelClient.DownloadThumbnailAsync);
        // The dialog reads the draft through a lambda at call time, so it sees whichever draft the
        // session holds then. It passes the chosen image path to ApplyCharacterCardImageAsync.
        CharacterCardImageDialog = new CharacterCardImageDialogViewModel(
            _characterCardImageGeneration,
            () => CharacterEditorDraft,
            ApplyCharacterCardImageAsync);
        ResponseTestMessages.CollectionChanged += OnResponseTestMessagesCollectionChanged;
        MotionLibraryPicker.PropertyChanged += OnMotionLibraryPickerPropertyChanged;
        MotionSetDialog.PropertyChanged += OnMotionSetDialogPropertyChanged;
        // The voicepacket picker, VRM picker and card image dialog share one handler, because the
        // same modal-driven visibility depends on all three.
        VoicepacketPicker.PropertyChanged += OnLocalAuthoringModalPropertyChanged;
        VrmModelPicker.PropertyChanged += OnLocalAuthoringModalPropertyChanged;
        CharacterCardImageDialog.PropertyChanged += OnLocalAuthoringModalPropertyChanged;
        _session.PropertyChanged += OnSessionPropertyChanged;
        _renderer.VrmExpressionCatalogChanged += OnVrmExpressionCatalogChanged;
        _renderer.MotionPlaybackStateChanged += OnGroundingCalibrationPlaybackStateChanged;
        _renderer.PreviewPresentationPrepared += OnPreviewPresentationPrepared;
        _renderer.PreviewFramePresented += OnPreviewFramePresented;
        _renderer.PreviewFramePresentationInvalidated += OnPreviewFramePresentationInvalidated;
        _renderer.TransportResetStarted += OnGroundingCalibrationTransportResetStarted;
        _bodyMotion.PreviewBaseMotionExhausted += OnPreviewBaseMotionExhausted;
        _agent.SnapshotChanged += ApplyAgentAvailabilitySnapshot;
        // Runs after every subscription above, so the initial draft is observed with all handlers
        // attached.
        ObserveDraft(_session.Draft);
    }

    public event Action<CharacterLibrarySnapshot>? CharacterSaved;
    public event Action<String>? ExplicitModelReplacementSaved;
    public event Action<CharacterEditSaveResult>? CharacterEditSaveCompleted;
    public event Action<CharacterEditEndAnalytics>? CharacterEditEnded;

    public CharacterAuthoringSession Session => _session;
    public CharacterRendererSession Renderer => _renderer;
    public ObservableCollection<VoicepacketOptionView> CharacterVoicepacketOptions { get; } =
        new(new[] { VoicepacketOptionView.Empty });
    public ObservableCollection<CharacterExpressionEditorItemView> CharacterExpressionItems { get; } = new();
    public ObservableCollection<CharacterExpressionBlendShapeOptionView> CharacterBlendShapeOptions { get; } = new();
    public ObservableCollection<CharacterExpressionBlendShapeOptionView> FilteredCharacterBlendShapeOptions { get; } = new();
    public ObservableCollection<ResponseTestMessageView> ResponseTestMessages { get; } = new();
    public ObservableCollection<SystemPromptPreviewMessageView> SystemPromptPreviewMessages { get; } = new();
    /// <summary>
    /// Read from the session on each access rather than cached, so a replaced draft is seen
    /// immediately.
    /// </summary>
    public CharacterEditorDraftView? CharacterEditorDraft => Session.Draft;
    /// <summary>
    /// With no draft, the effort options for Cerebras are returned.
    /// </summary>
    public IReadOnlyList<string> EffortOptions =>
        CharacterEditorDraftView.GetEffortOptions(CharacterEditorDraft?.CharacterProvider ?? CharacterLlmProviderKind.Cerebras);
    public MotionLibraryPickerViewModel MotionLibraryPicker { get; }
    public MotionSetApplyDialogViewModel MotionSetDialog { get; }
    public MotionSetSaveDialogViewModel? MotionSetSaveDialog { get; private set; }
    public VoicepacketPickerViewModel VoicepacketPicker { get; }
    public VrmModelPickerViewModel VrmModelPicker { get; }
    public CharacterCardImageDialogViewModel CharacterCardImageDialog { get; }
    public bool HasResponseTestMessages => ResponseTestMessages.Count > 0;
    public bool IsResponseTestEmpty => ResponseTestMessages.Count == 0;
    public bool CanClearResponseTestMessages => HasResponseTestMessages && !IsResponseTestBusy;
    /// <summary>
    /// True only when the preview is inactive and the path is null, empty or whitespace. An active
    /// preview never counts as waiting.
    /// </summary>
    public bool IsPreviewWaitingForVrm => !IsPreviewActive && string.IsNullOrWhiteSpace(PreviewVrmPath);
    public bool IsCharacterProfileTab => SelectedCharacterEditorTab == CharacterEditorTab.Profile;
    public bool IsCharacterAppearanceTab => SelectedCharacterEditorTab == CharacterEditorTab.Appearance;
    public bool IsCharacterExpressionTab => SelectedCharacterEditorTab == CharacterEditorTab.Expression;
    public bool IsCharacterMotionTab => SelectedCharacterEditorTab == CharacterEditorTab.Motion;
    public bool IsCharacterConversationTab => SelectedCharacterEditorTab == CharacterEditorTab.Conversation;
    public bool IsCharacterVoiceTab => SelectedCharacterEditorTab == CharacterEditorTab.Voice;
    public bool IsCharacterIntegrationTab => SelectedCharacterEditorTab == CharacterEditorTab.Integration;
    /// <summary>
    /// Integration, Conversation and Voice show the conversation test pane. Every other tab shows
    /// the live preview pane, because the next property is the exact negation.
    /// </summary>
    public bool IsCharacterConversationTestPaneVisible =>
        SelectedCharacterEditorTab is CharacterEditorTab.Integration or CharacterEditorTab.Conversation or CharacterEditorTab.Voice;
    public bool IsCharacterLivePreviewPaneVisible => !IsCharacterConversationTestPaneVisible;

    /// <summary>
    /// Gets whether the complete modal calibration workflow, including terminal presentation, owns the
    /// detail view. This stays true after normal finish until reset and Dispatcher close processing complete.
    /// </summary>
    public bool IsGroundingCalibrationOpen
    {
        get
        {
            lock (_previewLifecycleGate)
            {
                // Open while an operation object still exists, even after the state has returned
                // to Closed, or whenever the state is anything but Closed. Both values are read
                // under the gate so they form one consistent pair.
                return _groundingCalibrationOperation is not null ||
                    GroundingCalibrationState != GroundingCalibrationState.Closed;
            }
        }
    }

    public bool IsGroundingCalibrationOpening =>
        GroundingCalibrationState == GroundingCalibrationState.Opening;

    public bool IsGroundingCalibrationActive =>
        GroundingCalibrationState == GroundingCalibrationState.Active;

    public bool CanUseGroundingCalibrationControls => IsGroundingCalibrationActive;

    public bool CanApplyGroundingCalibration =>
        CanUseGroundingCalibrationControls && IsGroundingCalibrationWorkingOffsetValid;

    /// <summary>
    /// Outer editor actions are blocked both while calibration is open, including its closing
    /// phase, and while the session is saving.
    /// </summary>
    public bool CanUseCharacterEditorOuterActions =>
        !IsGroundingCalibrationOpen && !Session.IsSaving;
    public bool IsCharacterEditorDialogOpen => ActiveCharacterEditorDialog is not null;
    /// <summary>
    /// An external interruption hides the dialog without closing it. Visibility needs the dialog to
    /// be open and no interruption, so the dialog reappears when the interruption ends; the same
    /// pattern holds for the visibility properties below.
    /// </summary>
    public bool IsCharacterEditorDialogVisible => IsCharacterEditorDialogOpen && !IsExternalAuthoringInterruptionOpen;
    public bool IsSystemPromptEditorVisible => IsSystemPromptEditorOpen && !IsExternalAuthoringInterruptionOpen;
    public bool IsMotionLibraryPickerVisible => MotionLibraryPicker.IsOpen && !IsExternalAuthoringInterruptionOpen;
    public bool IsMotionSetDialogVisible => MotionSetDialog.IsOpen && !MotionSetSaveDialog.IsOpen && !IsExternalAuthoringInterruptionOpen;
    public bool IsMotionSetSaveDialogVisible => MotionSetSaveDialog.IsOpen && !IsExternalAuthoringInterruptionOpen;
    public bool IsVrmModelPickerVisible => VrmModelPicker.IsOpen && !IsExternalAuthoringInterruptionOpen;
    public bool IsVoicepacketPickerVisible => VoicepacketPicker.IsOpen && !IsExternalAuthoringInterruptionOpen;
    public bool IsCharacterCardImageDialogVisible =>
        CharacterCardImageDialog.IsOpen && !IsExternalAuthoringInterruptionOpen;
    /// <summary>
    /// Reports open state regardless of any interruption, unlike the Visible properties. A modal
    /// hidden by an interruption still counts here.
    /// </summary>
    public bool HasOpenLocalAuthoringModal =>
        IsCharacterEditorDialogOpen
        || IsSystemPromptEditorOpen
        || MotionLibraryPicker.IsOpen
        || MotionSetDialog.IsOpen
        || MotionSetSaveDialog.IsOpen
        || VrmModelPicker.IsOpen
        || VoicepacketPicker.IsOpen
        || CharacterCardImageDialog.IsOpen;
    /// <summary>
    /// Broader than HasOpenLocalAuthoringModal: it also covers work that runs with no modal open,
    /// such as response tests, prompt-assistant requests, VRM downloads, motion playback and card
    /// image generation.
    /// </summary>
    public bool HasPendingLocalAuthoringWork =>
        IsGroundingCalibrationOpen
        || HasOpenLocalAuthoringModal
        || IsResponseTestBusy
        || IsSystemPromptAssistantBusy
        || MotionLibraryPicker.IsBusy
        || MotionSetDialog.IsBusy
        || MotionSetSaveDialog.IsBusy
        || VrmModelPicker.IsDownloading
        || IsMotionPlaybackInProgress
        || CharacterCardImageDialog.IsGenerating;
    /// <summary>
    /// The renderer needs an active preview and a prepared presentation. It is hidden behind any
    /// open modal, including one that an interruption has hidden, because
    /// HasOpenLocalAuthoringModal ignores interruptions.
    /// </summary>
    public bool IsCharacterEditorPreviewRendererVisible =>
        IsPreviewActive && IsPreviewPresentationPrepared && !HasOpenLocalAuthoringModal && !IsExternalAuthoringInterruptionOpen;
    public bool IsCharacterEditorPreviewVisible =>
        IsCharacterEditorPreviewRendererVisible && IsPreviewPresentationReady;
    /// <summary>
    /// While the renderer is laid out but its presentation is not yet ready, it stays in place at
    /// HiddenPreviewRendererOpacity instead of being removed.
    /// </summary>
    public double CharacterEditorPreviewRendererOpacity =>
        IsCharacterEditorPreviewVisible ? 1 : HiddenPreviewRendererOpacity;
    /// <summary>
    /// A null selection falls back to the Empty option's name. The detail text below falls back the
    /// same way.
    /// </summary>
    public string SelectedCharacterVoicepacketName =>
        SelectedCharacterVoicepacketOption?.Name ?? VoicepacketOptionView.Empty.Name;
    public string SelectedCharacterVoicepacketDetailText =>
        SelectedCharacterVoicepacketOption?.DetailText ?? VoicepacketOptionView.Empty.DetailText;
    public bool CanEditAgenticMemory => IsAgenticMemoryBackendCharacter && !IsAgenticMemorySettingsBusy;

    /// <summary>
    /// The work-assistant purpose stays selectable while the agent is unavailable if the draft
    /// already has that purpose, so an existing choice is not locked out.
    /// </summary>
    public bool CanSelectWorkAssistantPurpose =>
        !IsSelectedAgentUnavailable
        || CharacterEditorDraft?.Purpose == CharacterPurpose.WorkAssistant;

    public bool IsAgentUnavailableNoticeVisible => IsSelectedAgentUnavailable;

    public string WorkAssistantUnavailableMessage
    {
        get
        {
            if (!IsSelectedAgentUnavailable)
            {
                return string.Empty;
            }

            // A blank or whitespace display name falls back to "Codex".
            var providerName = string.IsNullOrWhiteSpace(SelectedAgentProviderDisplayName)
                ? "Codex"
                : SelectedAgentProviderDisplayName;
            // A draft that already is a work assistant gets the message that conversation still
            // works but work instructions cannot run. Any other draft gets the message that the
            // purpose cannot be selected.
            return CharacterEditorDraft?.Purpose == CharacterPurpose.WorkAssistant
                ? $"コーディングエージェント({providerName})が見つかりません。会話はできますが、作業指示は実行できません。"
                : $"コーディングエージェント({providerName})が見つからないため選択できません。設定画面で確認してください。";
        }
    }

    /// <summary>
    /// Reset order: pending local operations are cancelled first, then the modals close, the busy
    /// flags clear and calibration resets. The preview presentation fields clear next, the preview,
    /// test, expression, voice and memory state follow, and the saved fingerprint is captured last,
    /// after every reset.
    /// </summary>
    public void PrepareForDraft(CharacterEditorTab initialTab = CharacterEditorTab.Profile)
    {
        ResetLocalAuthoringOperations();
        MotionLibraryPicker.Close();
        MotionSetDialog.Close();
        MotionSetSaveDialog.Close();
        IsMotionSetDeleteConfirmationVisible = false;
        VrmModelPicker.Close();
        IsResponseTestBusy = false;
        IsSystemPromptAssistantBusy = false;
        IsMotionPlaybackInProgress = false;
        MotionLibraryPicker.ClearPlayingState();
        ResetGroundingCalibrationViewState();
        _hasUnsavedExplicitModelReplacement = false;
        SelectedCharacterEditorTab = initialTab;
        IsPettingCalibrationGuideVisible = true;
        IsCharacterEditorDetailsEntering = false;
        // Presentation ids, the expected model identity, receipts, pending publication and
        // base-motion recovery are cleared together under the gate, so any reader holding the gate
        // sees them either all set or all cleared.
        lock (_previewLifecycleGate)
        {
            _previewPresentationId = null;
            _previewPresentationExpectedModelIntentIdentity = null;
            _acceptedPreviewPresentationPreparedReceipt = null;
            ClearPendingPreviewModelContextPublicationUnsafe();
            _acceptedPreviewNormalMotionIssuance = null;
            ClearPreviewBaseMotionRecoveryUnsafe();
        }

        IsPreviewActive = false;
        IsPreviewPresentationPrepared = false;
        IsPreviewPresentationReady = false;
        IsPreviewRetryAvailable = false;
        // Example: a draft with a null VrmPath leaves PreviewVrmPath null. The status then becomes
        // the no-VRM text, and IsPreviewWaitingForVrm becomes true, because the preview was just
        // made inactive.
        PreviewVrmPath = CharacterEditorDraft?.VrmPath;
        PreviewStatusText = string.IsNullOrWhiteSpace(PreviewVrmPath) ? "VRM未設定" : "Live Previewを起動できます";
        ResponseTestMessage = string.Empty;
        ResponseTestMessages.Clear();
        ResetExpressionEditor("VRMを読み込むとExpressionを編集できます。");
        // Selects the option that matches the draft's voicepacket id, which may be null when there
        // is no draft.
        SelectCharacterVoicepacketOption(CharacterEditorDraft?.VoicepacketId);
        ResetAgenticMemoryState();
        LoadAgenticMemorySettingsAsync();
        CaptureCharacterEditorSavedFingerprint();
    }

    /// <summary>
    /// Switches to the Conversation tab with the entering flag set, and awaits the preview start.
    /// After a 20 ms delay it clears the flag. If shutdown cancels the delay, an
    /// OperationCanceledException propagates before the flag is cleared.
    /// </summary>
    public async Task EnterFromWizardAsync()
    {
        SelectedCharacterEditorTab = CharacterEditorTab.Conversation;
        IsCharacterEditorDetailsEntering = true;
        await StartCharacterEditorPreviewIfReadyAsync().ConfigureAwait(false);
        await Task.Delay(20, _shutdownToken).ConfigureAwait(false);
        // ConfigureAwait(false) lets the continuation leave the UI thread, so the flag is cleared
        // through the dispatcher.
        await _dispatcher.DispatchAsync(() =>
        {
            IsCharacterEditorDetailsEntering = false;
        }).ConfigureAwait(false);
    }

    public void SetCharacterEditorPreviewPath(string path)
    {
        // Does nothing when there is no draft. The path is applied to the draft only, without
        // saving.
        CharacterEditorDraft?.SetPreviewImagePath(path);
    }

    [RelayCommand]
    private void OpenCharacterCardImageDialog()
    {
        CharacterCardImageDialog.Open();
    }

    /// <summary>
    /// Saves a new card image for the current draft. It throws when there is no draft, and returns
    /// without saving when TryBeginSave grants no lease. Errors other than cancellation set an
    /// error status and are rethrown. The lease is completed on the dispatcher in every case.
    /// </summary>
    private async Task ApplyCharacterCardImageAsync(string path)
    {
        // Captured once, so every later check compares against this exact draft instance even if
        // the session swaps drafts during the save.
        var draft = CharacterEditorDraft;
        if (draft is null)
        {
            throw new InvalidOperationException("キャラクター編集の下書きがありません。");
        }

        CharacterAuthoringSaveLease? saveLease = null;
        // The lease is taken on the dispatcher, on the same thread that later checks and completes
        // it.
        await _dispatcher.DispatchAsync(() =>
        {
            saveLease = Session.TryBeginSave(draft);
        }).ConfigureAwait(false);
        if (saveLease is null)
        {
            return;
        }

        try
        {
            try
            {
                // The path is set before saving so the snapshot includes it. It stays on the draft
                // even if the save then fails.
                draft.SetPreviewImagePath(path);
                var snapshot = await _draftSaveService.SaveAsync(draft, _shutdownToken).ConfigureAwait(false);
                var appliedToCurrentDraft = false;
                await _dispatcher.DispatchAsync(() =>
                {
                    // The save finished asynchronously. If the session began another save or
                    // switched drafts meanwhile, the result is dropped and no success status is
                    // shown.
                    if (!Session.IsCurrentSave(saveLease) || !ReferenceEquals(Session.Draft, draft))
                    {
                        return;
                    }

                    // The snapshot's selected character id promotes the draft from create to edit.
                    PromoteDraftToEditAfterSuccessfulCreate(draft, snapshot.SelectedCharacter.Id);
                    TryRaiseCharacterEditorEvent(() =>
                    {
                        CharacterSaved?.Invoke(snapshot);
                    });
                    // Checked again because CharacterSaved handlers run synchronously inside this
                    // dispatch and may replace the draft or start another save.
                    if (!Session.IsCurrentSave(saveLease) || !ReferenceEquals(Session.Draft, draft))
                    {
                        return;
                    }

                    CaptureCharacterEditorSavedFingerprint();
                    appliedToCurrentDraft = true;
                }).ConfigureAwait(false);
                // Success is reported only when the result was applied to the still-current draft.
                // A stale save completes without any status.
                if (appliedToCurrentDraft)
                {
                    _notifications.SetStatus("カード画像を保存しました。", NotificationType.Success);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _notifications.SetStatus("カード画像の保存に失敗しました: " + ex.Message, NotificationType.Error);
                throw;
            }
        }
        finally
        {
            // Runs after success, failure, cancellation, a stale result or the initial no-draft
            // check has passed. Because the lease is always completed here, the next TryBeginSave
            // can succeed.
            await _dispatcher.DispatchAsync(() =>
            {
                Session.CompleteSave(saveLease);
            }).ConfigureAwait(false);
        }
    }
}
