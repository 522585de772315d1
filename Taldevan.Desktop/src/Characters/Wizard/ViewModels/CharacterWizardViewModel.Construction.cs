/*
 * Sets up the wizard's view model and derives its display state. The constructor stores the
 * injected services and builds the VRM model picker, the voicepacket picker service, a five-second
 * coach timer and a speech coordinator aimed at the wizard renderer target. It then fills the
 * catalog collections, builds the six step items and runs the initial question, summary,
 * stage-feedback and step passes. Only after all that does it subscribe to renderer,
 * model-context, picker and session events, and it observes the current draft last. The remaining
 * members are read-only properties computed from CharacterWizardScreen, the preview flags, the
 * draft's VRM fields and the birth save state. Computed properties raise no notifications of their
 * own, so a binding refreshes only when a change notification names that property.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Services;
using Taldevan.Desktop.Features.CharacterPreview.Services;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Display.Models;
using Taldevan.Desktop.Features.Marketplace.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Vrm.Models;
using Taldevan.Desktop.Features.Vrm.Services;
using Taldevan.Desktop.Features.Vrm.ViewModels;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Voice.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels;

public sealed partial class CharacterWizardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Lock object. It is readonly so that every lock statement on it shares one instance.
    /// </summary>
    private readonly object _previewLifecycleGate = new();
    /// <summary>
    /// Screen stored for going back from voice selection. It stays Start until something assigns
    /// another value.
    /// </summary>
    private CharacterWizardScreen _characterWizardVoiceSelectionBackTarget = CharacterWizardScreen.Start;
    /// <summary>
    /// An empty string stands for "no preview path".
    /// </summary>
    private string _characterWizardPreviewVrmPath = string.Empty;
    /// <summary>
    /// A second lock object, kept apart from the preview gate so that holding one never blocks code
    /// waiting on the other.
    /// </summary>
    private readonly object _characterWizardBirthGreetingCancellationGate = new();
    /// <summary>
    /// Fixed array of five slots. Each slot is null until filled, and the length never changes.
    /// </summary>
    private readonly CharacterFewShotExample[] _characterWizardSelectedFewShotExamples = new CharacterFewShotExample[5];
    /// <summary>
    /// These collections are get-only so bindings keep one instance and follow its changes. The
    /// constructor fills start options, presets and questions through
    /// CharacterWizardCatalogFactory.Populate; the other collections start empty.
    /// </summary>
    public ObservableCollection<CharacterWizardOptionView> CharacterWizardStartOptions { get; } = new();

    public ObservableCollection<CharacterWizardPresetView> CharacterWizardPresets { get; } = new();

    public ObservableCollection<CharacterWizardQuestionView> CharacterWizardQuestions { get; } = new();

    public ObservableCollection<CharacterFewShotCalibrationQuestion> CharacterWizardFewShotQuestions { get; } = new();

    public ObservableCollection<CharacterWizardAnswerSummaryView> CharacterWizardSummary { get; } = new();

    public ObservableCollection<CharacterWizardAnswerSummaryView> CharacterWizardStageSummary { get; } = new();

    public ObservableCollection<CharacterWizardWorkerProviderOptionView> CharacterWizardWorkerProviderOptions { get; } = new();

    /// <summary>
    /// Created inline, so it exists before the constructor subscribes to its PropertyChanged.
    /// </summary>
    public VoicepacketPickerViewModel CharacterWizardVoicepacketPicker { get; } = new();

    [ObservableProperty]
    private bool _isDarkTheme = true;

    /// <summary>
    /// A change to the custom reply also raises a change for HasCharacterWizardFewShotCustomReply.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCharacterWizardFewShotCustomReply))]
    private string _characterWizardFewShotCustomReply = string.Empty;

    /// <summary>
    /// The error message drives three derived flags. For example, a message of "timeout" makes
    /// HasCharacterWizardVoicepacketLoadError true, which hides the list and in turn hides the
    /// empty-state message.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCharacterWizardVoicepacketLoadError))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardVoicepacketListVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardVoicepacketEmptyVisible))]
    private string _characterWizardVoicepacketErrorMessage = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCharacterWizardWorkerEngineSelectionError))]
    private string _characterWizardWorkerEngineSelectionErrorMessage = string.Empty;

    [ObservableProperty]
    private string _characterWizardProgressText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCharacterWizardMultiConflictNotice))]
    private string _characterWizardMultiConflictNotice = string.Empty;

    /// <summary>
    /// Starts at "0 / 0" before any progress has been computed.
    /// </summary>
    [ObservableProperty]
    private string _characterWizardHeatProgressText = "0 / 0";

    /// <summary>
    /// Each glow Visible property below checks for exactly 1, 2 or 3, so any other value shows no
    /// glow layer.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageGlowLv1Visible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageGlowLv2Visible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageGlowLv3Visible))]
    [NotifyPropertyChangedFor(nameof(CharacterWizardStageGlowLv1Opacity))]
    [NotifyPropertyChangedFor(nameof(CharacterWizardStageGlowLv2Opacity))]
    [NotifyPropertyChangedFor(nameof(CharacterWizardStageGlowLv3Opacity))]
    private int _characterWizardStageGlowLevel = 1;

    /// <summary>
    /// A name change refreshes CanCreateCharacterWizard and re-queries
    /// CompleteCharacterWizardCommand.CanExecute, so the create button follows the typed name.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCharacterWizardName))]
    [NotifyPropertyChangedFor(nameof(CanCreateCharacterWizard))]
    [NotifyCanExecuteChangedFor(nameof(CompleteCharacterWizardCommand))]
    private string _characterWizardName = "Taldevan";

    /// <summary>
    /// Changing the greeting refreshes CanReplayCharacterWizardBirthGreeting, which requires a
    /// non-blank greeting.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanReplayCharacterWizardBirthGreeting))]
    private string _characterWizardBirthGreeting = string.Empty;

    /// <summary>
    /// The saved id gates CanUseCharacterWizardBirthExit together with the Saved state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUseCharacterWizardBirthExit))]
    private string _characterWizardBirthSavedCharacterId = string.Empty;

    [ObservableProperty]
    private string _characterWizardBirthSaveErrorMessage = string.Empty;

    /// <summary>
    /// The optional arguments default to null or false. A null cache skips the download-progress
    /// subscription, and a null VRM client yields a picker that always loads an empty list.
    /// </summary>
    public CharacterWizardViewModel(
        CharacterAuthoringSession session,
        CharacterRendererSession renderer,
        RendererModelContextHost modelContextHost,
        MotionPlaybackController motionPlaybackController,
        LocalAgentDaemon agent,
        Func<CancellationToken, Task> ensureAgentUserSessionAsync,
        IUiDispatcher dispatcher,
        IUserNotificationService notifications,
        ICharacterAuthoringCoordinator authoringCoordinator,
        CharacterEditorDraftSaveService draftSaveService,
        DesktopVoicepacketClient voicepacketClient,
        IVoicepacketAuthService voicepacketAuth,
        DesktopMotionCatalogClient motionCatalogClient,
        MotionCatalogCacheService motionCatalogCache,
        IDesktopSpeechPlaybackService voicePreviewPlaybackService,
        Func<LightingSettings> resolveGlobalLighting,
        CancellationToken shutdownToken,
        DesktopVrmModelClient? vrmModelClient = null,
        OfficialVrmModelCacheService? officialVrmModelCache = null,
        ICharacterCardImageGenerationService? characterCardImageGeneration = null,
        IMarketplaceDownloadService? marketplaceDownloads = null,
        bool marketplaceUiEnabled = false)
    {
        _session = session;
        _renderer = renderer;
        _modelContextHost = modelContextHost;
        _motionPlaybackController = motionPlaybackController;
        _agent = agent;
        _ensureAgentUserSessionAsync = ensureAgentUserSessionAsync;
        _dispatcher = dispatcher;
        _notifications = notifications;
        _authoringCoordinator = authoringCoordinator;
        _draftSaveService = draftSaveService;
        _voicepacketAuth = voicepacketAuth;
        // Here the voicepacket client is used only to build the picker service; it is not stored
        // in a field.
        _voicepacketPickerService = new VoicepacketPickerService(voicepacketClient, voicepacketAuth);
        _motionCatalogClient = motionCatalogClient;
        _motionCatalogCache = motionCatalogCache;
        _officialVrmModelCache = officialVrmModelCache;
        _marketplaceDownloads = marketplaceDownloads;
        _marketplaceUiEnabled = marketplaceUiEnabled;
        // Without a client, the loader returns an empty array and the thumbnail downloader is
        // null, so the gallery shows nothing instead of failing. With a client, loading goes
        // through LoadVrmModelsWithMarketplaceAsync and thumbnails through the client's
        // DownloadThumbnailAsync.
        CharacterWizardVrmModelPicker = vrmModelClient is null
            ? new VrmModelPickerViewModel((_, _) => Task.FromResult<IReadOnlyList<OfficialVrmModel>>(Array.Empty<OfficialVrmModel>()), null)
            : new VrmModelPickerViewModel(
                (accessToken, cancellationToken) =>
                    LoadVrmModelsWithMarketplaceAsync(vrmModelClient, accessToken, cancellationToken),
                vrmModelClient.DownloadThumbnailAsync);
        // A new DispatcherTimer is not running, so this only fixes the five-second interval; ticks
        // start only once something starts the timer.
        _officialVrmCoachTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        _officialVrmCoachTimer.Tick += OnOfficialVrmCoachTimerTick;
        // The progress handler is attached only when a cache was injected.
        if (_officialVrmModelCache is not null)
        {
            _officialVrmModelCache.ProgressChanged += OnOfficialVrmModelDownloadProgressChanged;
        }
        // Speech previews are routed to the renderer's Wizard target, not to other renderer
        // targets.
        _wizardSpeechPlaybackCoordinator = new SpeechPlaybackCoordinator(
            renderer,
            voicePreviewPlaybackService,
            CharacterRendererTarget.Wizard);
        _resolveGlobalLighting = resolveGlobalLighting;
        _shutdownToken = shutdownToken;
        _characterCardImageGeneration = characterCardImageGeneration;
        // Fills the three catalog collections in place; the collection instances themselves are
        // never replaced.
        CharacterWizardCatalogFactory.Populate(CharacterWizardStartOptions, CharacterWizardPresets, CharacterWizardQuestions);
        // Six steps numbered 1 to 6. Only the first is active and none is done, so the wizard
        // opens on the model step.
        WizardSteps =
        [
            new CharacterWizardStepItemView(1, "モデル", isActive: true, isDone: false),
            new CharacterWizardStepItemView(2, "性格", isActive: false, isDone: false),
            new CharacterWizardStepItemView(3, "声", isActive: false, isDone: false),
            new CharacterWizardStepItemView(4, "用途", isActive: false, isDone: false),
            new CharacterWizardStepItemView(5, "名前", isActive: false, isDone: false),
            new CharacterWizardStepItemView(6, "誕生", isActive: false, isDone: false)
        ];
        // These passes run after WizardSteps and the catalogs exist, so they work on populated
        // state before any event handler can fire.
        SetCurrentCharacterWizardQuestion();
        UpdateCharacterWizardSummary();
        UpdateCharacterWizardStageFeedback();
        UpdateWizardSteps();
        // Event subscriptions come after the initial state is built. Each one also makes the
        // publisher hold a reference to this view model.
        _renderer.WizardOverlayNameChanged += OnWizardOverlayNameChanged;
        _renderer.WizardOverlayCompleteRequested += OnWizardOverlayCompleteRequested;
        _renderer.WizardOverlayEnterDetailsRequested += OnWizardOverlayEnterDetailsRequested;
        _renderer.WizardOverlayReplayGreetingRequested += OnWizardOverlayReplayGreetingRequested;
        _modelContextHost.TerminalObserved += OnModelContextTerminalObserved;
        CharacterWizardVoicepacketPicker.PropertyChanged += OnCharacterWizardVoicepacketPickerPropertyChanged;
        _session.PropertyChanged += OnSessionPropertyChanged;
        // Starts observing whichever draft the session holds at construction time.
        ObserveDraft(_session.Draft);
    }

    public CharacterAuthoringSession Session => _session;
    public CharacterRendererSession Renderer => _renderer;
    /// <summary>
    /// Reads Session.Draft on every access, so it always reflects the session's current draft.
    /// </summary>
    public CharacterEditorDraftView CharacterEditorDraft => Session.Draft;
    public event Action<CharacterLibrarySnapshot>? CharacterSaved;
    public event Action<CharacterCreationRoute>? CharacterCreationRouteChanged;
    public event Action<CharacterCreationGenerationAnalytics>? CharacterCreationGenerationCompleted;
    public event Action<CharacterCreationRoute>? CharacterCardImageGenerationStarted;
    public event Action<CharacterCardImageGenerationAnalytics>? CharacterCardImageGenerationCompleted;
    public event Action<CharacterCreationSaveResult>? CharacterCreationSaveCompleted;
    public event Action? CharacterCreationCanceled;
    public event Action<CharacterCreationExitDestination>? CharacterCreationExitSelected;
    public event Action<CharacterOfficialVrmCoachAnalytics>? CharacterOfficialVrmCoachTracked;
    public CharacterCreationRoute CurrentCharacterCreationRoute => _characterCreationRoute;
    /// <summary>
    /// True for every screen except Naming, FewShotCalibration and Birth. The stage and sidebar
    /// preview properties below depend on it.
    /// </summary>
    public bool IsCharacterWizardFlowVisible =>
        CharacterWizardScreen is not CharacterWizardScreen.Naming
            and not CharacterWizardScreen.FewShotCalibration
            and not CharacterWizardScreen.Birth;
    public bool IsCharacterWizardNamingVisible => CharacterWizardScreen == CharacterWizardScreen.Naming;
    public bool IsCharacterWizardFewShotCalibrationVisible => CharacterWizardScreen == CharacterWizardScreen.FewShotCalibration;
    public bool IsCharacterWizardBirthVisible => CharacterWizardScreen == CharacterWizardScreen.Birth;
    /// <summary>
    /// Hidden on the Birth screen unless saving failed, so the user can still stop after a failed
    /// save.
    /// </summary>
    public bool IsCharacterWizardStopButtonVisible => !IsCharacterWizardBirthVisible || IsCharacterWizardBirthSaveFailed;
    /// <summary>
    /// The personality flow spans four screens: Start, Presets, Questions and Review.
    /// </summary>
    public bool IsCharacterWizardPersonalityFlowVisible
        => CharacterWizardScreen is Wizard.ViewModels.CharacterWizardScreen.Start
            or Wizard.ViewModels.CharacterWizardScreen.Presets
            or Wizard.ViewModels.CharacterWizardScreen.Questions
            or Wizard.ViewModels.CharacterWizardScreen.Review;
    public bool IsCharacterWizardVrmSelectionVisible => CharacterWizardScreen == CharacterWizardScreen.VrmSelection;
    public bool IsCharacterWizardStartVisible => CharacterWizardScreen == CharacterWizardScreen.Start;
    public bool IsCharacterWizardPresetsVisible => CharacterWizardScreen == CharacterWizardScreen.Presets;
    public bool IsCharacterWizardQuestionsVisible => CharacterWizardScreen == CharacterWizardScreen.Questions;
    public bool IsCharacterWizardVoiceSelectionVisible => CharacterWizardScreen == CharacterWizardScreen.VoiceSelection;
    public bool IsCharacterWizardPurposeVisible => CharacterWizardScreen == CharacterWizardScreen.Purpose;
    public bool IsCharacterWizardWorkerEngineSelectionVisible => CharacterWizardScreen == CharacterWizardScreen.WorkerEngineSelection;
    /// <summary>
    /// An empty provider list gives false, which shows the unavailable notice.
    /// </summary>
    public bool IsCharacterWizardWorkAssistantSelectable => CharacterWizardWorkerProviderOptions.Any(option => option.IsAvailable);
    public bool IsCharacterWizardWorkAssistantUnavailableVisible => !IsCharacterWizardWorkAssistantSelectable;
    public string CharacterWizardWorkAssistantUnavailableReason =>
        "利用可能なWorkerAI Providerが見つからないため選択できません。設定画面で確認してください。";
    public bool HasCharacterWizardWorkerEngineSelectionError => !string.IsNullOrWhiteSpace(CharacterWizardWorkerEngineSelectionErrorMessage);
    /// <summary>
    /// Both chip members read the agent live and raise no change notification here.
    /// </summary>
    public bool IsCharacterWizardRuntimeProviderChipVisible => _agent.IsRuntimeProviderConfirmed;
    public string CharacterWizardRuntimeProviderChipText =>
        $"実行エンジン: {_agent.ResolveProviderDisplayName(_agent.CurrentRuntimeProviderId)} ・ 設定画面で変更できます";
    public bool IsCharacterWizardVoicepacketSelected => CharacterWizardVoicepacketPicker.SelectedVoicepacketId.HasValue;
    public bool HasCharacterWizardVoicepacketLoadError => !string.IsNullOrWhiteSpace(CharacterWizardVoicepacketErrorMessage);
    public bool IsCharacterWizardVoicepacketListVisible => !IsCharacterWizardVoicepacketLoading && !HasCharacterWizardVoicepacketLoadError;
    public bool IsCharacterWizardVoicepacketEmptyVisible => IsCharacterWizardVoicepacketListVisible && CharacterWizardVoicepacketPicker.IsListEmpty;
    /// <summary>
    /// The wording depends on whether the picker is in its default scope.
    /// </summary>
    public string CharacterWizardVoicepacketEmptyMessage => CharacterWizardVoicepacketPicker.IsDefaultScope
        ? "公式ボイスはまだありません"
        : "自分のボイスはまだありません";
    /// <summary>
    /// A marketplace VRM counts without any file. Otherwise the path must be non-blank and exist on
    /// disk; File.Exists is checked on every read. A null draft gives false.
    /// </summary>
    public bool HasCharacterWizardVrm => CharacterEditorDraft?.MarketplaceVrm is not null
        || (!string.IsNullOrWhiteSpace(CharacterEditorDraft?.VrmPath)
        && File.Exists(CharacterEditorDraft.VrmPath));
    /// <summary>
    /// The chosen VRM must match the selected source. The official source accepts an official model
    /// id or a marketplace VRM; the local source requires both to be null. For example, a local
    /// file while the official source is selected gives false.
    /// </summary>
    public bool HasCharacterWizardSelectedSourceVrm
        => HasCharacterWizardVrm
            && (IsCharacterWizardOfficialVrmSourceSelected
                ? CharacterEditorDraft?.OfficialVrmModelId is not null
                    || CharacterEditorDraft?.MarketplaceVrm is not null
                : CharacterEditorDraft?.OfficialVrmModelId is null
                    && CharacterEditorDraft?.MarketplaceVrm is null);
    public bool IsCharacterWizardVrmDropEnabled => IsCharacterWizardVrmSelectionVisible;
    public bool IsCharacterWizardInitialVrmPickVisible => IsCharacterWizardLocalVrmSourceSelected && !HasCharacterWizardSelectedSourceVrm;
    public bool IsCharacterWizardSelectedVrmActionVisible => HasCharacterWizardSelectedSourceVrm;
    public bool IsCharacterWizardLocalVrmPlaceholderVisible
        => IsCharacterWizardStagePreviewPlaceholderVisible && IsCharacterWizardLocalVrmSourceSelected;
    /// <summary>
    /// When a VRM already matches the source, the gallery shows only while the picker is browsing.
    /// </summary>
    public bool IsCharacterWizardOfficialVrmGalleryVisible
        => IsCharacterWizardVrmSelectionVisible
            && IsCharacterWizardOfficialVrmSourceSelected
            && (IsCharacterWizardOfficialVrmPickerBrowsing || !HasCharacterWizardSelectedSourceVrm);
    /// <summary>
    /// The footer never shows together with the gallery. On the official source it also needs a
    /// matching VRM.
    /// </summary>
    public bool IsCharacterWizardVrmSelectionFooterVisible
        => IsCharacterWizardVrmSelectionVisible
            && !IsCharacterWizardOfficialVrmGalleryVisible
            && (IsCharacterWizardLocalVrmSourceSelected || HasCharacterWizardSelectedSourceVrm);
    public string CharacterWizardVrmFileName => CharacterEditorDraft?.VrmFileName ?? "未選択";
    public string CharacterWizardVrmStatusText => HasCharacterWizardVrm ? "読み込み準備完了" : "VRM未選択";
    /// <summary>
    /// Only an open external dialog obscures the preview.
    /// </summary>
    private bool IsCharacterWizardPreviewObscured => IsCharacterWizardExternalDialogOpen;
    /// <summary>
    /// Visible only when all six conditions hold. It is mutually exclusive with the stage
    /// placeholder, because the placeholder needs an inactive preview or no matching VRM.
    /// </summary>
    public bool IsCharacterWizardStageVrmPreviewVisible
        => IsCharacterWizardFlowVisible
            && IsCharacterWizardVrmPreviewActive
            && !IsCharacterWizardVrmPreviewFailed
            && !IsCharacterWizardPreviewObscured
            && HasCharacterWizardSelectedSourceVrm
            && !IsCharacterWizardOfficialVrmGalleryVisible;
    /// <summary>
    /// The error can show even with no VRM selected, because it checks only the failure flag, flow
    /// visibility, obscuring and the gallery.
    /// </summary>
    public bool IsCharacterWizardStageVrmPreviewErrorVisible
        => IsCharacterWizardFlowVisible
            && IsCharacterWizardVrmPreviewFailed
            && !IsCharacterWizardPreviewObscured
            && !IsCharacterWizardOfficialVrmGalleryVisible;
    /// <summary>
    /// Stage preview and placeholder can both be false: with an active preview, a matching VRM and
    /// the gallery open, neither shows.
    /// </summary>
    public bool IsCharacterWizardStagePreviewPlaceholderVisible
        => IsCharacterWizardFlowVisible
            && !IsCharacterWizardVrmPreviewFailed
            && (!IsCharacterWizardVrmPreviewActive || !HasCharacterWizardSelectedSourceVrm)
            && !IsCharacterWizardPreviewObscured;
    /// <summary>
    /// Unlike the stage preview, the sidebar preview does not require a source-matching VRM.
    /// </summary>
    public bool IsCharacterWizardSidebarVrmPreviewVisible
        => IsCharacterWizardFlowVisible
            && IsCharacterWizardVrmPreviewActive
            && !IsCharacterWizardVrmPreviewFailed
            && !IsCharacterWizardPreviewObscured;
    /// <summary>
    /// Within a visible, unobscured flow, this is the exact complement of the sidebar preview.
    /// </summary>
    public bool IsCharacterWizardSidebarPreviewPlaceholderVisible
        => IsCharacterWizardFlowVisible
            && (!IsCharacterWizardVrmPreviewActive || IsCharacterWizardVrmPreviewFailed)
            && !IsCharacterWizardPreviewObscured;
    /// <summary>
    /// Failure takes priority, then a missing VRM, then the preparing state. The message below
    /// follows the same order.
    /// </summary>
    public string CharacterWizardSidebarPreviewTitle
        => IsCharacterWizardVrmPreviewFailed
            ? "VRMを読み込めませんでした"
            : !HasCharacterWizardVrm ? "未設定" : "プレビューを準備中";
    public string CharacterWizardSidebarPreviewMessage
        => IsCharacterWizardVrmPreviewFailed
            ? "VRMファイルを確認するか、別のファイルを選択してください。"
            : !HasCharacterWizardVrm
                ? "VRMファイルを選択すると、ここに3Dプレビューが表示されます。"
                : "VRMを読み込んでいます。";
    /// <summary>
    /// Naming preview and fallback are complements whenever Naming is visible and unobscured.
    /// </summary>
    public bool IsCharacterWizardNamingVrmPreviewVisible
        => IsCharacterWizardNamingVisible
            && IsCharacterWizardVrmPreviewActive
            && !IsCharacterWizardVrmPreviewFailed
            && !IsCharacterWizardPreviewObscured;
    public bool IsCharacterWizardNamingFallbackVisible
        => IsCharacterWizardNamingVisible
            && (!IsCharacterWizardVrmPreviewActive || IsCharacterWizardVrmPreviewFailed)
            && !IsCharacterWizardPreviewObscured;
    /// <summary>
    /// The scrim covers the fallback only while completion is in progress.
    /// </summary>
    public bool IsCharacterWizardNamingFallbackScrimVisible
        => IsCharacterWizardNamingFallbackVisible && IsCharacterWizardCompleting;
    /// <summary>
    /// Same pattern as the naming preview, applied to the Birth screen.
    /// </summary>
    public bool IsCharacterWizardBirthVrmPreviewVisible
        => IsCharacterWizardBirthVisible
            && IsCharacterWizardVrmPreviewActive
            && !IsCharacterWizardVrmPreviewFailed
            && !IsCharacterWizardPreviewObscured;
    public bool IsCharacterWizardBirthFallbackVisible
        => IsCharacterWizardBirthVisible
            && (!IsCharacterWizardVrmPreviewActive || IsCharacterWizardVrmPreviewFailed)
            && !IsCharacterWizardPreviewObscured;
    /// <summary>
    /// Any state other than Saved or Failed, including the idle one, shows the saving title.
    /// </summary>
    public string CharacterWizardBirthTitle => CharacterWizardBirthSaveState switch
    {
        CharacterWizardBirthSaveState.Saved => $"{CharacterWizardName}が目を覚ましました",
        CharacterWizardBirthSaveState.Failed => $"{CharacterWizardName}を保存できませんでした",
        _ => $"{CharacterWizardName}を保存しています"
    };
    /// <summary>
    /// States outside Saving, Saved and Failed fall through to the waiting text.
    /// </summary>
    public string CharacterWizardBirthSaveStatusText => CharacterWizardBirthSaveState switch
    {
        CharacterWizardBirthSaveState.Saving => "保存中...",
        CharacterWizardBirthSaveState.Saved => "ライブラリに保存済み ✓",
        CharacterWizardBirthSaveState.Failed => "保存に失敗しました",
        _ => "保存待機中"
    };
    public bool IsCharacterWizardBirthSaveSaving => CharacterWizardBirthSaveState == CharacterWizardBirthSaveState.Saving;
    public bool IsCharacterWizardBirthSaveSaved => CharacterWizardBirthSaveState == CharacterWizardBirthSaveState.Saved;
    public bool IsCharacterWizardBirthSaveFailed => CharacterWizardBirthSaveState == CharacterWizardBirthSaveState.Failed;
    public bool IsCharacterWizardBirthSaveRetryVisible => IsCharacterWizardBirthSaveFailed;
    /// <summary>
    /// A Saved state alone is not enough; a non-blank saved character id is also required.
    /// </summary>
    public bool CanUseCharacterWizardBirthExit => IsCharacterWizardBirthSaveSaved
        && !string.IsNullOrWhiteSpace(CharacterWizardBirthSavedCharacterId);
    /// <summary>
    /// Because &amp;&amp; short-circuits, the greeting voice is resolved only after the screen,
    /// save state and greeting checks pass.
    /// </summary>
    public bool CanReplayCharacterWizardBirthGreeting => IsCharacterWizardBirthVisible
        && IsCharacterWizardBirthSaveSaved
        && !string.IsNullOrWhiteSpace(CharacterWizardBirthGreeting)
        && ResolveCharacterWizardBirthGreetingVoice(CharacterEditorDraft) is not null;
    /// <summary>
    /// Glow is active on any screen except Start, and on Start only once a VRM is present.
    /// </summary>
    public bool IsCharacterWizardStageGlowActive => CharacterWizardScreen != CharacterWizardScreen.Start || HasCharacterWizardVrm;
    /// <summary>
    /// Visible only at level 1 while glow is active. Levels 2 and 3 follow the same rule.
    /// </summary>
    public bool IsCharacterWizardStageGlowLv1Visible => IsCharacterWizardStageGlowActive && CharacterWizardStageGlowLevel == 1;

    public bool IsCharacterWizardStageGlowLv2Visible => IsCharacterWizardStageGlowActive && CharacterWizardStageGlowLevel == 2;

    public bool IsCharacterWizardStageGlowLv3Visible => IsCharacterWizardStageGlowActive && CharacterWizardStageGlowLevel == 3;

}
