/*
 * Holds the state of the character editor's details screen: injected services, cancellation
 * handles, revision counters and flags for the preview renderer, dialogs and background authoring
 * work. Each [ObservableProperty] field makes CommunityToolkit.Mvvm generate a public property.
 * Its NotifyPropertyChangedFor attributes also raise PropertyChanged for the listed derived
 * properties, so bindings to those computed flags refresh whenever the field changes.
 * NotifyCanExecuteChangedFor does the same for a command's enabled state. The class is partial
 * because the generator needs that to add the members, and it implements IDisposable, with
 * disposal tracked in a flag.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Threading;
using Taldevan.Desktop.Async;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.ExpressionEditor.ViewModels;
using Taldevan.Desktop.Features.CharacterPreview.Models;
using Taldevan.Desktop.Features.CharacterPreview.Services;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Desktop.Features.Marketplace.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Voice.ViewModels;
using Taldevan.Desktop.Features.Vrm.Services;
using Taldevan.Desktop.Features.Vrm.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class CharacterEditorDetailsViewModel : ObservableObject, IDisposable
{
    private const int DisplaySettingsDebounceMilliseconds = 75;
    private const string AgenticMemorySystemType = "agentic";
    private const int AgenticMemoryDefaultPriority = 1;
    /// <summary>
    /// Just above zero, so the renderer is nearly invisible but not fully transparent, which is
    /// different from hiding it.
    /// </summary>
    private const double HiddenPreviewRendererOpacity = 0.001;
    /// <summary>
    /// Speaker labels for the prompt preview and the response test. They are user-facing Japanese
    /// text, and the last one is a fallback when no assistant speaker name is used.
    /// </summary>
    private const string PreviewUserSpeaker = "ユーザー";
    private const string SystemPromptPreviewAssistantSpeaker = "LLM";
    private const string ResponseTestAssistantFallbackSpeaker = "キャラクター";
    /// <summary>
    /// User-facing status telling the user that VRM loading could not be started and should be
    /// retried.
    /// </summary>
    private const string PreviewModelContextPublicationRetryStatus =
        "VRMの読み込みを開始できませんでした。再試行してください。";

    private readonly CharacterAuthoringSession _session;
    /// <summary>
    /// Nullable, like every service field below that has a ?, so any code that uses it must handle
    /// the case where it was not supplied.
    /// </summary>
    private readonly CharacterRendererSession? _renderer;
    private readonly CharacterEditorDraftSaveService _draftSaveService;
    private readonly ICharacterPreviewHost _previewHost;
    private readonly IShellNavigator _navigator;
    private readonly IUserNotificationService _notifications;
    private readonly IUiDispatcher _dispatcher;
    private readonly VoicepacketPickerService? _voicepacketPickerService;
    private readonly IVoicepacketAuthService? _voicepacketAuth;
    private readonly IDesktopSpeechPlaybackService? _voicePreviewPlaybackService;
    private readonly IDesktopMemoryClient? _memoryClient;
    private readonly LocalAgentDaemon? _agent;
    private readonly MotionPlaybackController? _motionPlaybackController;
    private readonly BodyMotionOrchestrator? _bodyMotion;
    private readonly DesktopMotionCatalogClient? _motionCatalogClient;
    private readonly MotionCatalogCacheService? _motionCatalogCache;
    private readonly IMarketplaceDownloadService? _marketplaceDownloads;
    /// <summary>
    /// Fixed at construction, so marketplace UI availability cannot change for the life of this
    /// view model.
    /// </summary>
    private readonly bool _marketplaceUiEnabled;
    private readonly IOfficialVrmModelCacheService? _officialVrmModelCache;
    private readonly Action _returnToWizard;
    private readonly CancellationToken _shutdownToken;
    private readonly ICharacterCardImageGenerationService? _characterCardImageGeneration;
    /// <summary>
    /// Cancellation handles for four kinds of background work. Each has a matching revision counter
    /// further down, named _localAuthoringRevision, _officialVrmListRevision,
    /// _officialVrmDownloadRevision and _motionPreviewRevision.
    /// </summary>
    private CancellationOperation _localAuthoringOperations;
    private CancellationOperation _officialVrmListCancellation;
    private CancellationOperation _officialVrmDownloadCancellation;
    private CancellationOperation _motionPreviewCancellation;
    private CharacterEditorDraftView _observedDraft;
    /// <summary>
    /// Null until preview bounds are known.
    /// </summary>
    private CharacterPreviewBounds? _previewBounds;
    private bool _suppressCharacterVoicepacketOptionUpdates;
    private bool _suppressAgenticMemorySettingUpdates;
    /// <summary>
    /// Changing the active dialog raises notifications for seven derived properties, including the
    /// three preview visibility and opacity properties, so opening or closing a dialog refreshes
    /// the preview's shown state in the same pass.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorDialogOpen))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorDialogVisible))]
    [NotifyPropertyChangedFor(nameof(HasOpenLocalAuthoringModal))]
    [NotifyPropertyChangedFor(nameof(HasPendingLocalAuthoringWork))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewRendererVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterEditorPreviewRendererOpacity))]
    private CharacterEditorDialogView? _activeCharacterEditorDialog;
    /// <summary>
    /// Notifies every dialog and picker visibility property plus the preview ones, 11 in all. A new
    /// dialog whose visibility depends on this flag must be added here, or its binding will not
    /// refresh when the interruption opens or closes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorDialogVisible))]
    [NotifyPropertyChangedFor(nameof(IsSystemPromptEditorVisible))]
    [NotifyPropertyChangedFor(nameof(IsMotionLibraryPickerVisible))]
    [NotifyPropertyChangedFor(nameof(IsMotionSetDialogVisible))]
    [NotifyPropertyChangedFor(nameof(IsMotionSetSaveDialogVisible))]
    [NotifyPropertyChangedFor(nameof(IsVrmModelPickerVisible))]
    [NotifyPropertyChangedFor(nameof(IsVoicepacketPickerVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterCardImageDialogVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewRendererVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterEditorPreviewRendererOpacity))]
    private bool _isExternalAuthoringInterruptionOpen;
    /// <summary>
    /// Starts on Profile. Besides the seven Is…Tab flags, a tab change refreshes which side pane
    /// shows: the conversation test pane or the live preview pane.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterProfileTab))]
    [NotifyPropertyChangedFor(nameof(IsCharacterAppearanceTab))]
    [NotifyPropertyChangedFor(nameof(IsCharacterExpressionTab))]
    [NotifyPropertyChangedFor(nameof(IsCharacterMotionTab))]
    [NotifyPropertyChangedFor(nameof(IsCharacterConversationTab))]
    [NotifyPropertyChangedFor(nameof(IsCharacterVoiceTab))]
    [NotifyPropertyChangedFor(nameof(IsCharacterIntegrationTab))]
    [NotifyPropertyChangedFor(nameof(IsCharacterConversationTestPaneVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterLivePreviewPaneVisible))]
    private CharacterEditorTab _selectedCharacterEditorTab = CharacterEditorTab.Profile;
    /// <summary>
    /// Preview readiness is tracked in stages by this field and the next two. Each stage notifies
    /// the renderer visibility, preview visibility and opacity properties, so all three stay in
    /// step whichever stage changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPreviewWaitingForVrm))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewRendererVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterEditorPreviewRendererOpacity))]
    private bool _isPreviewActive;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewRendererVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterEditorPreviewRendererOpacity))]
    private bool _isPreviewPresentationPrepared;
    /// <summary>
    /// Also refreshes whether OpenGroundingCalibrationCommand can execute, so grounding calibration
    /// is enabled or disabled as presentation readiness changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterEditorPreviewRendererOpacity))]
    [NotifyCanExecuteChangedFor(nameof(OpenGroundingCalibrationCommand))]
    private bool _isPreviewPresentationReady;
    /// <summary>
    /// Drives the enabled state of RetryCharacterEditorPreviewCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RetryCharacterEditorPreviewCommand))]
    private bool _isPreviewRetryAvailable;
    /// <summary>
    /// A change to the path refreshes IsPreviewWaitingForVrm, which also depends on
    /// IsPreviewActive.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPreviewWaitingForVrm))]
    private string? _previewVrmPath;
    /// <summary>
    /// Guard flag for syncing PreviewVrmPath.
    /// </summary>
    private bool _suppressPreviewVrmPathSync;
    private bool _hasUnsavedExplicitModelReplacement;
    private int _expressionPreviewVersion;
    private int _pettingPreviewVersion;
    private int _motionLibraryPreviewVersion;
    private int _localAuthoringRevision;
    private int _officialVrmListRevision;
    private int _officialVrmDownloadRevision;
    private int _motionPreviewRevision;
    /// <summary>
    /// Starts Closed. A state change refreshes the calibration open, opening and active flags, the
    /// calibration control flags, the outer editor actions flag and HasPendingLocalAuthoringWork.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGroundingCalibrationOpen))]
    [NotifyPropertyChangedFor(nameof(IsGroundingCalibrationOpening))]
    [NotifyPropertyChangedFor(nameof(IsGroundingCalibrationActive))]
    [NotifyPropertyChangedFor(nameof(CanUseGroundingCalibrationControls))]
    [NotifyPropertyChangedFor(nameof(CanApplyGroundingCalibration))]
    [NotifyPropertyChangedFor(nameof(CanUseCharacterEditorOuterActions))]
    [NotifyPropertyChangedFor(nameof(HasPendingLocalAuthoringWork))]
    private GroundingCalibrationState _groundingCalibrationState = GroundingCalibrationState.Closed;
    [ObservableProperty]
    private CharacterMotionSlotView? _groundingCalibrationTarget;
    /// <summary>
    /// Offset in meters, as the name states.
    /// </summary>
    [ObservableProperty]
    private double _groundingCalibrationWorkingOffsetMeters;
    [ObservableProperty]
    private double _motionPlaybackPercent;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingLocalAuthoringWork))]
    private bool _isMotionPlaybackInProgress;
    /// <summary>
    /// 64-bit sequence for grounding calibration sessions.
    /// </summary>
    private long _groundingCalibrationSessionSequence;
    /// <summary>
    /// Preview ownership and lifecycle state. A lease, a 64-bit version, a presentation id and the
    /// model intent identity expected for that presentation are kept together with the accepted
    /// receipts and any pending publication below.
    /// </summary>
    private RendererOwnerLease? _previewOwnerLease;
    private long _previewLifecycleVersion;
    private string? _previewPresentationId;
    private ModelIntentIdentity _previewPresentationExpectedModelIntentIdentity;
    private PreviewPresentationPreparedReceiptCorrelation? _acceptedPreviewPresentationPreparedReceipt;
    private PendingPreviewModelContextPublication? _pendingPreviewModelContextPublication;
    private RendererNormalMotionIssuanceToken? _acceptedPreviewNormalMotionIssuance;
    /// <summary>
    /// Base-motion failure for the preview, plus a flag for whether its retry is currently running.
    /// </summary>
    private PreviewBaseMotionFailure _previewBaseMotionFailure;
    private bool _previewBaseMotionRetryInFlight;
    private GroundingCalibrationOperation _groundingCalibrationOperation;
    /// <summary>
    /// These three flags coordinate the working offset's numeric and text forms. One records that a
    /// change came from text, and the other two suppress handling of the matching change
    /// notifications.
    /// </summary>
    private bool _suppressGroundingCalibrationWorkingOffsetChange;
    private bool _suppressGroundingCalibrationWorkingOffsetTextChange;
    private bool _groundingCalibrationWorkingOffsetChangeFromText;
    /// <summary>
    /// Set on Dispose.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// CanEditAgenticMemory depends on both this flag and IsAgenticMemorySettingsBusy, so each of
    /// them notifies it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditAgenticMemory))]
    private bool _isAgenticMemoryBackendCharacter;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditAgenticMemory))]
    private bool _isAgenticMemorySettingsBusy;
    [ObservableProperty]
    private bool _isAgenticMemoryEnabled;
    /// <summary>
    /// One flag feeds three derived properties: whether the work-assistant purpose can be selected,
    /// whether the unavailable notice shows, and the text of that message.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSelectWorkAssistantPurpose))]
    [NotifyPropertyChangedFor(nameof(IsAgentUnavailableNoticeVisible))]
    [NotifyPropertyChangedFor(nameof(WorkAssistantUnavailableMessage))]
    private bool _isSelectedAgentUnavailable;
    [ObservableProperty]
    private CharacterExpressionEditorItemView? _selectedCharacterExpression;
    [ObservableProperty]
    private CharacterExpressionBlendShapeOptionView? _selectedExpressionBlendShape;
    /// <summary>
    /// The system prompt editor counts as a local authoring modal and as pending work, and it
    /// affects the preview visibility and opacity properties.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSystemPromptEditorVisible))]
    [NotifyPropertyChangedFor(nameof(HasOpenLocalAuthoringModal))]
    [NotifyPropertyChangedFor(nameof(HasPendingLocalAuthoringWork))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewRendererVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterEditorPreviewRendererOpacity))]
    private bool _isSystemPromptEditorOpen;
    /// <summary>
    /// HasPendingLocalAuthoringWork is notified from seven fields: this one, the response test busy
    /// flag, the delete confirmation, the system prompt editor, motion playback, the grounding
    /// calibration state and the active dialog. A new kind of pending work must add the same
    /// attribute, or that property will not refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingLocalAuthoringWork))]
    private bool _isSystemPromptAssistantBusy;
    /// <summary>
    /// Also refreshes CanClearResponseTestMessages, so the clear action is re-evaluated whenever
    /// the busy state flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanClearResponseTestMessages))]
    [NotifyPropertyChangedFor(nameof(HasPendingLocalAuthoringWork))]
    private bool _isResponseTestBusy;
    /// <summary>
    /// A visible confirmation counts as an open local authoring modal.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOpenLocalAuthoringModal))]
    [NotifyPropertyChangedFor(nameof(HasPendingLocalAuthoringWork))]
    private bool _isMotionSetDeleteConfirmationVisible;
    /// <summary>
    /// Nullable TaskCompletionSource through which an awaiting caller receives a
    /// CharacterEditorDialogResult.
    /// </summary>
    private TaskCompletionSource<CharacterEditorDialogResult>? _characterEditorDialogCompletion;
}
