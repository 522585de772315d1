/*
 * Backs a three-step voice packet creation wizard (name and TTS, method choice, then ZIP settings
 * or in-app recording), keeping its wizard state in toolkit-generated observable properties and
 * deriving the flags and labels the view binds to. It owns a VoiceRecordingViewModel that shares
 * this object's dispatcher, shutdown token and recording session store, and subscribes to that
 * view model's PropertyChanged and RecordingSaved events. Many derived properties read the
 * recording view model's state directly. The constructors choose fallbacks for each optional
 * dependency and scope the session store to the signed-in user before the recording view model is
 * built.
 */
using System.Threading;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Characters.Wizard.ViewModels;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public sealed partial class VoicepacketCreationViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    private readonly IUiDispatcher _creationDispatcher;
    private readonly Taldevan.Desktop.Features.Voice.Services.DesktopVoicepacketClient _voicepacketClient;
    private readonly IVoicepacketAuthService _auth;
    private readonly IUserNotificationService _notifications;
    private readonly CancellationToken _shutdownToken;
    /// <summary>
    /// Initial and maximum count of one, so at most one caller holds this gate at a time; the next
    /// field is set up the same way.
    /// </summary>
    private readonly SemaphoreSlim _openSavedRecordingGate = new(1, 1);
    private readonly SemaphoreSlim _authenticationTransitionGate = new(1, 1);
    /// <summary>
    /// Delay function taken as a delegate so a caller can supply its own; the constructor falls
    /// back to Task.Delay when none is given.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delayAsync;
    private readonly Func<string?> _recordingAvailability;
    /// <summary>
    /// A callback rather than a stored list, so each call returns the job list the caller holds at
    /// that moment.
    /// </summary>
    private readonly Func<IReadOnlyList<DesktopVoicepacketJob>> _getCurrentJobs;
    private readonly VoiceRecordingSessionStore _recordingSessionStore;
    private readonly VoiceSourceAcknowledgementSettingsStore _voiceSourceAcknowledgementSettingsStore;
    private readonly VoiceRecordingViewModel _voiceRecording;
    private VoicepacketCreateDraftView? _observedDraft;
    private VoiceRecordingExitIntent _voiceRecordingExitIntent;
    private TaskCompletionSource<bool>? _appExitConfirmation;
    private int _reviewPromptGeneration;
    private int _isHandlingAuthenticationLoss;
    private int _isNativeVoicepacketClosePending;
    private int _isDisposed;
    private Guid? _recordingOwnerUserId;
    private Guid? _pendingVoicepacketJobId;
    private Guid? _mioVoicepacketRequestId;
    private string? _mioVoicepacketContentFingerprint;
    private Guid? _pendingMioVoicepacketId;
    private string? _pendingMioVoicepacketName;
    private bool _retryCreatesNewVoicepacketJob;
    /// <summary>
    /// A private object used only as a lock, so no code outside this class can take the same
    /// monitor.
    /// </summary>
    private readonly object _voicepacketCreationOperationGate = new();
    private CancellationTokenSource? _voicepacketCreationOperationCancellation;
    private TaskCompletionSource<bool>? _voicepacketCreationOperationCompletion;
    /// <summary>
    /// Starts as an already completed task, so awaiting it before any validation has started
    /// returns at once instead of failing on null.
    /// </summary>
    private Task _recordingReviewValidationTask = Task.CompletedTask;
    private VoiceSourceAcknowledgementSettingsState _voiceSourceAcknowledgementSettings = VoiceSourceAcknowledgementSettingsState.Default;
    private VoiceSourceAcknowledgementContinuation? _voiceSourceAcknowledgementContinuation;
    private bool _canRetryVoicepacketCreation;
    /// <summary>
    /// Starts as an empty collection, not null.
    /// </summary>
    private IReadOnlyList<DesktopVoiceTtsKind> _availableTtsKinds = [];

    /// <summary>
    /// The toolkit's source generator turns each [ObservableProperty] field into a public property
    /// named without the underscore that raises PropertyChanged when its value changes.
    /// </summary>
    [ObservableProperty]
    private bool _isAuthenticated;

    [ObservableProperty]
    private bool _isVoicepacketBusy;

    [ObservableProperty]
    private bool _isVoicepacketCreateOpen;

    [ObservableProperty]
    private VoicepacketCreationMethod _selectedVoicepacketCreationMethod;

    [ObservableProperty]
    private VoicepacketCreationStage _voicepacketCreationStage;

    [ObservableProperty]
    private bool _isVoicepacketRecordingRetake;

    /// <summary>
    /// CanAdvanceSequentialRecording reads this flag, so a change here also raises a change
    /// notification for it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAdvanceSequentialRecording))]
    private bool _isSequentialRecordingCompletionPending;

    /// <summary>
    /// Starts at 1; the header switch treats 1 and 2 as explicit steps and any other value as the
    /// final step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVoicepacketCreationStep1))]
    [NotifyPropertyChangedFor(nameof(IsVoicepacketCreationStep2))]
    [NotifyPropertyChangedFor(nameof(IsVoicepacketCreationStep3))]
    [NotifyPropertyChangedFor(nameof(VoicepacketCreationHeaderTitle))]
    private int _voicepacketCreationStep = 1;

    [ObservableProperty]
    private bool _isReviewAdditionalPromptVisible;
    [ObservableProperty]
    private bool _isVoicepacketCreateCloseConfirmOpen;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirmVoiceSourceAcknowledgement))]
    private bool _isVoiceSourceAcknowledgementChecked;
    [ObservableProperty]
    private bool _isVoiceSourceAcknowledgementOpen;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirmVoiceSourceAcknowledgement))]
    private bool _isSavingVoiceSourceAcknowledgement;
    /// <summary>
    /// Both starting a recording and the create button depend on this acknowledgement, so both are
    /// re-notified when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartSequentialRecording))]
    [NotifyPropertyChangedFor(nameof(CanCreateVoicepacketButton))]
    private bool _isVoiceSourceAcknowledgedForCurrentUser;

    /// <summary>
    /// Starts from the default draft; the constructor passes this same instance to ObserveDraft.
    /// </summary>
    [ObservableProperty]
    private VoicepacketCreateDraftView _voicepacketCreateDraft = VoicepacketCreateDraftView.CreateDefault();

    [ObservableProperty]
    private string _voicepacketCreateProgressText = string.Empty;

    /// <summary>
    /// An empty or whitespace message means no failure, so IsVoicepacketCreationRunning is true;
    /// any visible text flips it to false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVoicepacketCreationRunning))]
    private string _voicepacketCreationFailureMessage = string.Empty;

    [ObservableProperty]
    private string _voicepacketCreationRetryLabel = "再試行";
    [ObservableProperty]
    private string _voicepacketCloseErrorMessage = string.Empty;
    [ObservableProperty]
    private bool _isVoicepacketCloseBusy;

    /// <summary>
    /// Passes every argument through to the internal constructor, with recordingValidationService
    /// set to null so that constructor builds its own validation service.
    /// </summary>
    public VoicepacketCreationViewModel(
        DesktopVoicepacketClient voicepacketClient,
        IVoicepacketAuthService auth,
        IUiDispatcher dispatcher,
        IUserNotificationService notifications,
        IDesktopSpeechPlaybackService speechPlaybackService,
        CancellationToken shutdownToken,
        Func<IReadOnlyList<DesktopVoicepacketJob>> currentJobs,
        Func<TimeSpan, CancellationToken, Task>? delayAsync = null,
        IDesktopVoiceCaptureService? voiceCaptureService = null,
        IDesktopAudioDeviceService? audioDeviceService = null,
        MicrophoneCaptureCoordinator? microphoneCaptureCoordinator = null,
        Func<string?>? recordingAvailability = null,
        VoiceRecordingSessionStore? recordingSessionStore = null,
        Func<string?>? selectedMicrophoneDeviceIdProvider = null,
        VoiceSourceAcknowledgementSettingsStore? voiceSourceAcknowledgementSettingsStore = null)
      : this(
          voicepacketClient,
          auth,
          dispatcher,
          notifications,
          speechPlaybackService,
          shutdownToken,
          currentJobs,
          delayAsync,
          voiceCaptureService,
          audioDeviceService,
          microphoneCaptureCoordinator,
          recordingAvailability,
          recordingSessionStore,
          selectedMicrophoneDeviceIdProvider,
          recordingValidationService: null,
          voiceSourceAcknowledgementSettingsStore)
    {
    }

    /// <summary>
    /// Same as the public constructor but also accepts a validation service; a null one is replaced
    /// below.
    /// </summary>
    internal VoicepacketCreationViewModel(
        DesktopVoicepacketClient voicepacketClient,
        IVoicepacketAuthService auth,
        IUiDispatcher dispatcher,
        IUserNotificationService notifications,
        IDesktopSpeechPlaybackService speechPlaybackService,
        CancellationToken shutdownToken,
        Func<IReadOnlyList<DesktopVoicepacketJob>> currentJobs,
        Func<TimeSpan, CancellationToken, Task>? delayAsync,
        IDesktopVoiceCaptureService? voiceCaptureService,
        IDesktopAudioDeviceService? audioDeviceService,
        MicrophoneCaptureCoordinator? microphoneCaptureCoordinator,
        Func<string?>? recordingAvailability,
        VoiceRecordingSessionStore? recordingSessionStore,
        Func<string?>? selectedMicrophoneDeviceIdProvider,
        IVoiceRecordingValidationService? recordingValidationService,
        VoiceSourceAcknowledgementSettingsStore? voiceSourceAcknowledgementSettingsStore = null)
    {
        _voicepacketClient = voicepacketClient;
        _auth = auth;
        _creationDispatcher = dispatcher;
        _notifications = notifications;
        _shutdownToken = shutdownToken;
        _getCurrentJobs = currentJobs;
        // Task.Delay's (TimeSpan, CancellationToken) overload matches the delegate's signature, so
        // it can be used directly as the fallback.
        _delayAsync = delayAsync ?? Task.Delay;
        _recordingAvailability = recordingAvailability;
        // Null stores are replaced with new default instances, so both store fields are always
        // set.
        _recordingSessionStore = recordingSessionStore ?? new VoiceRecordingSessionStore();
        _voiceSourceAcknowledgementSettingsStore = voiceSourceAcknowledgementSettingsStore ?? new VoiceSourceAcknowledgementSettingsStore();
        // When a user is already signed in at construction, the store is scoped to that user and
        // the owner ID is recorded before the store is handed to the recording view model below.
        if (_auth.IsAuthenticated)
        {
            _recordingSessionStore.SetCurrentUser(_auth.CurrentUserId);
            _recordingOwnerUserId = _auth.CurrentUserId;
        }
        // The default service's SpeechClient fetches a token on each call by asking the auth
        // service for a valid session; a null session gives a null token through ?.AccessToken.
        recordingValidationService ??= new VoiceRecordingValidationService(
            new SpeechClient(async cancellationToken =>
                (await _auth.GetValidSessionAsync(cancellationToken).ConfigureAwait(false))?.AccessToken));
        // The recording view model gets the same dispatcher, shutdown token and session store
        // instance as this one, so both work on one set of recording sessions.
        _voiceRecording = new VoiceRecordingViewModel(
            voiceCaptureService,
            audioDeviceService,
            speechPlaybackService,
            dispatcher,
            shutdownToken,
            _recordingSessionStore,
            microphoneCaptureCoordinator,
            recordingAvailability,
            savedSessionDeletionService: null,
            validationService: recordingValidationService,
            selectedMicrophoneDeviceIdProvider: selectedMicrophoneDeviceIdProvider);
        // Step numbers 1 to 3 match the values VoicepacketCreationStep takes.
        VoicepacketCreationSteps =
        [
            new(1, "名前・TTS", true),
            new(2, "方式選択"),
            new(3, "作成")
        ];
        ObserveDraft(VoicepacketCreateDraft);
        // Subscribed after the recording view model is fully built; its state feeds many of the
        // derived properties below.
        _voiceRecording.PropertyChanged += OnVoiceRecordingPropertyChanged;
        _voiceRecording.RecordingSaved += OnVoiceRecordingSaved;
    }

    public event Action<bool>? WindowRequested;
    public event Action<IReadOnlyList<DesktopVoicepacket>, Guid?>? VoicepacketsCreated;
    public event Action<IReadOnlyList<DesktopVoicepacketJob>>? JobsSubmitted;
    public event Action? RecordingSessionsChanged;

    /// <summary>
    /// The derived properties below read recording state through this property rather than the
    /// field.
    /// </summary>
    public VoiceRecordingViewModel VoiceRecording => _voiceRecording;

    /// <summary>
    /// Delegates straight to the recording view model; this class adds nothing to the interruption.
    /// </summary>
    internal Task<VoiceCaptureInterruptionResult> InterruptRecordingForPrimaryVoiceInputAsync(CancellationToken cancellationToken) =>
        VoiceRecording.InterruptForPrimaryVoiceInputAsync(cancellationToken);
    public IReadOnlyList<CharacterWizardStepItemView> VoicepacketCreationSteps { get; }
    public bool HasVoicepacketCreationFailure => !string.IsNullOrWhiteSpace(VoicepacketCreationFailureMessage);
    public bool IsVoicepacketCreationRunning => !HasVoicepacketCreationFailure;
    /// <summary>
    /// Shown only when a failure message exists and the plain _canRetryVoicepacketCreation field is
    /// also true.
    /// </summary>
    public bool ShouldShowVoicepacketCreationRetry => HasVoicepacketCreationFailure && _canRetryVoicepacketCreation;
    public bool HasVoicepacketCreateProgressText => !string.IsNullOrWhiteSpace(VoicepacketCreateProgressText);
    /// <summary>
    /// True only on step 3, outside the ZIP settings and creating stages, and only when progress
    /// text or a draft error exists; for example, step 3 in the recording review stage with
    /// progress text shows the global status.
    /// </summary>
    public bool HasVoicepacketCreationGlobalStatus =>
        IsVoicepacketCreationStep3 &&
        !IsVoicepacketZipSettingsVisible &&
        !IsVoicepacketCreatingVisible &&
        (HasVoicepacketCreateProgressText || VoicepacketCreateDraft.HasError);
    public bool HasVoicepacketCloseError => !string.IsNullOrWhiteSpace(VoicepacketCloseErrorMessage);

    /// <summary>
    /// Steps 1 and 2 have fixed titles; any other value picks its title from the draft's recording
    /// mode.
    /// </summary>
    public string VoicepacketCreationHeaderTitle => VoicepacketCreationStep switch
    {
        1 => "ボイス作成：名前・TTS",
        2 => "ボイス作成：方式選択",
        _ => VoicepacketCreateDraft.IsRecordingMode ? "ボイス作成：アプリで収録" : "ボイス作成：ZIPから作成"
    };

    public bool IsVoicepacketCreationStep1 => VoicepacketCreationStep == 1;
    public bool IsVoicepacketCreationStep2 => VoicepacketCreationStep == 2;
    public bool IsVoicepacketCreationStep3 => VoicepacketCreationStep == 3;
    public bool IsVoicepacketCreationMethodStepVisible => VoicepacketCreationStep == 2;
    public bool IsVoicepacketCreationDetailsStepVisible => VoicepacketCreationStep == 1;
    public bool IsVoicepacketSequentialRecordingVisible => VoicepacketCreationStage == VoicepacketCreationStage.SequentialRecording;
    public bool IsVoicepacketRecordingReviewVisible => VoicepacketCreationStage == VoicepacketCreationStage.RecordingReview;
    public bool IsVoicepacketZipSettingsVisible => VoicepacketCreationStage == VoicepacketCreationStage.ZipSettings;
    public bool IsVoicepacketCreatingVisible => VoicepacketCreationStage == VoicepacketCreationStage.Creating;
    public bool IsVoicepacketZipMethodSelected => SelectedVoicepacketCreationMethod == VoicepacketCreationMethod.Zip;
    public bool IsNewVoicepacketRecordingSelected => SelectedVoicepacketCreationMethod == VoicepacketCreationMethod.Recording;
    /// <summary>
    /// A null current sentence gives a null number, which is not equal to 1, so the notice is
    /// hidden.
    /// </summary>
    public bool ShouldShowVoiceSourceRecordingNotice => VoiceRecording.CurrentSentence?.Number == 1;
    public bool CanStartSequentialRecording => IsVoiceSourceAcknowledgedForCurrentUser && VoiceRecording.CanStartRecording;
    /// <summary>
    /// Advancing needs the current sentence recorded, no pending completion, and no recording,
    /// validation or playback in progress.
    /// </summary>
    public bool CanAdvanceSequentialRecording =>
        !IsSequentialRecordingCompletionPending && VoiceRecording.IsCurrentSentenceRecorded && !VoiceRecording.IsRecording && !VoiceRecording.IsValidating && !VoiceRecording.IsPlaying;
    /// <summary>
    /// The property pattern fails for a null sentence and for sentence 1, so moving back is allowed
    /// only from sentence 2 onward.
    /// </summary>
    public bool CanMoveToPreviousSequentialRecording =>
        !VoiceRecording.IsRecording && !VoiceRecording.IsValidating && !VoiceRecording.IsPlaying && VoiceRecording.CurrentSentence is { Number: > 1 };
    /// <summary>
    /// The label and the primary or secondary styling flip together once the current sentence has a
    /// recording.
    /// </summary>
    public string SequentialRecordingRecordButtonLabel => VoiceRecording.IsCurrentSentenceRecorded ? "再収録" : "録音開始";
    public bool IsSequentialRecordingRecordButtonPrimary => !VoiceRecording.IsCurrentSentenceRecorded;
    public bool IsSequentialRecordingRecordButtonSecondary => VoiceRecording.IsCurrentSentenceRecorded;
    /// <summary>
    /// A retake ends with the completion label instead of moving to the next sentence.
    /// </summary>
    public string SequentialRecordingNextButtonLabel => IsVoicepacketRecordingRetake ? "完了" : "次へ";
    public string SequentialRecordingPlaybackButtonLabel => VoiceRecording.IsPlaying ? "停止" : "再生";
    public bool CanAddTwentyPhrases => VoiceRecording.CanAddExtendedSentences;
    /// <summary>
    /// Whitespace-only names count as unset; otherwise the name is trimmed, so "  Aki " shows as
    /// "Aki".
    /// </summary>
    public string VoicepacketCreationSummaryName => !string.IsNullOrWhiteSpace(VoicepacketCreateDraft.Name) ? VoicepacketCreateDraft.Name.Trim() : "未設定";
    public string VoicepacketCreationSummaryTts => !string.IsNullOrWhiteSpace(VoicepacketCreateDraft.TtsKind) ? VoicepacketCreateDraft.TtsKindDisplayName : "未設定";
    /// <summary>
    /// Draft editing is locked while busy and while the recording view model is recording or
    /// validating.
    /// </summary>
    public bool CanEditVoicepacketDraft => !IsVoicepacketBusy && !VoiceRecording.IsRecording && !VoiceRecording.IsValidating;
    public bool CanSelectVoiceRecordingMode => CanEditVoicepacketDraft && VoiceRecording.CanSelectRecordingMode;
    public string? VoiceRecordingUnavailableMessage => VoiceRecording.RecordingUnavailableMessage;
    /// <summary>
    /// Hidden during recording even when the recording view model holds an unavailability message.
    /// </summary>
    public bool HasVoiceRecordingUnavailableMessage => !VoiceRecording.IsRecording && VoiceRecording.HasRecordingUnavailableMessage;
    public bool CanCreateVoicepacketButton => CanCreateVoicepacket();
    /// <summary>
    /// Confirming needs the dialog open, a signed-in user, the box checked, and no save already in
    /// progress.
    /// </summary>
    public bool CanConfirmVoiceSourceAcknowledgement => IsVoiceSourceAcknowledgementOpen && IsAuthenticated && IsVoiceSourceAcknowledgementChecked && !IsSavingVoiceSourceAcknowledgement;
    /// <summary>
    /// An external exit intent takes precedence; otherwise an active recording session picks a
    /// title by intent, falling back to the recording view model's own title, and with no session
    /// the generic title is used.
    /// </summary>
    public string VoicepacketCloseDialogTitle =>
        IsExternalVoicepacketExitIntent(_voiceRecordingExitIntent)
            ? "ボイスの作成をやめますか？"
            : HasActiveVoiceRecordingSession
                ? _voiceRecordingExitIntent switch
                {
                    VoiceRecordingExitIntent.PreviousStep => "収録画面から戻りますか？",
                    VoiceRecordingExitIntent.StartNewRecording => "新規収録を始めますか？",
                    _ => VoiceRecording.CloseDialogTitle
                }
                : "ボイス作成をやめますか？";
}
