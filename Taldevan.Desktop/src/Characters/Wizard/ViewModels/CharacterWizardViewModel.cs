/*
 * Holds the state of the character creation wizard view model: the services it is built with,
 * plain fields for counters, cancellation sources and pending tasks, and observable fields that
 * drive the bound view. Each [ObservableProperty] field is turned by the CommunityToolkit.Mvvm
 * source generator into a public property that raises PropertyChanged when set. Its
 * NotifyPropertyChangedFor attributes spread that one change to the computed visibility, text and
 * opacity properties that read the field. The three completion flags also make
 * CompleteCharacterWizardCommand re-query CanExecute. Plain fields raise no notification, so the
 * view sees them only through properties that read them.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia.Threading;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Library.ViewModels;
using Taldevan.Desktop.Features.CharacterPreview.Services;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Display.Models;
using Taldevan.Desktop.Features.Marketplace.Models;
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
using Taldevan.Desktop.Features.CodexAgent.ViewModels;

namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels;

/// <summary>Character creation flow.</summary>
public sealed partial class CharacterWizardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The token text is kept in one constant so code that inserts or searches for it agrees on one
    /// spelling, including both pairs of braces.
    /// </summary>
    private const string CharacterWizardNamePlaceholder = "{{character_name}}";
    /// <summary>
    /// A const is inlined at each use, so changing this count takes a rebuild of the code that
    /// reads it.
    /// </summary>
    private const int CharacterWizardFewShotCalibrationQuestionCount = 5;
    /// <summary>
    /// The readonly fields from here on are assigned only in a constructor or initializer and
    /// cannot be pointed elsewhere later, though the objects they reference can still change state.
    /// </summary>
    private readonly CharacterAuthoringSession _session;
    private readonly CharacterRendererSession _renderer;
    private readonly RendererModelContextHost _modelContextHost;
    private readonly MotionPlaybackController _motionPlaybackController;
    private readonly LocalAgentDaemon _agent;
    /// <summary>
    /// A delegate rather than a value, so each call does the work anew, and the caller can await it
    /// and cancel it through the token it passes in.
    /// </summary>
    private readonly Func<CancellationToken, Task> _ensureAgentUserSessionAsync;
    private readonly IUiDispatcher _dispatcher;
    private readonly IUserNotificationService _notifications;
    private readonly ICharacterAuthoringCoordinator _authoringCoordinator;
    private readonly CharacterEditorDraftSaveService _draftSaveService;
    private readonly VoicepacketPickerService _voicepacketPickerService;
    private readonly IVoicepacketAuthService _voicepacketAuth;
    private readonly DesktopMotionCatalogClient _motionCatalogClient;
    private readonly MotionCatalogCacheService _motionCatalogCache;
    private readonly OfficialVrmModelCacheService _officialVrmModelCache;
    private readonly IMarketplaceDownloadService _marketplaceDownloads;
    /// <summary>
    /// Readonly, so anything derived from this flag stays fixed for the life of the instance.
    /// </summary>
    private readonly bool _marketplaceUiEnabled;
    /// <summary>
    /// Avalonia's DispatcherTimer raises Tick on the UI thread, so a handler may set bound
    /// properties directly; it fires only between Start and Stop.
    /// </summary>
    private readonly DispatcherTimer _officialVrmCoachTimer;
    private readonly SpeechPlaybackCoordinator _wizardSpeechPlaybackCoordinator;
    /// <summary>
    /// Invoked on demand, so each call reads the lighting settings current at that moment rather
    /// than a copy taken at construction.
    /// </summary>
    private readonly Func<LightingSettings> _resolveGlobalLighting;
    /// <summary>
    /// Readonly token, so cancellation of its source can be observed by any work it is passed to,
    /// without this class owning that source.
    /// </summary>
    private readonly CancellationToken _shutdownToken;
    private readonly ICharacterCardImageGenerationService _characterCardImageGeneration;
    private CharacterEditorDraftView? _observedDraft;
    private int _characterWizardQuestionIndex;
    private bool _isCharacterWizardSummonCoverRaised;
    private int _characterWizardNameEngravingGlowVersion;
    private RendererOwnerLease? _previewOwnerLease;
    /// <summary>
    /// Stored as a long, so incrementing it once per change cannot realistically wrap around; the
    /// same holds for the greeting session version below.
    /// </summary>
    private long _previewLifecycleVersion;
    private bool _previewOwnerActivationCompleted;
    private bool _disposed;
    private CharacterCreationRoute _characterCreationRoute;
    /// <summary>
    /// These three coach flags are plain fields with no change notification, unlike
    /// IsCharacterWizardOfficialVrmCoachVisible, so the view cannot bind to them directly.
    /// </summary>
    private bool _officialVrmCoachShown;
    private bool _officialVrmCoachInteracted;
    private bool _officialVrmCoachArmed;
    /// <summary>
    /// A CancellationTokenSource can be cancelled only once and then stays cancelled, so each new
    /// run needs a fresh source; sources are IDisposable and hold resources until disposed.
    /// </summary>
    private CancellationTokenSource? _characterCardImageGenerationCancellation;
    private CancellationTokenSource? _characterWizardBirthGreetingCancellation;
    private CancellationTokenSource? _characterWizardBirthGreetingSynthesisCancellation;
    private CharacterWizardBirthGreetingAudioCache? _characterWizardBirthGreetingAudioCache;
    private long _characterWizardBirthGreetingSessionVersion;
    private bool _isCharacterWizardBirthGreetingPlaybackEnabled;
    private CharacterWizardCompletionContext? _characterWizardCompletion;
    /// <summary>
    /// The Task of a TaskCompletionSource&lt;bool&gt; stays pending until one SetResult,
    /// SetCanceled or SetException call; a second Set call throws, while the TrySet forms just
    /// return false.
    /// </summary>
    private TaskCompletionSource<bool>? _characterWizardFewShotSelectionCompletion;
    /// <summary>
    /// Keeping the task itself lets its outcome be awaited later; awaiting a finished task again
    /// returns the same result without running the work twice.
    /// </summary>
    private Task<CharacterWizardSystemPromptGenerationOutcome>? _characterWizardPendingSystemPromptTask;
    private CharacterPromptBuilderResult? _characterWizardPendingFallback;
    /// <summary>
    /// DateTimeOffset stores the offset with the time, and subtracting two values compares their
    /// UTC instants, so an elapsed time computed from it stays correct across offset changes.
    /// </summary>
    private DateTimeOffset _characterWizardGenerationStartedAt;
    private int _characterWizardFewShotQuestionIndex;
    /// <summary>
    /// Both this flag and the preview-active flag notify CharacterWizardSummonCoverOpacity, so the
    /// cover opacity is re-read when either input changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CharacterWizardSummonCoverOpacity))]
    private bool _reduceMotion;
    /// <summary>
    /// Changing the VRM source re-raises every listed visibility property at once; a new computed
    /// property that reads this field must be added to this list, or its binding will show a stale
    /// value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardLocalVrmSourceSelected))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardOfficialVrmSourceSelected))]
    [NotifyPropertyChangedFor(nameof(HasCharacterWizardSelectedSourceVrm))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardInitialVrmPickVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardSelectedVrmActionVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardLocalVrmActionVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardOfficialVrmActionVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardLocalVrmPlaceholderVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardOfficialVrmGalleryVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageVrmPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageVrmPreviewErrorVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardVrmSelectionFooterVisible))]
    private CharacterWizardVrmSource _selectedCharacterWizardVrmSource;
    /// <summary>
    /// There is no NotifyPropertyChangedFor here, so setting the coach visibility refreshes only
    /// its own binding.
    /// </summary>
    [ObservableProperty]
    private bool _isCharacterWizardOfficialVrmCoachVisible;
    /// <summary>
    /// Browsing notifies the gallery, stage preview, error and footer visibility, which also depend
    /// on the source and screen fields, so the view stays consistent whichever input changes last.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardOfficialVrmGalleryVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageVrmPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageVrmPreviewErrorVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardVrmSelectionFooterVisible))]
    private bool _isCharacterWizardOfficialVrmPickerBrowsing;
    /// <summary>
    /// The screen is the widest fan-out: one assignment raises change notifications for the
    /// visibility of each step panel, the preview and fallback surfaces, the stage glow levels and
    /// their opacities. A property that depends on the screen but is missing from this list will
    /// not refresh when the screen changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardFlowVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardNamingVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardFewShotCalibrationVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardFewShotQuestionVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardBirthVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStopButtonVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardPersonalityFlowVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardVrmSelectionVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardVrmDropEnabled))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardOfficialVrmGalleryVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardLocalVrmPlaceholderVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardVrmSelectionFooterVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStartVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardPresetsVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardQuestionsVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardVoiceSelectionVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardPurposeVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardWorkerEngineSelectionVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageVrmPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageVrmPreviewErrorVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStagePreviewPlaceholderVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardSidebarVrmPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardSidebarPreviewPlaceholderVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardNamingVrmPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardNamingFallbackVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardNamingFallbackScrimVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardBirthVrmPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardBirthFallbackVisible))]
    [NotifyPropertyChangedFor(nameof(CanReplayCharacterWizardBirthGreeting))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageGlowActive))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageGlowLv1Visible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageGlowLv2Visible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageGlowLv3Visible))]
    [NotifyPropertyChangedFor(nameof(CharacterWizardStageGlowLv1Opacity))]
    [NotifyPropertyChangedFor(nameof(CharacterWizardStageGlowLv2Opacity))]
    [NotifyPropertyChangedFor(nameof(CharacterWizardStageGlowLv3Opacity))]
    private CharacterWizardScreen _characterWizardScreen;
    /// <summary>
    /// The selected question and the loading and finishing flags all notify
    /// IsCharacterWizardFewShotQuestionVisible, so that property is re-read when any of its three
    /// inputs changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardFewShotQuestionVisible))]
    private CharacterFewShotCalibrationQuestion? _selectedCharacterWizardFewShotQuestion;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardFewShotQuestionVisible))]
    private bool _isCharacterWizardFewShotLoading;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardFewShotQuestionVisible))]
    private bool _isCharacterWizardFewShotFinishing;
    /// <summary>
    /// The ready flag notifies both the generation status text and
    /// IsCharacterWizardSystemPromptGenerating, so the two stay in step in the view.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CharacterWizardFewShotGenerationStatusText))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardSystemPromptGenerating))]
    private bool _isCharacterWizardSystemPromptReady;
    /// <summary>
    /// Loading notifies both the voicepacket list and the empty-state visibility, so the view
    /// re-reads both together when loading starts or ends.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardVoicepacketListVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardVoicepacketEmptyVisible))]
    private bool _isCharacterWizardVoicepacketLoading;
    /// <summary>
    /// This flag has no dependent notifications and is bound on its own.
    /// </summary>
    [ObservableProperty]
    private bool _isCharacterWizardWorkerEngineSelectionBusy;
    /// <summary>
    /// The active flag and the failed flag below notify overlapping sets of preview and placeholder
    /// properties, so setting either one refreshes the stage, sidebar and naming surfaces together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageVrmPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStagePreviewPlaceholderVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardLocalVrmPlaceholderVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardSidebarVrmPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardSidebarPreviewPlaceholderVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardNamingVrmPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardNamingFallbackVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardNamingFallbackScrimVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterWizardSummonCoverOpacity))]
    private bool _isCharacterWizardVrmPreviewActive;
    /// <summary>
    /// Only the failed flag also notifies the sidebar preview title and message and the birth
    /// preview and fallback visibility.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageVrmPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageVrmPreviewErrorVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStagePreviewPlaceholderVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardLocalVrmPlaceholderVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardSidebarVrmPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardSidebarPreviewPlaceholderVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterWizardSidebarPreviewTitle))]
    [NotifyPropertyChangedFor(nameof(CharacterWizardSidebarPreviewMessage))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardNamingVrmPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardNamingFallbackVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardNamingFallbackScrimVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardBirthVrmPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardBirthFallbackVisible))]
    private bool _isCharacterWizardVrmPreviewFailed;
    [ObservableProperty]
    private CharacterWizardQuestionView _selectedCharacterWizardQuestion;
    /// <summary>
    /// The generated setter compares with EqualityComparer&lt;T&gt;.Default and returns early on an
    /// equal value, so assigning an unchanged progress, count or total raises no notification.
    /// </summary>
    [ObservableProperty]
    private double _characterWizardProgress;
    [ObservableProperty]
    private int _characterWizardCompletedQuestionCount;
    [ObservableProperty]
    private int _characterWizardQuestionTotal;
    /// <summary>
    /// The birth save state drives the status text, the four save-state flags, the title and the
    /// exit, replay, stop and details availability, all re-read from this one field.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CharacterWizardBirthSaveStatusText))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardBirthSaveSaving))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardBirthSaveSaved))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardBirthSaveFailed))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardBirthSaveRetryVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStopButtonVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterWizardBirthTitle))]
    [NotifyPropertyChangedFor(nameof(CanUseCharacterWizardBirthExit))]
    [NotifyPropertyChangedFor(nameof(CanReplayCharacterWizardBirthGreeting))]
    [NotifyPropertyChangedFor(nameof(CanEnterCharacterEditorDetails))]
    private CharacterWizardBirthSaveState _characterWizardBirthSaveState;
    /// <summary>
    /// Completing, generated and transitioning-to-details each raise NotifyCanExecuteChanged on
    /// CompleteCharacterWizardCommand, so its enabled state is re-evaluated whenever any of the
    /// three flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardNotCompleting))]
    [NotifyPropertyChangedFor(nameof(CanEditCharacterWizardName))]
    [NotifyPropertyChangedFor(nameof(CanCreateCharacterWizard))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardCreateButtonVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardCompletionVisible))]
    [NotifyPropertyChangedFor(nameof(CanEnterCharacterEditorDetails))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardNamingFallbackScrimVisible))]
    [NotifyCanExecuteChangedFor(nameof(CompleteCharacterWizardCommand))]
    private bool _isCharacterWizardCompleting;
    /// <summary>
    /// Shares the completing flag's dependent list except for IsCharacterWizardNotCompleting and
    /// the naming fallback scrim, which only the completing flag notifies.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditCharacterWizardName))]
    [NotifyPropertyChangedFor(nameof(CanCreateCharacterWizard))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardCreateButtonVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardCompletionVisible))]
    [NotifyPropertyChangedFor(nameof(CanEnterCharacterEditorDetails))]
    [NotifyCanExecuteChangedFor(nameof(CompleteCharacterWizardCommand))]
    private bool _isCharacterWizardGenerated;
    /// <summary>
    /// Has the same dependents and command notification as the generated flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditCharacterWizardName))]
    [NotifyPropertyChangedFor(nameof(CanCreateCharacterWizard))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardCreateButtonVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardCompletionVisible))]
    [NotifyPropertyChangedFor(nameof(CanEnterCharacterEditorDetails))]
    [NotifyCanExecuteChangedFor(nameof(CompleteCharacterWizardCommand))]
    private bool _isCharacterWizardTransitioningToDetails;
    /// <summary>
    /// This flag and the two after it notify only themselves when set.
    /// </summary>
    [ObservableProperty]
    private bool _isCharacterEditorDetailsEntering;
    [ObservableProperty]
    private bool _isCharacterWizardExternalDialogOpen;
    [ObservableProperty]
    private bool _isCharacterWizardNameEngravingGlowActive;
    /// <summary>
    /// A plain field, so setting it raises no notification; anything bound to it must read it
    /// through another property.
    /// </summary>
    private bool _recoveredFewShotSelection;
}
