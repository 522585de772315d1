/*
 * Builds and holds the desktop process's shared service graph. CreateDefault constructs the
 * renderer, the motion chain, auth, the backend clients and the audio services, passes them to the
 * constructor, then attaches telemetry through ConfigureDiagnostics. The constructor stores
 * required services and replaces each null optional one with a fallback built from members already
 * assigned, so assignment order matters: MotionSourceActivation precedes ModelContextHost, each
 * client precedes its cache, and BillingClient precedes Entitlements, the dialog and the gate.
 * Many fallbacks take a delegate over auth.GetValidSessionAsync that fetches the session on each
 * call. The telemetry properties stay null until ConfigureDiagnostics runs.
 */
using Avalonia.Controls.Notifications;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.Auth.Models;
using Taldevan.Desktop.Features.Characters.Services;
using Taldevan.Desktop.Features.Billing.Models;
using Taldevan.Desktop.Features.Billing.Services;
using Taldevan.Desktop.Features.Billing.ViewModels;
using Taldevan.Desktop.Features.CharacterPreview.Services;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.Display.Services;
using Taldevan.Desktop.Features.Marketplace.Services;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Desktop.Features.Onboarding.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Updates.Services;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Vrm.Services;
using Taldevan.Desktop.Features.VoiceInput.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using Taldevan.Desktop.Features.WorkChat.Services;
using System.IO;

namespace Taldevan.Desktop.Features.Shell.Services;

/// <summary>
/// Aggregates desktop services at the application bootstrap boundary so View
/// infrastructure can depend on one explicit service surface instead of
/// constructing process services implicitly.
/// </summary>
public sealed class DesktopRuntimeServices
{
    internal LandingAttemptKeyIssuer LandingAttemptKeys { get; } = new();

    /// <summary>
    /// Parameters up to auth are required; every later one defaults to null (marketplaceUiEnabled
    /// to false), and a null optional is replaced by a fallback. auth must not be null, because the
    /// fallback clients read auth.BackendBaseUri and the token delegates call it.
    /// </summary>
    public DesktopRuntimeServices(
        CharacterRendererSession renderer,
        DaldalixDesktopUpdateService updates,
        DisplaySettingsStore displaySettingsStore,
        AppAppearanceSettingsStore appearanceSettingsStore,
        VrmTransferService vrmTransfer,
        MotionPlaybackService motionPlayback,
        MotionAssetCatalog motionAssetCatalog,
        MotionPlaybackController motionPlaybackController,
        BodyMotionOrchestrator bodyMotion,
        ICharacterLibraryStore characterLibraryStore,
        CharacterPreviewRenderCaptureService previewRenderCapture,
        DesktopAudioEngineHost audioHost,
        IDesktopAudioDeviceService audioDeviceService,
        IDesktopVoiceCaptureService voiceCaptureService,
        DesktopCharacterClient characterClient,
        DesktopVoicepacketClient voicepacketClient,
        DesktopLlmChatClient llmChatClient,
        DesktopMemoryClient memoryClient,
        DesktopLlmObservabilityClient llmObservabilityClient,
        IDesktopSpeechPlaybackService voicePreviewPlaybackService,
        DesktopAuthService auth,
        DesktopMotionCatalogClient? motionCatalogClient = null,
        MotionCatalogCacheService? motionCatalogCache = null,
        DesktopBillingClient? billingClient = null,
        EntitlementsStore? entitlements = null,
        PremiumGateViewModel? premiumGateDialog = null,
        IPremiumGate? premiumGate = null,
        RendererMotionSourceActivationService? motionSourceActivation = null,
        RendererModelContextHost? modelContextHost = null,
        IUiDispatcher? uiDispatcher = null,
        DesktopCharacterAiClient? characterAiClient = null,
        DesktopVrmModelClient? vrmModelClient = null,
        OfficialVrmModelCacheService? officialVrmModelCache = null,
        CharacterCardImageGenerationService? characterCardImageGeneration = null,
        DesktopStableConvergenceRelay? stableConvergenceRelay = null,
        OnboardingSettingsStore? onboardingSettingsStore = null,
        PushToTalkSettingsStore? pushToTalkSettingsStore = null,
        ISystemBrowserLauncher? browserLauncher = null,
        IMarketplaceDesktopClient? marketplaceClient = null,
        IVadSettingsStore? vadSettingsStore = null,
        VoiceSourceAcknowledgementSettingsStore? voiceSourceAcknowledgementSettingsStore = null,
        WorkerAttentionSettingsStore? workerAttentionSettingsStore = null,
        bool marketplaceUiEnabled = false,
        MicrophoneCaptureCoordinator? microphoneCaptureCoordinator = null)
    {
        Renderer = renderer;
        Updates = updates;
        DisplaySettingsStore = displaySettingsStore;
        AppearanceSettingsStore = appearanceSettingsStore;
        VrmTransfer = vrmTransfer;
        MotionPlayback = motionPlayback;
        MotionAssetCatalog = motionAssetCatalog;
        MotionPlaybackController = motionPlaybackController;
        BodyMotion = bodyMotion;
        StableConvergenceRelay = stableConvergenceRelay;
        // The capability state is created first because the docking runtime receives it. Both are
        // always built here, whatever the arguments.
        DockOverlayCapability = new DockOverlayCapabilityState();
        DragReleaseDockingRuntime = new DesktopDragReleaseDockingRuntime(
            bodyMotion,
            null,
            null,
            DockOverlayCapability);
        // The fallback is built from the injected controller and orchestrator. It must be assigned
        // before the next line, whose fallback reads MotionSourceActivation. If a model context
        // host is injected, this activation service is still created but that host does not
        // receive it.
        MotionSourceActivation = motionSourceActivation
            ?? new RendererMotionSourceActivationService(motionPlaybackController, bodyMotion);
        ModelContextHost = modelContextHost
            ?? new RendererModelContextHost(renderer, MotionSourceActivation);
        // UiDispatcher must be set before the PremiumGateDialog fallback further down, which
        // receives it.
        UiDispatcher = uiDispatcher ?? new AvaloniaUiDispatcher();
        CharacterLibraryStore = characterLibraryStore;
        PreviewRenderCapture = previewRenderCapture;
        AudioHost = audioHost;
        AudioDeviceService = audioDeviceService;
        VoiceCaptureService = voiceCaptureService;
        // CreateDefault passes the same coordinator it gave DesktopAudioStartupServices.Create, so
        // the audio services and this property refer to one object. A null here yields a new,
        // separate coordinator.
        MicrophoneCaptureCoordinator = microphoneCaptureCoordinator ?? new MicrophoneCaptureCoordinator();
        CharacterClient = characterClient;
        VoicepacketClient = voicepacketClient;
        // The fallback client targets auth.BackendBaseUri. The cache on the next line wraps
        // whichever client was resolved, so an injected client with no injected cache still gets a
        // cache around that client.
        MotionCatalogClient = motionCatalogClient ?? new DesktopMotionCatalogClient(auth.BackendBaseUri);
        MotionCatalogCache = motionCatalogCache
            ?? new MotionCatalogCacheService(MotionCatalogClient);
        // This follows the same client-then-cache order as the motion catalog: the official model
        // cache fallback wraps the resolved VrmModelClient.
        VrmModelClient = vrmModelClient ?? new DesktopVrmModelClient(auth.BackendBaseUri);
        OfficialVrmModelCache = officialVrmModelCache
            ?? new OfficialVrmModelCacheService(VrmModelClient);
        LlmChatClient = llmChatClient;
        CharacterAiClient = characterAiClient ?? new DesktopCharacterAiClient(auth.BackendBaseUri);
        // The fallback combines the resolved PreviewRenderCapture and CharacterAiClient. Its token
        // delegate returns null when GetValidSessionAsync yields no session, and otherwise that
        // session's access token.
        CharacterCardImageGeneration = characterCardImageGeneration
            ?? new CharacterCardImageGenerationService(
                PreviewRenderCapture,
                CharacterAiClient,
                async cancellationToken =>
                    (await auth.GetValidSessionAsync(cancellationToken).ConfigureAwait(false))?.AccessToken);
        MemoryClient = memoryClient;
        LlmObservabilityClient = llmObservabilityClient;
        VoicePreviewPlaybackService = voicePreviewPlaybackService;
        Auth = auth;
        BrowserLauncher = browserLauncher ?? new SystemBrowserLauncher();
        // Only the service surface that owns a fallback Marketplace client owns
        // the checkout-work drain it references. An injected client is managed
        // elsewhere, so its owner must supply the paired drain.
        var marketplaceClientFallbackOwned = marketplaceClient is null;
        MarketplaceClient = marketplaceClient
            ?? new MarketplaceDesktopClient(auth.BackendBaseUri);
        // The registry is local: it reaches only the download service and is not exposed on this
        // surface.
        var marketplaceUsageRegistry = new MarketplaceAssetUsageRegistry();
        // The store is always created fresh, and the drain flag alone decides whether this service
        // drains checkout work.
        MarketplaceDownloads = new MarketplaceDownloadService(
            MarketplaceClient,
            new MarketplaceEncryptedAssetStore(),
            ownsCheckoutActivityDrain: marketplaceClientFallbackOwned,
            usageRegistry: marketplaceUsageRegistry);
        // The runtime asset service sits over the downloads and the renderer, and gets an access
        // token per call in the same way as the other token delegates.
        MarketplaceAssets = new MarketplaceAssetRuntimeService(
            MarketplaceDownloads,
            renderer,
            async cancellationToken =>
                (await auth.GetValidSessionAsync(cancellationToken).ConfigureAwait(false))?.AccessToken);
        // This delegate yields the current session's user id rather than a token, and null when
        // there is no session.
        var marketplaceMotionPlaybackBridge = new MarketplaceMotionPlaybackBridge(
            MarketplaceAssets,
            renderer,
            async cancellationToken =>
                (await auth.GetValidSessionAsync(cancellationToken).ConfigureAwait(false))?.User.Id);
        // The bridge is exposed only as IDisposable. Nothing in this class disposes it, so
        // releasing it is the job of whoever holds MarketplaceMotionPlaybackLifetime.
        MarketplaceMotionPlaybackLifetime = marketplaceMotionPlaybackBridge;
        // This constructor mutates the injected controller by registering the bridge. The
        // controller is the same instance as MotionPlaybackController, so an injected controller
        // is changed as a side effect of construction.
        motionPlaybackController.SetMarketplacePlaybackBridge(marketplaceMotionPlaybackBridge);
        OnboardingSettingsStore = onboardingSettingsStore ?? new OnboardingSettingsStore();
        PushToTalkSettingsStore = pushToTalkSettingsStore ?? new PushToTalkSettingsStore();
        VadSettingsStore = vadSettingsStore ?? new VadSettingsStore();
        VoiceSourceAcknowledgementSettingsStore = voiceSourceAcknowledgementSettingsStore
            ?? new VoiceSourceAcknowledgementSettingsStore();
        WorkerAttentionSettingsStore = workerAttentionSettingsStore ?? new WorkerAttentionSettingsStore();
        // The flag is only stored. The marketplace client, downloads, assets and bridge above are
        // built whether it is true or false.
        MarketplaceUiEnabled = marketplaceUiEnabled;
        // The billing chain resolves in a fixed order. BillingClient feeds Entitlements, both feed
        // PremiumGateDialog, and Entitlements and the dialog feed PremiumGate, so each fallback
        // uses the resolved value, injected or not, of the members before it.
        BillingClient = billingClient ?? new DesktopBillingClient(auth.BackendBaseUri);
        // Entitlements and the dialog fallback both take the local ResolveBillingIdentityAsync, so
        // they read the same current session on each call.
        Entitlements = entitlements ?? new EntitlementsStore(
            BillingClient,
            cancellationToken => ResolveBillingIdentityAsync(cancellationToken),
            new EntitlementsCacheStore());
        // The fallback dialog gets NullUserNotificationService.Instance, so status and alert
        // requests made through it go nowhere.
        PremiumGateDialog = premiumGateDialog ?? new PremiumGateViewModel(
            BillingClient,
            Entitlements,
            cancellationToken => ResolveBillingIdentityAsync(cancellationToken),
            NullUserNotificationService.Instance,
            UiDispatcher);
        // The type name is fully qualified because, inside this class, the simple name PremiumGate
        // binds to the property of type IPremiumGate, not to the class.
        PremiumGate = premiumGate ?? new Taldevan.Desktop.Features.Billing.Services.PremiumGate(Entitlements, PremiumGateDialog);

        // A local function capturing auth. It fetches the session on every call and returns null
        // without a session, otherwise an identity pairing session.User.Id with
        // session.AccessToken.
        async Task<DesktopBillingIdentity?> ResolveBillingIdentityAsync(CancellationToken cancellationToken)
        {
            var session = await auth.GetValidSessionAsync(cancellationToken).ConfigureAwait(false);
            return session is null ? null : new DesktopBillingIdentity(session.User.Id, session.AccessToken);
        }
    }

    public CharacterRendererSession Renderer { get; }

    public DaldalixDesktopUpdateService Updates { get; }

    public DisplaySettingsStore DisplaySettingsStore { get; }

    public AppAppearanceSettingsStore AppearanceSettingsStore { get; }

    /// <summary>
    /// This is typed as the interface so callers can inject any store; only the fallback is the
    /// concrete VadSettingsStore.
    /// </summary>
    public IVadSettingsStore VadSettingsStore { get; }

    public VrmTransferService VrmTransfer { get; }

    public MotionPlaybackService MotionPlayback { get; }

    public MotionAssetCatalog MotionAssetCatalog { get; }

    public MotionPlaybackController MotionPlaybackController { get; }

    public BodyMotionOrchestrator BodyMotion { get; }

    // Owns the separately attributable post-commit proof after both clean drag
    // release producers have stood down. Absence preserves the same neutral
    // shell behavior as unavailable Windows providers.
    internal DesktopStableConvergenceRelay? StableConvergenceRelay { get; }

    /// <summary>
    /// Shared context-aware owner for motion whose selected bytes may arrive
    /// after their source intent. Wardrobe, drawer, manual, and replacement
    /// authors reach the one renderer through this instead of owning parallel
    /// resolution lifetimes.
    /// </summary>
    public RendererMotionSourceActivationService MotionSourceActivation { get; }

    /// <summary>
    /// Shell-private correlated reducer for model and motion evidence. Remote
    /// services and Settings keep using the public source-owner ports above.
    /// </summary>
    public RendererModelContextHost ModelContextHost { get; }

    public IUiDispatcher UiDispatcher { get; }

    public ICharacterLibraryStore CharacterLibraryStore { get; }

    public CharacterPreviewRenderCaptureService PreviewRenderCapture { get; }

    public DesktopAudioEngineHost AudioHost { get; }

    public IDesktopAudioDeviceService AudioDeviceService { get; }

    /// <summary>
    /// The process-wide arbiter is stored beside the audio/STT ports so demand,
    /// hardware lifetime, and mute restoration can never split by consumer.
    /// </summary>
    public MicrophoneCaptureCoordinator MicrophoneCaptureCoordinator { get; }

    public IDesktopVoiceCaptureService VoiceCaptureService { get; }

    public DesktopCharacterClient CharacterClient { get; }

    public DesktopVoicepacketClient VoicepacketClient { get; }

    public DesktopMotionCatalogClient MotionCatalogClient { get; }

    public MotionCatalogCacheService MotionCatalogCache { get; }

    public DesktopVrmModelClient VrmModelClient { get; }

    public OfficialVrmModelCacheService OfficialVrmModelCache { get; }

    public DesktopLlmChatClient LlmChatClient { get; }

    public DesktopCharacterAiClient CharacterAiClient { get; }

    public CharacterCardImageGenerationService CharacterCardImageGeneration { get; }

    public DesktopMemoryClient MemoryClient { get; }

    public DesktopLlmObservabilityClient LlmObservabilityClient { get; }

    public IDesktopSpeechPlaybackService VoicePreviewPlaybackService { get; }

    public DesktopAuthService Auth { get; }

    public ISystemBrowserLauncher BrowserLauncher { get; }

    public IMarketplaceDesktopClient MarketplaceClient { get; }

    internal IMarketplaceDownloadService MarketplaceDownloads { get; }

    internal IMarketplaceAssetRuntimeService MarketplaceAssets { get; }

    internal IDisposable MarketplaceMotionPlaybackLifetime { get; }

    public OnboardingSettingsStore OnboardingSettingsStore { get; }

    public PushToTalkSettingsStore PushToTalkSettingsStore { get; }

    public VoiceSourceAcknowledgementSettingsStore VoiceSourceAcknowledgementSettingsStore { get; }

    public WorkerAttentionSettingsStore WorkerAttentionSettingsStore { get; }

    public bool MarketplaceUiEnabled { get; }

    /// <summary>
    /// These three are set only by ConfigureDiagnostics. An instance built through the constructor
    /// alone still has null here, despite the non-nullable types.
    /// </summary>
    internal DesktopTelemetryService Telemetry { get; private set; } = null!;

    internal DesktopTelemetryDeliveryScheduler TelemetryDeliveryScheduler { get; private set; } = null!;

    /// <summary>
    /// In CreateDefault this holds the DesktopObservabilityClient that the telemetry service also
    /// sends through.
    /// </summary>
    internal IDisposable TelemetryClientLifetime { get; private set; } = null!;

    public DesktopBillingClient BillingClient { get; }

    public EntitlementsStore Entitlements { get; }

    public PremiumGateViewModel PremiumGateDialog { get; }

    public IPremiumGate PremiumGate { get; }

    /// <summary>
    /// Unlike the other members, this has an internal setter, so it can be replaced after
    /// construction. The constructor's instance is only the starting value.
    /// </summary>
    internal IDragReleaseDockingRuntime DragReleaseDockingRuntime { get; set; }

    internal DockOverlayCapabilityState DockOverlayCapability { get; }

    /// <summary>
    /// Builds the graph in dependency order: renderer, motion, auth, backend clients, audio, then
    /// the surface itself, then diagnostics.
    /// </summary>
    public static DesktopRuntimeServices CreateDefault()
    {
        var renderer = new CharacterRendererSession();
        var updates = new DaldalixDesktopUpdateService();
        var displaySettingsStore = new DisplaySettingsStore();
        var appearanceSettingsStore = new AppAppearanceSettingsStore();
        // VrmTransfer, MotionPlayback, the motion player, body motion and preview capture all
        // share this single renderer session.
        var vrmTransfer = new VrmTransferService(renderer);
        var motionPlayback = new MotionPlaybackService(renderer);
        var motionAssetCatalog = new MotionAssetCatalog();
        var motionPlaybackController = new MotionPlaybackController(motionPlayback, motionAssetCatalog);
        // One watchdog scheduler is shared by the renderer motion player and the body motion
        // orchestrator.
        var motionWatchdogScheduler = new SystemMotionWatchdogScheduler();
        var rendererMotionPlayer = new RendererMotionPlayer(
            renderer,
            motionPlayback,
            motionWatchdogScheduler);
        // The relay is handed to the body motion orchestrator as its stable
        // convergence sink.
        var stableConvergenceRelay = new DesktopStableConvergenceRelay();
        var bodyMotion = new BodyMotionOrchestrator(
            renderer,
            motionPlaybackController,
            rendererMotionPlayer,
            motionWatchdogScheduler,
            stableConvergenceRelay);

        // auth is created before every backend client because each one takes auth.BackendBaseUri.
        var auth = new DesktopAuthService();
        var characterClient = new DesktopCharacterClient(auth.BackendBaseUri);
        var motionCatalogClient = new DesktopMotionCatalogClient(auth.BackendBaseUri);
        var motionCatalogCache = new MotionCatalogCacheService(motionCatalogClient);
        var vrmModelClient = new DesktopVrmModelClient(auth.BackendBaseUri);
        var officialVrmModelCache = new OfficialVrmModelCacheService(vrmModelClient);
        // The session provider is passed as a method group so each lookup reads the current
        // session.
        var characterLibraryStore = new BackendCharacterLibraryStore(
            characterClient,
            async cancellationToken =>
                (await auth.GetValidSessionAsync(cancellationToken).ConfigureAwait(false))?.AccessToken,
            motionCatalogCache: motionCatalogCache,
            officialVrmModelCache: officialVrmModelCache,
            updateContext: updates.Context,
            updateSessionProvider: auth.GetValidSessionAsync);
        // The coordinator is created here so the audio startup and the constructor receive the
        // same instance.
        var previewRenderCapture = new CharacterPreviewRenderCaptureService(renderer);
        var microphoneCaptureCoordinator = new MicrophoneCaptureCoordinator();
        // The two error callbacks send handled exceptions to DiagnosticsBootstrap. The first uses
        // the fixed source "desktop_audio_initialize"; the second passes on the caller's source.
        var audioServices = DesktopAudioStartupServices.Create(
            null,
            null,
            static exception =>
                DiagnosticsBootstrap.CaptureHandledException("desktop_audio_initialize", exception),
            static (source, exception) =>
                DiagnosticsBootstrap.CaptureHandledException(source, exception),
            null,
            microphoneCaptureCoordinator);
        var audioHost = audioServices.AudioHost;
        var audioDeviceService = audioServices.AudioDeviceService;
        var voiceCaptureService = audioServices.VoiceCaptureService;
        var voicepacketClient = new DesktopVoicepacketClient(auth.BackendBaseUri);
        var llmChatClient = new DesktopLlmChatClient(auth.BackendBaseUri);
        var characterAiClient = new DesktopCharacterAiClient(auth.BackendBaseUri);
        var memoryClient = new DesktopMemoryClient(auth.BackendBaseUri);
        var llmObservabilityClient = new DesktopLlmObservabilityClient(auth.BackendBaseUri);
        // The speech playback service from audio startup is used as the voice preview playback
        // service.
        var voicePreviewPlaybackService = audioServices.SpeechPlaybackService;

        // Clients already built above are passed by name so the constructor reuses them instead of
        // building duplicates. For example, motionCatalogClient and motionCatalogCache are the
        // same objects the character library store uses. Omitted optionals, such as billing and
        // marketplace, take their fallbacks.
        var runtimeServices = new DesktopRuntimeServices(
            renderer,
            updates,
            displaySettingsStore,
            appearanceSettingsStore,
            vrmTransfer,
            motionPlayback,
            motionAssetCatalog,
            motionPlaybackController,
            bodyMotion,
            characterLibraryStore,
            previewRenderCapture,
            audioHost,
            audioDeviceService,
            voiceCaptureService,
            characterClient,
            voicepacketClient,
            llmChatClient,
            memoryClient,
            llmObservabilityClient,
            voicePreviewPlaybackService,
            auth,
            motionCatalogClient: motionCatalogClient,
            motionCatalogCache: motionCatalogCache,
            characterAiClient: characterAiClient,
            vrmModelClient: vrmModelClient,
            officialVrmModelCache: officialVrmModelCache,
            stableConvergenceRelay: stableConvergenceRelay,
            marketplaceUiEnabled: DaldalixDesktopProduct.IsMarketplaceUiEnabled(),
            microphoneCaptureCoordinator: microphoneCaptureCoordinator);
        // The same observability client serves both as the telemetry sender and, at the
        // ConfigureDiagnostics call, as the telemetry client lifetime.
        var observabilityClient = new DesktopObservabilityClient(auth.BackendBaseUri);
        var telemetry = new DesktopTelemetryService(
            new DiagnosticsConsentSettingsStore(),
            new DesktopTelemetrySpool(),
            observabilityClient,
            async cancellationToken =>
                (await auth.GetValidSessionAsync(cancellationToken).ConfigureAwait(false))?.AccessToken);
        // Delivery failures caught by the scheduler are reported through
        // DiagnosticsBootstrap.CaptureHandledException.
        var telemetryDeliveryScheduler = new DesktopTelemetryDeliveryScheduler(
            telemetry,
            null,
            DiagnosticsBootstrap.CaptureHandledException);
        // Diagnostics are attached only after construction, so the returned instance is the first
        // one with non-null telemetry properties.
        runtimeServices.ConfigureDiagnostics(telemetry, telemetryDeliveryScheduler, observabilityClient);
        return runtimeServices;
    }

    /// <summary>
    /// Each call builds a new daemon over this surface's shared services. The caller's token
    /// provider goes both to a new DesktopEmotionClient created for that daemon and to the daemon
    /// itself.
    /// </summary>
    public LocalAgentDaemon CreateAgent(
        Func<CancellationToken, Task<string?>> backendAccessTokenProvider,
        Func<VadProfile?>? conversationVadProfileProvider = null)
    {
        var emotionClient = new DesktopEmotionClient(Auth.BackendBaseUri, backendAccessTokenProvider);
        return new LocalAgentDaemon(
            Renderer,
            characterLibraryStore: CharacterLibraryStore,
            audioDeviceService: AudioDeviceService,
            voiceCaptureService: VoiceCaptureService,
            speechPlaybackService: VoicePreviewPlaybackService,
            llmChatClient: LlmChatClient,
            characterAiClient: CharacterAiClient,
            memoryClient: MemoryClient,
            llmObservabilityClient: LlmObservabilityClient,
            emotionAnalysisClient: emotionClient,
            backendAccessTokenProvider: backendAccessTokenProvider,
            microphoneCaptureCoordinator: MicrophoneCaptureCoordinator,
            conversationVadProfileProvider: conversationVadProfileProvider,
            audioHost: AudioHost,
            updateContext: Updates.Context);
    }

    /// <summary>
    /// Each argument is checked and assigned in turn. For example, if telemetry is valid but the
    /// scheduler is null, Telemetry is already replaced before the exception, and the lifetime
    /// keeps its earlier value. Calling this again overwrites all three.
    /// </summary>
    internal void ConfigureDiagnostics(
        DesktopTelemetryService telemetry,
        DesktopTelemetryDeliveryScheduler telemetryDeliveryScheduler,
        IDisposable telemetryClientLifetime)
    {
        Telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        TelemetryDeliveryScheduler = telemetryDeliveryScheduler
            ?? throw new ArgumentNullException(nameof(telemetryDeliveryScheduler));
        TelemetryClientLifetime = telemetryClientLifetime
            ?? throw new ArgumentNullException(nameof(telemetryClientLifetime));
    }
}
