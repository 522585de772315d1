/*
 * Holds the state behind a voice-recording dialog: an ordered list of sentences to record, a list
 * of saved sessions, and flags for recording, pausing, playback and validation. From these it
 * derives the enable flags, waveform visibility, progress counts and Japanese labels the view
 * binds to. The constructor fills in fallback services for any that are missing and subscribes to
 * state and segment events from the capture service and the microphone coordinator.
 * CommunityToolkit source generation turns the annotated fields into properties, and each
 * attribute list re-raises change notifications for the computed properties that read that field.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public sealed partial class VoiceRecordingViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    private const double EdgeTrimMinimumActiveSampleRatio = 0.10;
    private const int LiveWaveformBarCount = 96;
    private const double LiveWaveformMinimumHeight = 6;
    private const double LiveWaveformHeightRange = 30;
    private const double LiveWaveformNoiseFloorDecibels = -54;

    private readonly IDesktopVoiceCaptureService _captureService;
    private readonly IDesktopAudioDeviceService _audioDeviceService;
    private readonly IDesktopSpeechPlaybackService _playbackService;
    private readonly VoiceRecordingSessionStore _store;
    private readonly IVoiceRecordingSessionDeletionService _savedSessionDeletionService;
    private readonly VoiceRecordingZipBuilder _zipBuilder;
    private readonly IUiDispatcher _uiDispatcher;
    private readonly CancellationToken _shutdownToken;
    /// <summary>
    /// A SemaphoreSlim with one slot admits one holder at a time and can be awaited asynchronously.
    /// The plain object gates that follow can only be used with lock, which cannot span an await.
    /// </summary>
    private readonly SemaphoreSlim _prepareGate = new(1, 1);
    private readonly object _capturedSegmentsGate = new();
    private readonly object _validationGate = new();
    private readonly object _playbackGate = new();
    private readonly object _liveWaveformGate = new();
    private readonly MicrophoneCaptureCoordinator _microphoneCaptureCoordinator;
    private readonly Func<string?>? _recordingAvailability;
    private readonly Func<string?>? _selectedMicrophoneDeviceIdProvider;
    private readonly IVoiceRecordingValidationService _validationService;
    private readonly SemaphoreSlim _captureTransitionGate = new(1, 1);
    private readonly object _recordingDurationLimitGate = new();
    /// <summary>
    /// Defaults to Task.Delay in the constructor. A caller can pass a different function to control
    /// how waits are performed.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _recordingDurationDelayAsync;
    private readonly List<byte[]> _capturedSegments = new();
    /// <summary>
    /// Starts as an already-completed task, so awaiting it before any release has been stored
    /// returns at once.
    /// </summary>
    private Task _pendingEditCheckpointRelease = Task.CompletedTask;
    private VoiceRecordingSessionState? _session;
    private int _dialogVersion;
    private int? _recordingSentenceNumber;
    private bool _preserveCapturedSegmentsOnNextStart;
    private bool _hasRecoveredInterruptedEdits;
    private IDisposable? _microphoneCaptureLease;
    private VoiceCaptureSessionId? _captureSessionId;
    private CancellationTokenSource? _activeValidationCancellation;
    private TaskCompletionSource<bool>? _activeValidationCompletion;
    private CancellationTokenSource? _activePlaybackCancellation;
    private TaskCompletionSource<bool>? _activePlaybackCompletion;
    private LiveWaveformUpdate? _pendingLiveWaveformUpdate;
    private bool _liveWaveformDispatchScheduled;
    private CancellationTokenSource? _recordingDurationLimitCancellation;
    private int? _statusSentenceNumber;
    /// <summary>
    /// The read-only wrappers exposed as Sentences and SavedSessions are built over these exact
    /// instances in the constructor. Edits made through these fields are therefore visible to
    /// bindings on the wrappers.
    /// </summary>
    private ObservableCollection<VoiceRecordingSentenceView> _sentences = new();
    private ObservableCollection<VoiceRecordingSessionSummary> _savedSessions = new();
    private bool _disposed;
    private ReadOnlyObservableCollection<VoiceRecordingSentenceView> _sentencesView;
    private ReadOnlyObservableCollection<VoiceRecordingSessionSummary> _savedSessionsView;

    /// <summary>
    /// The generator emits IsResumedSession. Setting it also raises change events for the
    /// saved-session gate and the four close-dialog texts, which switch wording on this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSelectSavedSession))]
    [NotifyPropertyChangedFor(nameof(CloseDialogTitle))]
    [NotifyPropertyChangedFor(nameof(CloseDialogMessage))]
    [NotifyPropertyChangedFor(nameof(CloseDiscardButtonLabel))]
    [NotifyPropertyChangedFor(nameof(CloseSaveButtonLabel))]
    private bool _isResumedSession;

    [ObservableProperty]
    private string _statusText = "収録する文章を準備してください。";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSavedSessionDeleteError))]
    private string _savedSessionDeleteErrorMessage = string.Empty;

    /// <summary>
    /// Every property that reads CurrentSentence, directly or through IsCurrentSentenceRecorded, is
    /// listed here so its binding refreshes when the selection changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUseCurrentSentenceAudio))]
    [NotifyPropertyChangedFor(nameof(CanToggleCurrentSentencePlayback))]
    [NotifyPropertyChangedFor(nameof(IsCurrentSentenceRecorded))]
    [NotifyPropertyChangedFor(nameof(StartRecordingButtonLabel))]
    [NotifyPropertyChangedFor(nameof(CurrentAudioPlaybackHelpText))]
    [NotifyPropertyChangedFor(nameof(ShouldShowRecordedWaveform))]
    [NotifyPropertyChangedFor(nameof(ShouldShowWaveformHint))]
    private VoiceRecordingSentenceView? _currentSentence;

    /// <summary>
    /// IsRecording feeds most gates and the choice of waveform panel, so changing it re-notifies
    /// all of them at once.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartRecording))]
    [NotifyPropertyChangedFor(nameof(CanResumeSavedSession))]
    [NotifyPropertyChangedFor(nameof(CanUseCurrentSentenceAudio))]
    [NotifyPropertyChangedFor(nameof(CanToggleCurrentSentencePlayback))]
    [NotifyPropertyChangedFor(nameof(CanSelectSentence))]
    [NotifyPropertyChangedFor(nameof(CanSelectSavedSession))]
    [NotifyPropertyChangedFor(nameof(CurrentAudioPlaybackHelpText))]
    [NotifyPropertyChangedFor(nameof(ShouldShowLiveWaveform))]
    [NotifyPropertyChangedFor(nameof(ShouldShowRecordedWaveform))]
    [NotifyPropertyChangedFor(nameof(ShouldShowWaveformHint))]
    private bool _isRecording;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartRecording))]
    private bool _isPaused;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartRecording))]
    [NotifyPropertyChangedFor(nameof(CanUseCurrentSentenceAudio))]
    [NotifyPropertyChangedFor(nameof(CanToggleCurrentSentencePlayback))]
    [NotifyPropertyChangedFor(nameof(CanSelectSentence))]
    [NotifyPropertyChangedFor(nameof(CurrentAudioPlaybackHelpText))]
    [NotifyPropertyChangedFor(nameof(CurrentAudioPlaybackActionLabel))]
    [NotifyPropertyChangedFor(nameof(ShouldShowPlayIcon))]
    [NotifyPropertyChangedFor(nameof(ShouldShowStopIcon))]
    private bool _isPlaying;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartRecording))]
    [NotifyPropertyChangedFor(nameof(CanResumeSavedSession))]
    [NotifyPropertyChangedFor(nameof(CanUseCurrentSentenceAudio))]
    [NotifyPropertyChangedFor(nameof(CanToggleCurrentSentencePlayback))]
    [NotifyPropertyChangedFor(nameof(CanSelectSentence))]
    [NotifyPropertyChangedFor(nameof(CanSelectSavedSession))]
    [NotifyPropertyChangedFor(nameof(CurrentAudioPlaybackHelpText))]
    private bool _isValidating;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanResumeSavedSession))]
    private VoiceRecordingSessionSummary? _selectedSavedSession;

    [ObservableProperty]
    private bool _isSavedSessionDeleteConfirmOpen;

    [ObservableProperty]
    private bool _isDeletingSavedSession;

    [ObservableProperty]
    private VoiceRecordingSessionSummary? _savedSessionDeleteTarget;
    /// <summary>
    /// A plain field rather than an observable property, so assigning it raises no notification by
    /// itself. IsStatusError and IsStatusWarning read it on each access.
    /// </summary>
    private StatusKind _statusKind;
    public event Action<VoiceRecordingSentenceView>? ScrollToSentenceRequested;
    public event Action<int>? RecordingSaved;

    /// <summary>
    /// The public entry point forwards to the internal constructor with no deletion service, no
    /// validation service and no custom delay. Defaults are therefore substituted for all three.
    /// </summary>
    public VoiceRecordingViewModel(
        IDesktopVoiceCaptureService captureService,
        IDesktopAudioDeviceService audioDeviceService,
        IDesktopSpeechPlaybackService playbackService,
        IUiDispatcher uiDispatcher,
        CancellationToken shutdownToken,
        VoiceRecordingSessionStore? sessionStore = null,
        MicrophoneCaptureCoordinator? microphoneCaptureCoordinator = null,
        Func<string?>? recordingAvailability = null,
        Func<string?>? selectedMicrophoneDeviceIdProvider = null)
        : this(
            captureService,
            audioDeviceService,
            playbackService,
            uiDispatcher,
            shutdownToken,
            sessionStore,
            microphoneCaptureCoordinator,
            recordingAvailability,
            savedSessionDeletionService: null,
            validationService: null,
            selectedMicrophoneDeviceIdProvider,
            recordingDurationDelayAsync: null)
    {
    }

    /// <summary>
    /// Lets a caller inject the deletion service, the validation service and the delay function,
    /// which the public constructor always leaves at their defaults.
    /// </summary>
    internal VoiceRecordingViewModel(
        IDesktopVoiceCaptureService captureService,
        IDesktopAudioDeviceService audioDeviceService,
        IDesktopSpeechPlaybackService playbackService,
        IUiDispatcher uiDispatcher,
        CancellationToken shutdownToken,
        VoiceRecordingSessionStore? sessionStore,
        MicrophoneCaptureCoordinator? microphoneCaptureCoordinator,
        Func<string?>? recordingAvailability,
        IVoiceRecordingSessionDeletionService? savedSessionDeletionService,
        IVoiceRecordingValidationService? validationService,
        Func<string?>? selectedMicrophoneDeviceIdProvider = null,
        Func<TimeSpan, CancellationToken, Task>? recordingDurationDelayAsync = null)
    {
        // Each missing capture, device or playback service is replaced with an Unavailable
        // implementation, so later calls never dereference null.
        _captureService = captureService ?? new UnavailableVoiceCaptureService();
        _audioDeviceService = audioDeviceService ?? new UnavailableAudioDeviceService();
        _playbackService = playbackService ?? new UnavailableSpeechPlaybackService();
        _store = sessionStore ?? new VoiceRecordingSessionStore();
        // With no deletion service supplied, the session store itself handles deletion of saved
        // sessions.
        _savedSessionDeletionService = savedSessionDeletionService ?? _store;
        _zipBuilder = new VoiceRecordingZipBuilder();
        // Unlike the services above, the dispatcher is stored without a fallback.
        _uiDispatcher = uiDispatcher;
        _shutdownToken = shutdownToken;
        _microphoneCaptureCoordinator = microphoneCaptureCoordinator ?? new MicrophoneCaptureCoordinator();
        _recordingAvailability = recordingAvailability;
        _selectedMicrophoneDeviceIdProvider = selectedMicrophoneDeviceIdProvider;
        _validationService = validationService ?? new VoiceRecordingValidationService(null);
        // Task.Delay is passed as a method group; its overload taking a TimeSpan and a
        // CancellationToken matches the delegate type.
        _recordingDurationDelayAsync = recordingDurationDelayAsync ?? Task.Delay;
        // These subscriptions give each event source a reference to this instance until the
        // handlers are removed.
        _captureService.StateChanged += OnCaptureStateChanged;
        _captureService.SegmentCaptured += OnSegmentCaptured;
        _microphoneCaptureCoordinator.StateChanged += OnMicrophoneCaptureStateChanged;

        _sentencesView = new ReadOnlyObservableCollection<VoiceRecordingSentenceView>(_sentences);
        _savedSessionsView = new ReadOnlyObservableCollection<VoiceRecordingSessionSummary>(_savedSessions);
    }

    public ReadOnlyObservableCollection<VoiceRecordingSentenceView> Sentences => _sentencesView;
    public ReadOnlyObservableCollection<VoiceRecordingSessionSummary> SavedSessions => _savedSessionsView;
    /// <summary>
    /// Get-only and never assigned in the constructor, so the same collection instance lasts for
    /// the view model's whole life.
    /// </summary>
    public ObservableCollection<VoiceWaveformBarView> LiveWaveform { get; } = CreateEmptyLiveWaveform();
    public bool HasSession => _session is not null;
    public Guid? CurrentSessionId => _session?.SessionId;
    public string SessionName => _session?.Name ?? string.Empty;
    public string SessionTtsKind => _session?.TtsKind ?? string.Empty;
    public bool HasSavedSessions => SavedSessions.Count > 0;
    /// <summary>
    /// A saved session can be picked only while idle, in a fresh session, and before any sentence
    /// is recorded. One recorded sentence is enough to lock the choice.
    /// </summary>
    public bool CanSelectSavedSession => !IsRecording && !IsValidating && !IsResumedSession && !HasRecordedSentences;
    public bool CanResumeSavedSession => SelectedSavedSession is not null && !IsRecording && !IsValidating && !HasRecordedSentences;
    /// <summary>
    /// Scans Sentences on every read. Each property built on it, such as CanSelectSavedSession and
    /// CanResumeSavedSession, repeats the scan.
    /// </summary>
    public bool HasRecordedSentences => Sentences.Any(item => item.IsRecorded);
    public bool IsCurrentSentenceRecorded => CurrentSentence?.IsRecorded ?? false;
    public bool ShouldShowLiveWaveform => IsRecording;
    /// <summary>
    /// Together with ShouldShowLiveWaveform and ShouldShowWaveformHint, this flag makes exactly one
    /// waveform panel visible. Live shows while recording; otherwise recorded or hint depends on
    /// whether the current sentence has audio.
    /// </summary>
    public bool ShouldShowRecordedWaveform => !IsRecording && IsCurrentSentenceRecorded;
    public bool ShouldShowWaveformHint => !IsRecording && !IsCurrentSentenceRecorded;
    /// <summary>
    /// Using audio requires playback to be stopped. The toggle below stays enabled while playing
    /// even if the sentence is not recorded, so a running playback can always be stopped.
    /// </summary>
    public bool CanUseCurrentSentenceAudio => !IsRecording && !IsValidating && !IsPlaying && IsCurrentSentenceRecorded;
    public bool CanToggleCurrentSentencePlayback => !IsRecording && !IsValidating && (IsPlaying || IsCurrentSentenceRecorded);
    public bool ShouldShowPlayIcon => !IsPlaying;
    public bool ShouldShowStopIcon => IsPlaying;
    public string CurrentAudioPlaybackActionLabel => IsPlaying ? "録音の再生を停止" : "録音を再生";
    public string CurrentAudioPlaybackHelpText
    {
        // Checks run in priority order and the first match wins. For example, if recording and
        // validating are both true, the recording message is returned.
        get
        {
            if (CurrentSentence is null)
            {
                return "収録する文章を選択すると利用できます。";
            }

            if (IsRecording)
            {
                return "録音中は再生できません。";
            }

            if (IsValidating)
            {
                return "録音内容の確認中は再生できません。";
            }

            if (IsPlaying)
            {
                return "録音の再生を停止します。";
            }

            return IsCurrentSentenceRecorded ? "録音を再生します。" : "録音後に再生できます。";
        }
    }
    public bool CanSelectSentence => !IsRecording && !IsValidating && !IsPlaying;
    /// <summary>
    /// A null result from the resolver becomes an empty string. The Has flag then treats empty or
    /// whitespace-only text as no message.
    /// </summary>
    public string RecordingUnavailableMessage => ResolveRecordingUnavailableMessage() ?? string.Empty;
    public bool HasRecordingUnavailableMessage => !string.IsNullOrWhiteSpace(RecordingUnavailableMessage);
    /// <summary>
    /// Consults only the external resolver. A reason found only by
    /// ResolveRecordingUnavailableMessage does not block mode selection here.
    /// </summary>
    internal bool CanSelectRecordingMode => string.IsNullOrWhiteSpace(ResolveExternalRecordingUnavailableMessage());
    /// <summary>
    /// Recording can start only when no recording, validation or playback is running and no
    /// unavailability message applies.
    /// </summary>
    public bool CanStartRecording => !IsRecording && !IsValidating && !IsPlaying && !HasRecordingUnavailableMessage;
    public string StartRecordingButtonLabel => IsCurrentSentenceRecorded ? "再収録" : "録音開始";
    /// <summary>
    /// Only the first BasicSentenceCount sentences are checked. Any beyond them do not affect basic
    /// completeness.
    /// </summary>
    public bool HasCompleteBasicRecordingSet => Sentences.Count >= VoiceRecordingCorpus.BasicSentenceCount && Sentences.Take(VoiceRecordingCorpus.BasicSentenceCount).All(item => item.IsRecorded);
    /// <summary>
    /// Requires the list to reach ExtendedSentenceCount and every sentence in it to be recorded.
    /// </summary>
    public bool HasCompleteExtendedRecordingSet => Sentences.Count >= VoiceRecordingCorpus.ExtendedSentenceCount && Sentences.All(item => item.IsRecorded);
    /// <summary>
    /// The sentence count picks the rule. Below ExtendedSentenceCount the basic check applies, so
    /// unrecorded sentences past the basic range do not block completion.
    /// </summary>
    public bool HasCompleteRecordingSet => Sentences.Count >= VoiceRecordingCorpus.ExtendedSentenceCount ? HasCompleteExtendedRecordingSet : HasCompleteBasicRecordingSet;
    /// <summary>
    /// Recording alone is not enough. Each of the first BasicSentenceCount sentences must also
    /// satisfy IsCurrentValidationPassed.
    /// </summary>
    public bool CanCreateBasicVoice =>
        HasCompleteBasicRecordingSet && Sentences.Take(VoiceRecordingCorpus.BasicSentenceCount).All(IsCurrentValidationPassed);
    public bool CanCreateExtendedVoice =>
        HasCompleteExtendedRecordingSet && Sentences.All(IsCurrentValidationPassed);
    public bool CanCreateRecordingVoice => Sentences.Count >= VoiceRecordingCorpus.ExtendedSentenceCount ? CanCreateExtendedVoice : CanCreateBasicVoice;
    /// <summary>
    /// Requires the count to equal BasicSentenceCount exactly. Once extended sentences are added
    /// the flag turns false, so they cannot be appended twice. This gate uses
    /// HasCurrentPassedValidation, not IsCurrentValidationPassed.
    /// </summary>
    public bool CanAddExtendedSentences =>
        Sentences.Count == VoiceRecordingCorpus.BasicSentenceCount && HasCompleteBasicRecordingSet && Sentences.Take(VoiceRecordingCorpus.BasicSentenceCount).All(HasCurrentPassedValidation);
    public int RecordedSentenceCount => Sentences.Count(item => item.IsRecorded);
    public int TargetSentenceCount => Sentences.Count;
    /// <summary>
    /// With 3 of 10 sentences recorded this reads "収録済み 3 / 10 フレーズ".
    /// </summary>
    public string ProgressLabel => $"収録済み {RecordedSentenceCount} / {TargetSentenceCount} フレーズ";
    public int RemainingSentenceCount => Sentences.Count(item => !item.IsRecorded);
    /// <summary>
    /// Continuing the example, this appends a full-width space and "残り 7 フレーズ".
    /// </summary>
    public string RecordingProgressSummary => $"{ProgressLabel}　残り {RemainingSentenceCount} フレーズ";
    /// <summary>
    /// Switches to the completion text when the remaining count reaches zero, including when the
    /// sentence list is empty.
    /// </summary>
    public string RemainingToCreateLabel =>
        RemainingSentenceCount == 0 ? "収録完了・作成できます" : $"作成まで あと {RemainingSentenceCount} フレーズ";
    /// <summary>
    /// The 00 format pads the number to two digits, so sentence 7 of 20 shows as "07 / 20".
    /// </summary>
    public string CurrentSentenceLabel => CurrentSentence is null
        ? "収録する文章"
        : $"収録する文章: {CurrentSentence.Number:00} / {Sentences.Count}（{CurrentSentence.StatusLabel}）";
    public string CurrentSentenceText => CurrentSentence?.Text ?? "文章を選択してください。";
    public string SessionNotice => "録音内容の確認のため、録音した音声をサーバーへ送信します。録音データはこの端末にも保存されます。";
    public bool IsStatusError => _statusKind == StatusKind.Error;
    public bool IsStatusWarning => _statusKind == StatusKind.Warning;
    /// <summary>
    /// True whenever no sentence number is attached to the current status. A sentence-specific
    /// status hides the general review text.
    /// </summary>
    public bool ShouldShowReviewStatusText => !_statusSentenceNumber.HasValue;
    public string CloseDialogTitle => IsResumedSession ? "保存済み収録を閉じますか？" : "収録を保存しますか？";
    public string CloseDialogMessage => IsResumedSession
        ? "保存済みの収録は削除されません。変更を保存せずに閉じることもできます。"
        : "保存すると、次回続きから再開できます。破棄すると、この収録セッションと音声を削除します。";
    public string CloseDiscardButtonLabel => IsResumedSession ? "保存せず閉じる" : "破棄";
    public string CloseSaveButtonLabel => IsResumedSession ? "保存して閉じる" : "保存";
    public bool HasSavedSessionDeleteError => !string.IsNullOrWhiteSpace(SavedSessionDeleteErrorMessage);
}
