/*
 * Builds the desktop shell's root view model, using the services passed in at construction. The
 * constructor copies those services into fields and chooses the grounding projection port from the
 * kind of UI dispatcher. It then creates the drag-release docking pipeline and every child view
 * model, sharing one shutdown token among them. Last, it subscribes to renderer, agent, auth and
 * child events. The fields below are lock objects, semaphores and flags that order session,
 * display, drag and settings work, plus the observable state the views bind to.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Auth.Models;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.Characters.Library.ViewModels;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Wizard.ViewModels;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Voice.ViewModels;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Desktop.Features.Marketplace.ViewModels;
using Taldevan.Desktop.Features.Onboarding.Services;
using Taldevan.Desktop.Features.Onboarding.ViewModels;
using Taldevan.Desktop.Features.Shell.Debug;
using Taldevan.Desktop.Features.Shell.Models;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Shell.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using Taldevan.Desktop.Features.Updates.ViewModels;
using Taldevan.Desktop.Features.VoiceInput.ViewModels;
using Taldevan.Desktop.Features.WorkChat.ViewModels;
using Taldevan.Desktop.Features.Display.Models;
using Taldevan.Desktop.Features.Display.Services;
using global::Velopack;
using Taldevan.Shared.DesktopUnity.Models;

/// <summary>
/// The desktop shell root. Owns the Home navigation, chat, voice, display, lighting, and character
/// editor surfaces, plus the presenter and bridge connection to the character renderer.
/// Diagnostics are intentionally distributed behind dedicated child ViewModels.
/// </summary>
public partial class MainWindowViewModel
    : ObservableObject, IShellNavigator, IUserNotificationService, IVoicepacketAuthService, ICharacterPreviewHost, ICharacterStageService,
    ICharacterAuthoringCoordinator, IAuthoringInterruptionGuard, IAsyncDisposable
{
    /// <summary>
    /// The in-flight auth-session-loss handler. It starts as an already completed task, so anything
    /// that awaits it before a session loss returns at once. Reads and replacements are guarded by
    /// the lock object on the next line.
    /// </summary>
    private Task _authSessionLossTask = Task.CompletedTask;
    private readonly object _authSessionLossTaskSync = new();
    /// <summary>
    /// Created once per shell and shared for its lifetime, whatever child view models present
    /// worker results.
    /// </summary>
    private readonly WorkerResultPresentationTracker _workerResultPresentationTracker = new();
    /// <summary>Serializes all workflows that observe one user session identity and then mutate it.</summary>
    private readonly SemaphoreSlim _userSessionTransitionGate = new(1, 1);
    /// <summary>
    /// Lock for the set below. HashSet is not thread-safe, so every add, remove or enumeration of
    /// pending transition tasks must hold it.
    /// </summary>
    private readonly object _userSessionTransitionTaskSync = new();
    /// <summary>
    /// Holds the user-session transition tasks that are still running, so teardown can find work
    /// that has not finished.
    /// </summary>
    private readonly HashSet<Task> _userSessionTransitionTasks = new();
    /// <summary>Serializes read-modify-write for shared renderer display state.</summary>
    private readonly SemaphoreSlim _displaySettingsSaveGate = new(1, 1);
    /// <summary>
    /// Built eagerly, but it is attached to the drag-release coordinator only when the renderer
    /// presents the desktop target in a native window (see the constructor).
    /// </summary>
    private readonly NativeWindowLandingPresentationReceiptBridge _nativeWindowLandingPresentationReceiptBridge = new();
    /// <summary>
    /// A single instance shared by the drag-release transaction coordinator built in the
    /// constructor, so both see the same drag sessions.
    /// </summary>
    private readonly PhysicalDragSessionCoordinator _physicalDragSessions = new();
    /// <summary>
    /// Lock object that keeps two physical drag starts from interleaving their checks and updates.
    /// </summary>
    private readonly object _physicalDragBeginGate = new();
    private readonly object _desktopModelContextGate = new();
    /// <summary>
    /// Uses OrdinalIgnoreCase, so character ids that differ only in letter case, such as "Abc" and
    /// "abc", count as one pending replacement.
    /// </summary>
    private readonly HashSet<string> _pendingExplicitModelReplacementCharacterIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lock object for activation and deactivation steps of the desktop display lifecycle.
    /// </summary>
    private readonly object _desktopActivationLifecycleGate = new();
    /// <summary>
    /// Lock object for applying agent snapshots. It pairs with the latest-wins dispatcher created
    /// in the constructor.
    /// </summary>
    private readonly object _agentSnapshotApplyGate = new();
    /// <summary>Serializes desktop and backend saves of trusted diagnostic preferences against one another.</summary>
    private readonly SemaphoreSlim _diagnosticsSettingsSaveGate = new(1, 1);
    /// <summary>Linearizes starts of the desktop character display.</summary>
    private readonly SemaphoreSlim _desktopDisplayStartGate = new(1, 1);
    /// <summary>Closes exactly one owned character runtime. Every explicit teardown path awaits this gate.</summary>
    private readonly SemaphoreSlim _desktopDisplayCloseGate = new(1, 1);
    /// <summary>Lives outside ChatPanel so its async actions survive child recreation. Operation intent still lives here.</summary>
    private readonly CorrelatedAsyncActionGate _desktopChatVisibilityGate = new();
    /// <summary>First close consumes the live panel; second close consumes the recreate request; clear forgets both.</summary>
    private readonly ChatPresentationRequestCoordinator _chatPresentationRequests = new();
    /// <summary>Stable invariant that no execution implicitly recreates a normally closed owner after shutdown.</summary>
    private int _desktopDisplayIntentActive = 1;

    /// <summary>
    /// The runtime services must be fully composed before this runs, because every child view model
    /// is built from them here. Field initializers, including _shutdown and CharacterAuthoring, run
    /// before this body, so their values are already usable.
    /// </summary>
    internal MainWindowViewModel(DesktopRuntimeServices services, TimeSpan authoringInterruptionToastDuration, CharacterRecoveryStore? updateRecoveryStore = null)
    {
        // Rejects zero and negative durations. For example, TimeSpan.Zero throws, while one
        // millisecond is accepted.
        if (authoringInterruptionToastDuration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(authoringInterruptionToastDuration));
        _authoringInterruptionToastDuration = authoringInterruptionToastDuration;
        // Falls back to a store constructed with a null argument when the caller passes none.
        _updateRecoveryStore = updateRecoveryStore ?? new CharacterRecoveryStore(null);
        // Must be assigned before the next line, which builds the navigation list from this flag.
        // The same flag is later given to the marketplace, wizard and editor view models.
        _marketplaceUiEnabled = services.MarketplaceUiEnabled;
        NavigationItems = new ObservableCollection<HomeNavigationItemView>(CreateNavigationItems(_marketplaceUiEnabled));
        _uiDispatcher = services.UiDispatcher;
        // The two lambdas read the generation and the flags through Volatile each time they run,
        // not once at construction. A snapshot therefore reaches ApplyAgentSnapshotOnUiThread only
        // while _acceptAgentSnapshots is non-zero and _disposed is still zero at that moment.
        _agentSnapshotDispatcher = new AgentSnapshotLatestWinsDispatcher(
            _uiDispatcher,
            () => Volatile.Read(ref _expectedAgentUserSessionGeneration),
            () => Volatile.Read(ref _acceptAgentSnapshots) != 0 && Volatile.Read(ref _disposed) == 0,
            ApplyAgentSnapshotOnUiThread);
        _renderer = services.Renderer;
        _updates = services.Updates;
        _displaySettingsStore = services.DisplaySettingsStore;
        _appearanceSettingsStore = services.AppearanceSettingsStore;
        _vrmTransfer = services.VrmTransfer;
        _vrmModelClient = services.VrmModelClient;
        _officialVrmModelCache = services.OfficialVrmModelCache;
        _motionPlayback = services.MotionPlayback;
        _motionAssetCatalog = services.MotionAssetCatalog;
        _motionPlaybackController = services.MotionPlaybackController;
        _bodyMotion = services.BodyMotion;
        // Only a deferred UI dispatcher gets a live projection port; otherwise the unavailable port is used.
        if (_uiDispatcher is IDeferredUiDispatcher deferred)
        {
            // One object fills all three roles: projection port, observation source and lifetime.
            // It can be disposed through the lifetime field without tracking a second reference.
            var projectionPort = new CharacterRendererGroundingStageProjectionPort(_renderer, deferred);
            _groundingProjectionPort = projectionPort;
            _groundingProjectionObservations = projectionPort;
            _groundingProjectionLifetime = projectionPort;
        }
        else
        {
            // A non-deferred dispatcher gets the shared unavailable singleton in all three roles.
            _groundingProjectionPort = UnavailableGroundingStageProjectionPort.Instance;
            _groundingProjectionObservations = UnavailableGroundingStageProjectionPort.Instance;
            _groundingProjectionLifetime = UnavailableGroundingStageProjectionPort.Instance;
        }
        _dockOverlayCapability = services.DockOverlayCapability;
        _dragReleaseDockingRuntime = services.DragReleaseDockingRuntime;
        // Stays null when the docking runtime does not implement IDisposable, so disposal has to
        // allow for a missing lifetime.
        _dragReleaseDockingRuntimeLifetime = _dragReleaseDockingRuntime as IDisposable;
        // Connects the docking runtime to the projection snapshots only when the runtime supports
        // composition and the chosen port can supply snapshots. Otherwise the runtime gets no
        // projection source.
        if (_dragReleaseDockingRuntime is IDesktopGroundingRuntimeComposition projectionComposition &&
            _groundingProjectionPort is IGroundingStageProjectionSnapshotSource projectionSource)
            projectionComposition.AttachProjectionSource(projectionSource);
        // Posture docking is built on the same projection port chosen above, so it and the
        // drag-release coordinator see one grounding stage.
        _postureDocking = new CharacterPostureDockingController(_groundingProjectionPort, null);
        // The drag-release coordinator combines the shared drag sessions, body motion, posture
        // docking, projection observations and the docking runtime. Its timeouts are scheduled
        // through the UI dispatcher, and it is fixed to the desktop renderer target.
        _dragReleaseTransactions = new DragReleaseTransactionCoordinator(
            _physicalDragSessions,
            _bodyMotion,
            _postureDocking,
            _groundingProjectionObservations,
            _dragReleaseDockingRuntime,
            services.LandingAttemptKeys,
            new UiDragReleaseTimeoutScheduler(_uiDispatcher),
            _uiDispatcher,
            CharacterRendererTarget.Desktop,
            null);
        // This is checked once, at construction. A renderer that changes its presentation mode
        // later does not get the receipt bridge attached or detached.
        if (_renderer.UsesNativeWindowPresentation(CharacterRendererTarget.Desktop))
            _dragReleaseTransactions.AttachNativeWindowLandingPresentationReceiptSource(
                _nativeWindowLandingPresentationReceiptBridge);
        // Composition supplies the relay source; this UI owner is its signal receiver.
        _stableConvergenceRelay = services.StableConvergenceRelay;
        // With no relay, the null-conditional leaves the lifetime null and neither callback is
        // registered. With a relay, both stable-convergence and standing-recovery requests arrive
        // on this view model.
        _stableConvergenceRelayLifetime = _stableConvergenceRelay?.Attach(
            OnDesktopStableConvergenceRequested,
            OnDesktopStandingRecoveryRequested);
        _motionSourceActivation = services.MotionSourceActivation;
        _modelContextHost = services.ModelContextHost;
        _characterLibraryStore = services.CharacterLibraryStore;
        _characterTileImageLoader = new CharacterTileImageLoader();
        _previewRenderCapture = services.PreviewRenderCapture;
        _audioDeviceService = services.AudioDeviceService;
        _voiceCaptureService = services.VoiceCaptureService;
        _voicepacketClient = services.VoicepacketClient;
        _memoryClient = services.MemoryClient;
        _llmObservabilityClient = services.LlmObservabilityClient;
        _voicePreviewPlaybackService = services.VoicePreviewPlaybackService;
        _auth = services.Auth;
        _browserLauncher = services.BrowserLauncher;
        _marketplaceDownloads = services.MarketplaceDownloads;
        _marketplaceAssets = services.MarketplaceAssets;
        _marketplaceMotionPlaybackLifetime = services.MarketplaceMotionPlaybackLifetime;
        _telemetry = services.Telemetry;
        _telemetryDeliveryScheduler = services.TelemetryDeliveryScheduler;
        _telemetryClientLifetime = services.TelemetryClientLifetime;
        _billingClient = services.BillingClient;
        _entitlements = services.Entitlements;
        _premiumGate = services.PremiumGate;
        // The premium dialog gets this shell as its notification service, so its messages go
        // through the shell's user notifications.
        PremiumGate = services.PremiumGateDialog;
        PremiumGate.SetNotificationService(this);
        // This subscription is made in the constructor, so premium activation reaches the shell as
        // soon as it exists.
        _entitlements.PremiumActivated += OnPremiumActivated;

        // VadSettings must exist before the agent is created, because the agent factory below
        // reads VadSettings.CurrentProfile. The microphone lambda uses ?. because AudioDevices is
        // not assigned until after the agent exists. A call before then yields null rather than
        // throwing.
        VadSettings = new VadSettingsViewModel(
            services.VadSettingsStore,
            _uiDispatcher,
            _shutdown.Token,
            services.VoiceCaptureService,
            services.AudioDeviceService,
            services.MicrophoneCaptureCoordinator,
            () => AudioDevices?.SelectedMicrophoneDeviceId);
        // The agent gets delegates instead of values. Each request can fetch a fresh backend token
        // and read the VAD profile current at that time.
        _agent = services.CreateAgent(GetBackendAccessTokenAsync, () => VadSettings.CurrentProfile);
        // Uses the frontend URI when the auth service has one and falls back to the backend URI
        // otherwise. The marketplace below uses the same rule.
        Onboarding = new OnboardingViewModel(
            new LocalAgentOnboardingWorkerAiService(_agent),
            services.OnboardingSettingsStore,
            _uiDispatcher,
            _auth.FrontendBaseUri ?? _auth.BackendBaseUri,
            _shutdown.Token,
            null,
            null);
        Onboarding.CreateCharacterRequested += OnOnboardingCreateCharacterRequested;
        // AudioDevices can only be built here, after the agent, because it takes the agent.
        AudioDevices = new AudioDeviceSettingsViewModel(_agent, _shutdown.Token);
        PushToTalk = new PushToTalkSettingsViewModel(services.PushToTalkSettingsStore, _shutdown.Token);
        Debug = new DebugToolsViewModel(
            _agent,
            _renderer,
            _bodyMotion,
            _vrmTransfer,
            _motionPlayback,
            _uiDispatcher,
            this,
            _shutdown.Token);
        // The shell passes itself three times, to the service parameters it implements.
        CharactersHome = new CharactersHomeViewModel(
            _characterLibraryStore,
            _agent,
            _characterTileImageLoader,
            this,
            this,
            _uiDispatcher,
            this,
            _shutdown.Token);
        Updates = new UpdatesViewModel(_updates, this, this, _uiDispatcher, this, _shutdown.Token);
        // Gives Updates the starting debug-tools and debug-notice visibility. IsDebugToolsVisible
        // already holds its value from a field initializer at this point.
        Updates.SetDebugUpdateNoticeState(IsDebugToolsVisible, IsDebugUpdateNoticeVisible);
        // The recording-block lambda is checked when recording is attempted. It returns a message
        // while a character is displayed and null otherwise, and null leaves recording allowed.
        // The microphone lambda reads AudioDevices without ?. because AudioDevices was assigned
        // above.
        Voicepackets = new VoicepacketsHomeViewModel(
            _voicepacketClient,
            this,
            _uiDispatcher,
            this,
            _voicePreviewPlaybackService,
            _shutdown.Token,
            null,
            _voiceCaptureService,
            _audioDeviceService,
            _voicePreviewPlaybackService,
            services.MicrophoneCaptureCoordinator,
            () => IsCharacterDisplayActive ? "キャラクター表示中は収録できません。" : null,
            null,
            () => AudioDevices.SelectedMicrophoneDeviceId,
            services.VoiceSourceAcknowledgementSettingsStore);
        Voicepackets.VoicepacketsChanged += OnVoicepacketsChanged;
        Marketplace = new MarketplaceHomeViewModel(
            services.MarketplaceClient,
            services.MarketplaceDownloads,
            _auth.GetValidSessionAsync,
            _browserLauncher,
            _auth.FrontendBaseUri ?? _auth.BackendBaseUri,
            _uiDispatcher,
            _shutdown.Token,
            _marketplaceUiEnabled);
        // Conversation chat and work chat share the one agent instance. Work chat also gets
        // PrepareConversationVoiceCaptureAsync to prepare voice capture.
        ConversationChat = new ConversationChatViewModel(_agent, _uiDispatcher, this, _shutdown.Token, null);
        WorkChat = new WorkChatViewModel(
            _agent,
            _uiDispatcher,
            this,
            _shutdown.Token,
            PrepareConversationVoiceCaptureAsync,
            null,
            null);
        WorkerAttention = new WorkerAttentionSettingsViewModel(
            services.WorkerAttentionSettingsStore,
            _uiDispatcher,
            this,
            _shutdown.Token);
        // Worker attention cues share the voice preview playback service with the voicepacket and
        // editor views.
        _workerAttentionCoordinator = new global::Taldevan.Desktop.Features.WorkChat.Services.WorkerAttentionCoordinator(
            _voicePreviewPlaybackService,
            _shutdown.Token);
        // A single draft-save service is shared by the wizard and the editor, so both write
        // through the same library store.
        var characterEditorDraftStore = new CharacterEditorDraftSaveService(_characterLibraryStore);
        // The wizard gets StartAuthenticatedUserSessionAsync and ToGlobalLightingSettings as
        // delegates, so session start and lighting conversion stay with the shell.
        CharacterWizard = new CharacterWizardViewModel(
            CharacterAuthoring,
            _renderer,
            _modelContextHost,
            _motionPlaybackController,
            _agent,
            StartAuthenticatedUserSessionAsync,
            _uiDispatcher,
            this,
            this,
            characterEditorDraftStore,
            _voicepacketClient,
            this,
            services.MotionCatalogClient,
            services.MotionCatalogCache,
            _voicePreviewPlaybackService,
            ToGlobalLightingSettings,
            _shutdown.Token,
            _vrmModelClient,
            _officialVrmModelCache,
            services.CharacterCardImageGeneration,
            services.MarketplaceDownloads,
            _marketplaceUiEnabled);
        // The last-but-six callback lets the editor send the user back to the wizard's questions.
        // It captures CharacterWizard, which was assigned on the line above.
        CharacterEditor = new CharacterEditorDetailsViewModel(
            CharacterAuthoring,
            _renderer,
            characterEditorDraftStore,
            this,
            this,
            this,
            _uiDispatcher,
            _voicepacketClient,
            this,
            _voicePreviewPlaybackService,
            _memoryClient,
            _agent,
            _motionPlaybackController,
            _bodyMotion,
            services.MotionCatalogClient,
            services.MotionCatalogCache,
            () => CharacterWizard.ReturnToQuestionsFromEditor(),
            _shutdown.Token,
            _vrmModelClient,
            _officialVrmModelCache,
            services.CharacterCardImageGeneration,
            services.MarketplaceDownloads,
            _marketplaceUiEnabled);
        // Saves from the wizard and from the editor both go to one handler. Only the editor also
        // reports explicit model-replacement saves.
        CharacterWizard.CharacterSaved += OnCharacterEditorSaved;
        CharacterEditor.CharacterSaved += OnCharacterEditorSaved;
        CharacterEditor.ExplicitModelReplacementSaved += OnCharacterEditorExplicitModelReplacementSaved;
        // Built once here from the renderer's address and session id at construction time.
        _endpointText = $"Renderer: {_renderer.Address}  Session: {_renderer.SessionId}";
        // Handlers on the authoring session and on child property changes are attached only after
        // every child view model above exists.
        CharacterAuthoring.PropertyChanged += OnCharacterAuthoringSessionPropertyChanged;
        InitializeUpdateOrchestration();
        InitializeScreenAnalytics();
        CharactersHome.PropertyChanged += OnCharacterDialogBlurRelevantPropertyChanged;
        CharacterEditor.PropertyChanged += OnCharacterDialogBlurRelevantPropertyChanged;
        WorkChat.PropertyChanged += OnCharacterDialogBlurRelevantPropertyChanged;
        PushToTalk.PropertyChanged += OnCharacterDialogBlurRelevantPropertyChanged;
        // Starts from DisplaySettingsState.Default, not from persisted display settings.
        // Appearance settings, by contrast, are loaded synchronously from their store two lines
        // below.
        UpdateNavigationSelection();
        ApplyDisplaySettings(DisplaySettingsState.Default);
        InitializeActualThemeVariantTracking();
        ApplyAppearanceSettings(_appearanceSettingsStore.Load());
        // Renderer, motion, model-context, update and auth events are subscribed only after all
        // children and initial settings are in place.
        _renderer.WindowMoved += OnCharacterWindowMoved;
        _renderer.RendererDomDragStateChanged += OnRendererDomDragStateChanged;
        _renderer.CharacterDisplayScaleRequested += OnCharacterDisplayScaleRequested;
        _renderer.TransportResetStarted += OnRendererTransportResetStarted;
        _motionSourceActivation.Activated += OnRendererMotionSourceActivated;
        _modelContextHost.TerminalObserved += OnModelContextTerminalObserved;
        _renderer.WindowInteractionStateChanged += SetWindowInteractionState;
        _renderer.VrmLoadStateChanged += OnVrmLoadStateChanged;
        _updates.StatusChanged += SetStatus;
        _renderer.StatusChanged += SetStatus;
        _auth.SessionLost += OnAuthSessionLost;

        // The agent snapshot subscription is attached last. Snapshots it delivers then go through
        // the latest-wins dispatcher and its acceptance checks.
        _agent.SnapshotChanged += ApplyAgentSnapshot;
    }

    /// <summary>
    /// Built once from CreateAppThemeModeOptions when the instance is created.
    /// </summary>
    public ObservableCollection<AppThemeModeOptionView> AppThemeModeOptions { get; } =
        new(CreateAppThemeModeOptions());

    /// <summary>
    /// Its initial text comes from the same "system" mode that _appThemeMode starts with, so the
    /// description and the mode agree before any settings load.
    /// </summary>
    [ObservableProperty]
    private string _appThemeModeDescription = AppThemeModes.ToDescription("system");
    /// <summary>Every appearance read-modify-write spans its shared-store operation and observable commit.</summary>
    private readonly SemaphoreSlim _appearanceSettingsSaveGate = new(1, 1);

    /// <summary>
    /// Plain field, not observable. It holds the mode key, and bound UI reads the description and
    /// the option list.
    /// </summary>
    private string _appThemeMode = "system";

    private LightingSettings _appliedGlobalLightingSettings = LightingSettings.Default;
    /// <summary>
    /// Starts at 2 and holds the version of the global lighting profile that has been applied.
    /// </summary>
    private int _globalLightingProfileVersion = 2;

    private readonly CharacterDisplaySessionTracker _characterDisplaySessionTracker = new();

    /// <summary>
    /// Allows one character-display analytics update at a time, so their reads and writes do not
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim _characterDisplayAnalyticsGate = new(1, 1);

    private readonly object _characterDisplayPresentationGate = new();

    /// <summary>
    /// Its token is handed to nearly every child view model in the constructor. Cancelling it stops
    /// their async work together.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Lock object for authoring-interruption state. The toast message below is that state's
    /// visible part.
    /// </summary>
    private readonly object _authoringInterruptionSync = new();
    private CameraFramingSettings _activeCameraSettings = CameraFramingSettings.Default;

    /// <summary>
    /// Starts as Inherit rather than a concrete lighting value.
    /// </summary>
    private CharacterLightingSettings _activeLightingSettings = CharacterLightingSettings.Inherit;

    private CharacterPettingSettings _activePettingSettings = CharacterPettingSettings.Default;

    /// <summary>
    /// Created by an initializer, so it exists before the constructor passes it to the wizard and
    /// the editor. Both edit this same session.
    /// </summary>
    public CharacterAuthoringSession CharacterAuthoring { get; } = new();

    /// <summary>
    /// One option per entry in LightingSettings.Presets, in that order, built once.
    /// </summary>
    public ObservableCollection<LightingPresetOptionView> GlobalLightingPresetOptions { get; }
        = new(LightingSettings.Presets.Select(preset => new LightingPresetOptionView(preset.Id, preset.DisplayName)));

    [ObservableProperty]
    private string _authoringInterruptionToastMessage = string.Empty;

    [ObservableProperty]
    private string _agentStatusText = "Codex未接続";

    [ObservableProperty]
    private bool _autoGroundingEnabled = DisplaySettingsState.Default.AutoGroundingEnabled;

    [ObservableProperty]
    private string _authActionText = "ログイン";

    [ObservableProperty]
    private string _authAvatarInitials = "?";

    [ObservableProperty]
    private string _authDisplayName = "未ログイン";

    [ObservableProperty]
    private string _authStatusText = "未ログイン";

    [ObservableProperty]
    private string _authUserText = "Backend未接続";

    [ObservableProperty]
    private bool _canSkipConversationHistory = true;

    [ObservableProperty]
    private double _characterDisplayScale = 1.0;

    [ObservableProperty]
    private bool _characterFollowsActiveDesktop = DisplaySettingsState.Default.FollowActiveDesktop;

    [ObservableProperty]
    private bool _isAuthActionEnabled = true;

    [ObservableProperty]
    private bool _isAuthSessionRestoring = true;

    /// <summary>
    /// ResolveDebugToolsVisible is evaluated when the instance is created. The constructor then
    /// passes the result to Updates.
    /// </summary>
    [ObservableProperty]
    private bool _isDebugToolsVisible = ResolveDebugToolsVisible();
    /// <summary>
    /// Allows one update-recovery pass at a time.
    /// </summary>
    private readonly SemaphoreSlim _updateRecoveryGate = new(1, 1);

    [ObservableProperty]
    private double _lightingBrightness = LightingSettings.Default.Brightness;

    [ObservableProperty]
    private double _lightingFill = LightingSettings.Default.Fill;

    [ObservableProperty]
    private double _lightingGroundStrength = LightingSettings.Default.ResolveGroundStrength();

    [ObservableProperty]
    private double _lightingGroundWarmthOffset = LightingSettings.Default.ResolveGroundWarmthOffset();

    [ObservableProperty]
    private double _lightingKeyAzimuthDegrees = LightingSettings.Default.KeyAzimuthDegrees;

    [ObservableProperty]
    private double _lightingKeyElevationDegrees = LightingSettings.Default.KeyElevationDegrees;

    /// <summary>
    /// "studio" is the preset key the lighting selection starts on.
    /// </summary>
    [ObservableProperty]
    private string _lightingPresetId = "studio";

    [ObservableProperty]
    private double _lightingSkyStrength = LightingSettings.Default.ResolveSkyStrength();

    [ObservableProperty]
    private double _lightingSkyWarmthOffset = LightingSettings.Default.ResolveSkyWarmthOffset();

    [ObservableProperty]
    private double _lightingWarmth = LightingSettings.Default.Warmth;

    [ObservableProperty]
    private bool _isNativeDumpPromptEnabled = true;

    /// <summary>
    /// Setting this text also raises change notifications for the success and error visibility
    /// properties named above, so both re-evaluate together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQueuedTelemetryClearFeedbackSuccessVisible))]
    [NotifyPropertyChangedFor(nameof(IsQueuedTelemetryClearFeedbackErrorVisible))]
    private string _queuedTelemetryClearFeedbackText = string.Empty;

    /// <summary>
    /// Like the telemetry feedback text, each change also notifies the two dependent visibility
    /// properties.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLocalDiagnosticRecordsClearFeedbackSuccessVisible))]
    [NotifyPropertyChangedFor(nameof(IsLocalDiagnosticRecordsClearFeedbackErrorVisible))]
    private string _localDiagnosticRecordsClearFeedbackText = string.Empty;

    /// <summary>
    /// Each change also notifies IsWelcomeNoticeVisible.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWelcomeNoticeVisible))]
    private string _welcomeNoticeText = string.Empty;

    /// <summary>
    /// Starts at -1, before any update revision has been handled.
    /// </summary>
    private long _lastHandledUpdateRevision = -1;

    [ObservableProperty]
    private string _micButtonText = "マイクをオン";

    [ObservableProperty]
    private string _windowInteractionText = "Click-through";

    [ObservableProperty]
    private string _voiceInputLevelText = "入力 0%";

    [ObservableProperty]
    private string _voiceStatusText = "停止";

    /// <summary>
    /// Holds the status text before the renderer reports one. SetStatus, which the constructor
    /// subscribes to renderer and update status events, can replace it.
    /// </summary>
    [ObservableProperty]
    private string _statusMessage = "Starting character renderer...";

    /// <summary>
    /// Transcript entries are kept in one observable collection owned by the shell.
    /// </summary>
    public ObservableCollection<TranscriptEntry> Transcript { get; } = new();
}
