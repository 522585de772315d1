/*
 * This class is the main window's view model, and it implements many shell, voice, character and
 * authoring interfaces while holding the services those features need. Agent snapshots reach it
 * through ApplyAgentSnapshot, which only screens them and hands them to a dispatcher.
 * ApplyAgentSnapshotOnUiThread does the actual applying, after its own begin check passes. It
 * copies the snapshot into status properties, voice flags, child view models, the desktop
 * renderer's motion source, the transcript, the chat overlay and worker attention, in that order.
 * The chat overlay step shares _desktopActivationLifecycleGate and the lifecycle version with
 * other desktop display code, and it sets _chatOverlayPresentationOverride only while the overlay
 * visibility property is being assigned.
 */
using Taldevan.Desktop.Features.CharacterPreview.Models;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Diagnostics.Models;
using Taldevan.Desktop.Features.Shell.Debug;
using Taldevan.Desktop.Features.Shell.ViewModels;
using Taldevan.Desktop.Features.Updates.ViewModels;
using Taldevan.Desktop.Features.WorkChat.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveMarkdown.Avalonia;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Library.Services;
using FluentIcons.Common;
using Avalonia.Media.Imaging;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Threading;
using Velopack;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

public partial class MainWindowViewModel : ObservableObject, Taldevan.Desktop.Features.Shell.Ports.IShellNavigator,
    Taldevan.Desktop.Features.Shell.Ports.IUserNotificationService, Taldevan.Desktop.Features.Voice.Services.IVoicepacketAuthService,
    Taldevan.Desktop.Features.Characters.Editor.Services.ICharacterPreviewHost,
    Taldevan.Desktop.Features.Characters.Library.Services.ICharacterStageService,
    ICharacterAuthoringCoordinator,
    IAuthoringInterruptionGuard,
    IAsyncDisposable
{
    private bool _suppressAppearanceSettingsChanges;
    private readonly Taldevan.Desktop.Features.Shell.Services.AppAppearanceSettingsStore _appearanceSettingsStore;
    private int _appearanceSettingsSaveVersion;
    private Avalonia.Application? _actualThemeVariantApplication;

    /// <summary>
    /// The ObservableProperty attribute generates a public property with change notification from
    /// this field, and so do the other annotated fields below.
    /// </summary>
    [ObservableProperty] private AppThemeModeOptionView? _selectedAppThemeModeOption;
    [ObservableProperty] private bool _reduceMotion;

    private bool _hasGlobalLightingChanges;
    private int _characterDisplayAnalyticsInitialized;
    private PendingCharacterDisplayLaunch? _pendingCharacterDisplayLaunch;
    /// <summary>
    /// The debounce window for display settings, in milliseconds.
    /// </summary>
    private const int DisplaySettingsDebounceMilliseconds = 75;
    /// <summary>
    /// The upper bound on scheduled retries of the physical drag capture cleanup.
    /// </summary>
    private const int MaxScheduledPhysicalDragCaptureCleanupRetries = 3;
    private readonly Taldevan.Desktop.Features.Shell.Ports.IUiDispatcher _uiDispatcher;
    private readonly Taldevan.Desktop.Features.Shell.Services.AgentSnapshotLatestWinsDispatcher _agentSnapshotDispatcher;
    private readonly Taldevan.Desktop.Features.WorkChat.Services.WorkerAttentionCoordinator _workerAttentionCoordinator;
    private readonly Taldevan.Desktop.Features.CharacterRenderer.Services.CharacterRendererSession _renderer;
    private readonly Taldevan.Desktop.Features.Updates.Services.DaldalixDesktopUpdateService _updates;
    private readonly Taldevan.Desktop.Features.Display.Services.DisplaySettingsStore _displaySettingsStore;
    private readonly Taldevan.Desktop.Features.Vrm.Services.VrmTransferService _vrmTransfer;
    private readonly Taldevan.Desktop.Features.Vrm.Services.DesktopVrmModelClient _vrmModelClient;
    private readonly Taldevan.Desktop.Features.Vrm.Services.OfficialVrmModelCacheService _officialVrmModelCache;
    private readonly Taldevan.Desktop.Features.Motion.Services.MotionPlaybackService _motionPlayback;
    private readonly Taldevan.Desktop.Features.Motion.Services.MotionAssetCatalog _motionAssetCatalog;
    private readonly Taldevan.Desktop.Features.Motion.Services.MotionPlaybackController _motionPlaybackController;
    private readonly Taldevan.Desktop.Features.Motion.Services.BodyMotionOrchestrator _bodyMotion;
    private readonly Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking.IGroundingStageProjectionPort _groundingProjectionPort;
    private readonly Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking.IGroundingStageProjectionObservationSource _groundingProjectionObservations;
    private readonly IDisposable _groundingProjectionLifetime;
    private readonly Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking.DockOverlayCapabilityState _dockOverlayCapability;
    private readonly Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking.IDragReleaseDockingRuntime _dragReleaseDockingRuntime;
    private readonly IDisposable _dragReleaseDockingRuntimeLifetime;
    private readonly Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking.CharacterPostureDockingController _postureDocking;
    private readonly Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking.DragReleaseTransactionCoordinator _dragReleaseTransactions;
    private readonly Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking.DesktopStableConvergenceRelay _stableConvergenceRelay;
    private readonly IDisposable _stableConvergenceRelayLifetime;
    private readonly Taldevan.Desktop.Features.Motion.Services.RendererMotionSourceActivationService _motionSourceActivation;
    private readonly Taldevan.Desktop.Features.CharacterRenderer.Services.RendererModelContextHost _modelContextHost;
    private readonly Taldevan.Desktop.Features.Characters.Services.ICharacterLibraryStore _characterLibraryStore;
    private readonly CharacterTileImageLoader _characterTileImageLoader;
    private readonly Taldevan.Desktop.Features.CharacterPreview.Services.CharacterPreviewRenderCaptureService _previewRenderCapture;
    private readonly Taldevan.Desktop.Features.CodexAgent.Services.IDesktopAudioDeviceService _audioDeviceService;
    private readonly Taldevan.Desktop.Features.CodexAgent.Services.IDesktopVoiceCaptureService _voiceCaptureService;
    private readonly Taldevan.Desktop.Features.Voice.Services.DesktopVoicepacketClient _voicepacketClient;
    private readonly Taldevan.Desktop.Features.CodexAgent.Services.DesktopMemoryClient _memoryClient;
    private readonly Taldevan.Desktop.Features.CodexAgent.Services.DesktopLlmObservabilityClient _llmObservabilityClient;
    private readonly Taldevan.Desktop.Features.CodexAgent.Services.IDesktopSpeechPlaybackService _voicePreviewPlaybackService;
    private readonly Taldevan.Desktop.Features.CodexAgent.Services.LocalAgentDaemon _agent;
    private readonly Taldevan.Desktop.Features.Auth.Services.DesktopAuthService _auth;
    private readonly Taldevan.Desktop.Features.Auth.Services.ISystemBrowserLauncher _browserLauncher;
    private readonly bool _marketplaceUiEnabled;
    private readonly Taldevan.Desktop.Features.Marketplace.Services.IMarketplaceDownloadService _marketplaceDownloads;
    private readonly Taldevan.Desktop.Features.Marketplace.Services.IMarketplaceAssetRuntimeService _marketplaceAssets;
    private readonly IDisposable _marketplaceMotionPlaybackLifetime;
    private Taldevan.Desktop.Features.Marketplace.Services.MarketplaceVrmRendererLease? _activeMarketplaceVrmLease;
    private IDisposable? _activeMarketplaceVoiceUsageLease;
    private readonly Taldevan.Desktop.Features.Diagnostics.Services.DesktopTelemetryService _telemetry;
    private readonly Taldevan.Desktop.Features.Diagnostics.Services.DesktopTelemetryDeliveryScheduler _telemetryDeliveryScheduler;
    private readonly IDisposable _telemetryClientLifetime;
    private readonly Taldevan.Desktop.Features.Billing.Services.DesktopBillingClient _billingClient;
    private readonly Taldevan.Desktop.Features.Billing.Services.EntitlementsStore _entitlements;
    private readonly Taldevan.Desktop.Features.Billing.Services.IPremiumGate _premiumGate;
    private readonly TimeSpan _authoringInterruptionToastDuration;
    private CancellationTokenSource? _loginCts;
    private Taldevan.Desktop.Features.Auth.Models.AuthSession? _authSession;
    private int _authAvatarLoadVersion;
    private int _acceptAgentSnapshots;
    private long _expectedAgentUserSessionGeneration;
    private int _suppressExplicitAuthSessionLost;
    private long _userSessionTransitionGeneration;
    private bool _started;
    private bool _suppressDisplayUpdates;
    private bool _suppressOverlayPlacementUpdates;
    private bool _suppressWindowAspectUpdates;
    private int _displaySettingsVersion;
    private int _displaySettingsSaveOnlyVersion;
    private long _nextPhysicalDragBeginEpoch;
    private long _physicalDragBeginEpoch;
    private long _rendererDomDragInputRevision;
    private PhysicalDragPresentation? _physicalDragPresentation;
    private DragReleasePostPhysicalReleaseContext? _postPhysicalReleaseContext;
    private PendingDesktopStableConvergence? _pendingDesktopStableConvergence;
    private bool _isDesktopGroundingWindowReady;
    private int _physicalDragCaptureCleanupRetryScheduled;
    private int _physicalDragCaptureCleanupRetryAttempts;
    private ChatWindowPresentationRequest? _chatOverlayPresentationOverride;
    private int _playIdleWhenVrmLoaded;
    private long? _pendingDesktopModelContextLifecycleVersion;
    private long _desktopDisplayAttemptVersion;
    private long _latestClaimedDesktopDisplayAttemptVersion;
    private long _desktopDisplayClosureVersion;
    private long _desktopDisplayLifecycleVersion;
    private long _desktopDisplayLaunchVersion;
    private Taldevan.Desktop.Features.Motion.Services.RendererMotionSourceActivation? _latestDesktopMotionSourceActivation;
    private Taldevan.Desktop.Features.CharacterRenderer.Services.RendererMotionSourceActivationId? _lastCommittedDesktopMotionSourceActivationId;
    private long? _lastCommittedDesktopMotionSourceLifecycleVersion;
    private long _latestAppliedAgentSnapshotRevision;
    private AuthoringInterruptionRequest? _activeAuthoringInterruptionRequest;
    private long _authoringInterruptionToastVersion;
    private int _disposed;
    private CharacterPreviewBounds? _previewBounds;

    private HomeScreenKind _selectedHomeScreen;
    [ObservableProperty] private bool _isCharacterWizardLayerEntering;
    [ObservableProperty] private string _endpointText;
    [ObservableProperty] private bool _isAuthoringInterruptionToastVisible;
    [ObservableProperty] private bool _isAuthoringInterruptionDialogBusy;
    /// <summary>
    /// NotifyPropertyChangedFor makes every change of IsAuthenticated also raise a change for
    /// IsLoginActionVisible, so bindings to that derived property re-read it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoginActionVisible))]
    private bool _isAuthenticated;
    [ObservableProperty] private bool _isLoginInProgress;
    [ObservableProperty] private bool _isAccountMenuOpen;
    [ObservableProperty] private bool _isDebugUpdateNoticeVisible;
    [ObservableProperty] private double _voiceInputLevel;
    [ObservableProperty] private double _voiceInputMeterValue;
    [ObservableProperty] private bool _isVoiceListening;
    [ObservableProperty] private bool _isVoiceCaptureBusy;
    [ObservableProperty] private bool _isVoiceSpeaking;
    [ObservableProperty] private bool _isVoiceInterruptAvailable;
    [ObservableProperty] private bool _isCharacterResponding;
    [ObservableProperty] private bool _isWorkRunning;
    private bool _isWorkChatWindowVisible;
    [ObservableProperty] private bool _isCharacterDisplayActive;
    [ObservableProperty] private string? _activeCharacterId;
    [ObservableProperty] private double _windowX;
    [ObservableProperty] private double _windowY;
    [ObservableProperty] private double _windowWidth;
    [ObservableProperty] private double _windowHeight;
    [ObservableProperty] private bool _isMoveWindowArmed;

    private bool _isLoadingDiagnosticsSettings;
    private NativeDumpConsentPreference _nativeDumpPreference;

    /// <summary>
    /// Toggling analytics also raises a change for the external delivery status text, which
    /// bindings show next to it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DiagnosticsExternalDeliveryStatusText))]
    private bool _isProductAnalyticsEnabled;

    [ObservableProperty]
    private bool _isDiagnosticsDataDeletionConfirmationBusy;

    /// <summary>
    /// One error flag drives two visibility properties, and both are notified on every change so
    /// the success and error feedback swap together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQueuedTelemetryClearFeedbackSuccessVisible))]
    [NotifyPropertyChangedFor(nameof(IsQueuedTelemetryClearFeedbackErrorVisible))]
    private bool _queuedTelemetryClearFeedbackIsError;

    /// <summary>
    /// This works like the queued telemetry flag above, but for clearing local diagnostic records.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLocalDiagnosticRecordsClearFeedbackSuccessVisible))]
    [NotifyPropertyChangedFor(nameof(IsLocalDiagnosticRecordsClearFeedbackErrorVisible))]
    private bool _localDiagnosticRecordsClearFeedbackIsError;

    private bool _isPushToTalkModeEnabled;
    /// <summary>
    /// The message text is kept as a constant string, so it is the same wherever exit is refused
    /// during a save.
    /// </summary>
    private const string AuthoringSavingBlockedAppExitMessage = "キャラクターを保存中です。保存完了後に、もう一度アプリを終了してください。";
    /// <summary>
    /// The null-forgiving initializer only silences nullable analysis, so this field must be
    /// assigned before any use or calls through it will throw.
    /// </summary>
    private Taldevan.Desktop.Features.Diagnostics.Analytics.DesktopScreenAnalyticsCoordinator _screenAnalytics = null!;
    private readonly CharacterRecoveryStore _updateRecoveryStore;
    private CharacterRecoverySnapshot? _updateRecoveryCandidate;
    private string? _restoredUpdateRecoveryScope;
    private string? _restoredUpdateRecoveryCharacterId;
    private Guid? _restoredUpdateRecoveryOperationId;
    private bool _updateUserSessionStopped;
    private Guid? _updateDraftUserId;
    /// <summary>
    /// A null value means no tuple is held; otherwise scope, character id and an optional operation
    /// id are stored together as one value.
    /// </summary>
    private (string Scope, string CharacterId, Guid? OperationId)? _savedRecoveryCleanup;

    /// <summary>
    /// This is the entry point for snapshots; it applies nothing itself and only decides whether a
    /// snapshot may go to the dispatcher.
    /// </summary>
    private void ApplyAgentSnapshot(AgentSnapshot snapshot)
    {
        // A snapshot that fails this check is dropped before it reaches the dispatcher.
        if (!CanEnqueueAgentSnapshot(snapshot))
        {
            return;
        }

        // The bool from TryEnqueue is discarded, so a snapshot the dispatcher refuses is lost
        // without any signal to the caller.
        _ = _agentSnapshotDispatcher.TryEnqueue(snapshot);
    }

    /// <summary>
    /// This is the applying half, and every update below happens in one pass on the calling thread.
    /// </summary>
    private void ApplyAgentSnapshotOnUiThread(AgentSnapshot snapshot)
    {
        // When the begin check fails the method returns before touching any property, so a
        // rejected snapshot never leaves a half-applied state.
        if (!TryBeginAgentSnapshotUiApply(snapshot))
        {
            return;
        }

        // A null, empty or whitespace-only workspace, for example "  ", falls back to the fixed
        // placeholder label that WorkChat receives.
        var workspaceLabel = string.IsNullOrWhiteSpace(snapshot.Workspace)
            ? "Workspace未選択"
            : snapshot.Workspace;
        CharactersHome.ApplyCharacters(snapshot.Characters, snapshot.CharacterLibraryRevision);
        AudioDevices.ApplyAgentSnapshot(snapshot);
        Debug.ApplyAgentSnapshot(snapshot);
        // A connected agent shows its last status as is. Otherwise the text is the provider
        // display name plus a suffix: the starting suffix only when DaemonStatus is exactly
        // "starting" under the == ordinal comparison, and the disconnected suffix for any other
        // value, null included.
        AgentStatusText = snapshot.AgentConnected
            ? snapshot.LastStatus
            : snapshot.DaemonStatus == "starting"
                ? snapshot.ProviderDisplayName + "起動中"
                : snapshot.ProviderDisplayName + "未接続";
        VoiceStatusText = snapshot.VoiceStatus;
        IsVoiceListening = snapshot.IsVoiceListening;
        // Busy is true only for an exact ordinal match of one of the three in-progress status
        // strings. Any other text, or null, gives false, because string.Equals with a null first
        // argument returns false here.
        IsVoiceCaptureBusy = string.Equals(snapshot.VoiceStatus, "検出中", StringComparison.Ordinal)
            || string.Equals(snapshot.VoiceStatus, "文字起こし中", StringComparison.Ordinal)
            || string.Equals(snapshot.VoiceStatus, "処理中", StringComparison.Ordinal);
        // Speaking needs a fourth distinct string, so IsVoiceSpeaking and IsVoiceCaptureBusy can
        // never both be true from the same snapshot.
        IsVoiceSpeaking = string.Equals(snapshot.VoiceStatus, "発話中", StringComparison.Ordinal);
        IsVoiceInterruptAvailable = snapshot.IsVoiceInterruptAvailable;
        IsCharacterResponding = snapshot.IsCharacterResponding;
        IsWorkRunning = snapshot.IsWorkRunning;
        // The update view model counts work as busy while either a work run or a character
        // response is in progress.
        Updates.IsWorkBusy = snapshot.IsWorkRunning || snapshot.IsCharacterResponding;
        // These two calls run after the voice flags above are assigned, so anything they read from
        // those properties sees this snapshot's values.
        Voicepackets.Creation.RefreshVoiceRecordingAvailability();
        UpdateMicButtonState();
        VoiceInputLevel = snapshot.VoiceInputLevel;
        ApplyChatOverlayPresentation(snapshot);
        // History can be skipped only when the character is neither responding nor running work.
        CanSkipConversationHistory = !snapshot.IsCharacterResponding && !snapshot.IsWorkRunning;
        // The motion source is pushed only when the desktop target currently has an owner lease.
        // Without one, this snapshot's selected motion source is not forwarded to the renderer.
        if (_renderer.TryGetCurrentOwnerLease(Taldevan.Desktop.Features.CharacterRenderer.Services.CharacterRendererTarget.Desktop, out var renderLease))
        {
            _modelContextHost.UpdateMotionSourceForCharacter(
                renderLease,
                snapshot.SelectedCharacterId,
                ToRendererMotionSourceSnapshot(snapshot.SelectedCharacterMotionSource));
        }
        ApplyBodyMotionSignals(snapshot);
        // The transcript is filtered before syncing, and HasCopyableTranscript is raised by hand
        // afterwards because the collection sync does not notify that derived property.
        SyncCollection(Transcript, FilterVisibleTranscript(snapshot.Transcript));
        OnPropertyChanged(nameof(HasCopyableTranscript));
        ConversationChat.ApplyAgentSnapshot(snapshot);
        WorkChat.ApplyAgentSnapshot(snapshot, workspaceLabel);
        // This is true only for the WorkAssistant purpose, so any other purpose, or no selection,
        // clears it.
        IsWorkAssistantCharacter =
            snapshot.SelectedCharacterPurpose == Taldevan.Desktop.Features.Characters.Models.CharacterPurpose.WorkAssistant;
        // Worker attention runs last, so any cue it raises comes after the rest of this snapshot
        // is already applied.
        PresentWorkerAttention(snapshot);
    }

    /// <summary>
    /// The coordinator compares the snapshot with the current attention state and returns a cue
    /// only when something should be presented.
    /// </summary>
    private void PresentWorkerAttention(AgentSnapshot snapshot)
    {
        var cue = _workerAttentionCoordinator.Observe(snapshot, WorkerAttention.CurrentState);
        // A null cue means there is nothing to present, so neither a sound nor the event fires.
        if (cue is null)
        {
            return;
        }
        // Sound is optional, but the event below is raised for every non-null cue whether or not
        // sound is enabled.
        if (WorkerAttention.PlayNotificationSound)
        {
            _workerAttentionCoordinator.PlaySound(cue);
        }
        // The null-conditional call means a cue with no subscribers is simply dropped.
        WorkerAttentionRequested?.Invoke(cue);
    }

    private void ApplyChatOverlayPresentation(AgentSnapshot snapshot)
    {
        // The chat overlay is shown only while a character is on the desktop (or its window is
        // presenting it); a snapshot asking for chat while no character is displayed resolves to
        // hidden.
        var shouldBeVisible = IsCharacterDisplayShowing && snapshot.IsChatVisible;
        // A request queued for this visibility, session generation, lifecycle version and sequence
        // is consumed and used. With no match, a request with the default invocation origin and
        // the computed visibility is built instead.
        ChatWindowPresentationRequest presentation;
        // The lifecycle version is read under the same gate as the consume, so the match uses a
        // version that other code holding this gate cannot change halfway through.
        lock (_desktopActivationLifecycleGate)
        {
            presentation = _chatPresentationRequests.TryConsume(
                shouldBeVisible,
                snapshot.UserSessionGeneration,
                _desktopDisplayLifecycleVersion,
                snapshot.Sequence,
                out var matchingRequest)
                ? matchingRequest
                : ChatWindowPresentationRequest.FromOrigin(shouldBeVisible, CharacterControlInvocationOrigin.Default);
        }
        // The chosen request is exposed only while IsChatOverlayVisible is being assigned, so code
        // that reacts to that change can read which request caused it.
        _chatOverlayPresentationOverride = presentation;
        try
        {
            IsChatOverlayVisible = shouldBeVisible;
        }
        finally
        {
            // Clearing it in finally keeps a stale request from leaking into later visibility
            // changes, even when the assignment throws.
            _chatOverlayPresentationOverride = null;
        }
    }
}
