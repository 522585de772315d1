using System.Diagnostics.CodeAnalysis;
using Avalonia.Threading;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Shell.Abstractions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public sealed partial class VoiceRecordingViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Padding kept around detected speech when edge-trimming: 150 ms before and 500 ms after.
    /// </summary>
    internal static readonly TimeSpan EdgeTrimLeadingPadding = TimeSpan.FromMilliseconds(150);
    internal static readonly TimeSpan EdgeTrimTrailingPadding = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Upper bound on the length of a single recording.
    /// </summary>
    internal static readonly TimeSpan MaximumRecordingDuration = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Edge trimming analyses audio in 10 ms windows.
    /// </summary>
    private static readonly TimeSpan EdgeTrimDetectionWindow = TimeSpan.FromMilliseconds(10);
    /// <summary>
    /// Largest gap, 120 ms, over which a weak tail is still joined to the speech before it.
    /// </summary>
    private static readonly TimeSpan EdgeTrimWeakTailMaximumGap = TimeSpan.FromMilliseconds(120);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartRecording))]
    [NotifyPropertyChangedFor(nameof(CanUseCurrentSentenceAudio))]
    [NotifyPropertyChangedFor(nameof(CanToggleCurrentSentencePlayback))]
    [NotifyPropertyChangedFor(nameof(CanSelectSentence))]
    [NotifyPropertyChangedFor(nameof(CurrentAudioPlaybackHelpText))]
    [NotifyPropertyChangedFor(nameof(CurrentAudioPlaybackActionLabel))]
    [NotifyPropertyChangedFor(nameof(ShouldShowPlayIcon))]
    [NotifyPropertyChangedFor(nameof(ShouldShowStopIcon))]
    public partial bool IsPlaying { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartRecording))]
    [NotifyPropertyChangedFor(nameof(CanResumeSavedSession))]
    [NotifyPropertyChangedFor(nameof(CanUseCurrentSentenceAudio))]
    [NotifyPropertyChangedFor(nameof(CanToggleCurrentSentencePlayback))]
    [NotifyPropertyChangedFor(nameof(CanSelectSentence))]
    [NotifyPropertyChangedFor(nameof(CanSelectSavedSession))]
    [NotifyPropertyChangedFor(nameof(CurrentAudioPlaybackHelpText))]
    public partial bool IsValidating { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanResumeSavedSession))]
    public partial VoiceRecordingSessionSummary? SelectedSavedSession { get; set; }

    [ObservableProperty]
    public partial bool IsSavedSessionDeleteConfirmOpen { get; set; }

    [ObservableProperty]
    public partial bool IsDeletingSavedSession { get; set; }

    [ObservableProperty]
    public partial VoiceRecordingSessionSummary? SavedSessionDeleteTarget { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSavedSessionDeleteError))]
    [NotNull]
    public partial string? SavedSessionDeleteErrorMessage { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? StatusText { get; set; }

    partial void OnCurrentSentenceChanged(VoiceRecordingSentenceView? value)
    {
        // IsCurrent is matched by reference; at most one sentence view is marked current.
        foreach (var sentence in _sentences)
            sentence.IsCurrent = ReferenceEquals(sentence, value);

        OnPropertyChanged(nameof(CurrentSentenceLabel));
        OnPropertyChanged(nameof(CurrentSentenceText));
        OnPropertyChanged(nameof(CanUseCurrentSentenceAudio));
    }

    [RelayCommand]
    private void RequestDeleteSavedSession(VoiceRecordingSessionSummary? session)
    {
        // Deletion is blocked while validating, recording or already deleting.
        if (IsValidating || IsRecording || IsDeletingSavedSession || session is null)
            return;

        SavedSessionDeleteTarget = session;
        SavedSessionDeleteErrorMessage = string.Empty;
        IsSavedSessionDeleteConfirmOpen = true;
    }

    [RelayCommand]
    private void CancelDeleteSavedSession()
    {
        // The dialog cannot be cancelled while a delete is running.
        if (IsDeletingSavedSession)
            return;

        IsSavedSessionDeleteConfirmOpen = false;
        SavedSessionDeleteTarget = null;
        SavedSessionDeleteErrorMessage = string.Empty;
    }

    [RelayCommand]
    private async Task ConfirmDeleteSavedSessionAsync()
    {
        // Ignored while a delete is in flight, so a double confirm cannot delete twice.
        if (IsDeletingSavedSession)
            return;

        var target = SavedSessionDeleteTarget;
        // The dialog state is cleared before the target is checked, so a missing target still
        // closes the dialog.
        IsSavedSessionDeleteConfirmOpen = false;
        SavedSessionDeleteErrorMessage = string.Empty;
        SavedSessionDeleteTarget = null;
        if (target is null)
            return;

        await DeleteSavedSessionAsync(target);
    }

    private void ReportSavedSessionMissing()
    {
        SetStatus(
            "選択した保存セッションが見つかりません。",
            StatusKind.Error);
    }

    private void MarkSessionResumed()
    {
        IsResumedSession = true;
        IsPaused = false;
    }

    private void ClearCurrentSentence()
    {
        CurrentSentence = null;
    }

    private void ResetResumeState()
    {
        IsResumedSession = false;
        IsPaused = false;
    }

    private void ClearSentences()
    {
        // Clears the collection before the current sentence is reset, then raises the derived
        // flags that depend on sentence count.
        ReplaceSentenceCollection([]);
        CurrentSentence = null;
        OnPropertyChanged(nameof(HasSession));
        OnPropertyChanged(nameof(HasRecordedSentences));
        OnPropertyChanged(nameof(CanSelectSavedSession));
        NotifyRecordingProgressChanged();
    }

    private void ReportResumeSessionMissing()
    {
        SetStatus("選択した保存セッションが見つかりません。", StatusKind.Error);
    }

    private void ReportMicrophoneBusy()
    {
        SetStatus(
            ResolveRecordingUnavailableMessage()
                ?? "別の音声入力がマイクを使用中です。終了してからお試しください。",
            StatusKind.Error);
    }

    private void PauseWithStatus()
    {
        IsRecording = false;
        IsPaused = true;
        SetStatus("一時停止しました。再開すると現在の文章をもう一度録音できます。");
    }

    private void EnterPausedState()
    {
        IsRecording = false;
        IsPaused = true;
    }

    private void ReportRecordingTargetMissing()
    {
        SetStatus("録音対象を確認できないため、保存を完了できませんでした。", StatusKind.Error);
    }

    private void ReportRecordingSessionMissing()
    {
        SetStatus("収録セッションが見つからないため、保存を完了できませんでした。", StatusKind.Error);
    }

    private void ClearPaused()
    {
        IsPaused = false;
    }

    private void ClearResumedSession()
    {
        IsResumedSession = false;
    }

    private void PauseForConfirmation()
    {
        IsRecording = false;
        IsPaused = true;
        SetStatus("確認中です。戻ると録音途中から再開できます。");
    }
    /// <summary>
    /// How long an empty session is kept.
    /// </summary>
    internal static readonly TimeSpan EmptySessionRetention = TimeSpan.FromDays(30);

    private sealed record LiveWaveformUpdate(
        VoiceCaptureSessionId SessionId,
        double[] Heights);

    private sealed class UnavailableVoiceCaptureService : IDesktopVoiceCaptureService
    {
        public event Action<DesktopVoiceCaptureState>? StateChanged
        {
            add { }
            remove { }
        }

        public event Action<DesktopVoiceSegment>? SegmentCaptured
        {
            add { }
            remove { }
        }

        public Task<VoiceCaptureSessionId> StartAsync(
            VoiceCaptureStartRequest request, CancellationToken cancellationToken)
        {
            return Task.FromException<VoiceCaptureSessionId>(
                new InvalidOperationException("音声入力を利用できません。"));
        }

        public Task<VoiceCaptureSessionId> StartPushToTalkAsync(
            VoiceCaptureStartRequest request,
            CancellationToken cancellationToken)
        {
            return Task.FromException<VoiceCaptureSessionId>(
                new InvalidOperationException("音声入力を利用できません。"));
        }

        public Task<DesktopVoiceSegment?> CompletePushToTalkAsync(
            VoiceCaptureSessionId sessionId,
            CancellationToken cancellationToken)
        {
            // Null means no segment was captured.
            return Task.FromResult<DesktopVoiceSegment?>(null);
        }

        public Task<bool> StopAsync(
            VoiceCaptureSessionId sessionId,
            VoiceCaptureStopMode mode,
            CancellationToken cancellationToken)
        {
            return Task.FromResult(false);
        }

        public bool SetPaused(VoiceCaptureSessionId sessionId, bool paused) => false;

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Reports no backend and no devices, and ignores device selection.
    /// </summary>
    private sealed class UnavailableAudioDeviceService : IDesktopAudioDeviceService
    {
        public bool IsAudioBackendAvailable => false;
        public string? PreferredPlaybackDeviceName => null;
        public int? PreferredPlaybackDeviceNameOrdinal => null;

        public IReadOnlyList<MicrophoneDeviceView> GetCaptureDevices() => [];

        public IReadOnlyList<SpeakerDeviceView> GetPlaybackDevices() => [];

        public void SetPlaybackDevice(string? deviceName, int? deviceNameOrdinal = null)
        {
        }

        public void Dispose()
        {
        }
    }

    [RelayCommand]
    private async Task AddExtendedSentencesAsync()
    {
        if (IsValidating || IsRecording || IsDeletingSavedSession)
            return;

        // Runs only while the initial reading is loaded; in any other reading the command does
        // nothing.
        if (VoiceRecordingReadingCatalog.Current.ReadingId == VoiceRecordingReadingCatalogs.InitialReadingId)
        {
            VoiceRecordingContentKind = VoiceRecordingContentKind.Extended;
            SetStatus("標準の読み原稿を読み込みました。");
            await EnsureSentenceAvailableAsync();
        }
    }

    [RelayCommand]
    private async Task StartRecordingAsync()
    {
        if (IsRecording || IsValidating || IsDeletingSavedSession)
            return;

        // Captured before any state change so that the catch block can restore the resume and
        // paused flags if startup fails.
        var wasResumedSession = IsResumedSession;
        var wasPaused = IsPaused;
        // The coordinator guards the microphone across features. If another voice input holds it,
        // nothing here has changed yet, so returning is enough.
        if (!_recordingCoordinator.TryBeginRecording())
        {
            SetStatus(
                ResolveRecordingUnavailableMessage()
                    ?? "別の音声入力がマイクを使用中です。終了してからお試しください。",
                StatusKind.Error);
            return;
        }

        try
        {
            if (!await TryEnsureSessionAsync())
                return;
            await StopPlaybackForModeTransitionAsync();

            var device = SelectedDevice;
            if (device is null)
            {
                SetStatus("録音対象を確認できないため、保存を完了できませんでした。", StatusKind.Error);
                return;
            }

            if (_audioInputRecorder is null)
            {
                SetStatus("収録セッションが見つからないため、保存を完了できませんでした。", StatusKind.Error);
                return;
            }

            // Captured before the recorder starts, so the session id used for the capture request
            // below matches the session this recording belongs to.
            _activeRecordingSessionId = CurrentSession?.SessionId;
            // Recorder callbacks arrive off the UI thread and are marshalled through the
            // dispatcher before they touch view-model state.
            await _audioInputRecorder.StartAsync(
                device.Backend,
                device.Id,
                ComposeFileName(),
                entry => _uiDispatcher.Dispatch(() => AppendRecordingEntry(entry)),
                error => _uiDispatcher.Dispatch(() => HandleRecordingFinished(error)));
            IsRecording = true;
            IsPaused = false;
            IsResumedSession = false;
            IsCompletionConfirmOpen = false;
            UpdateSaveState(VoiceRecordingSaveState.Unsaved);
            if (wasPaused)
            {
                SetNormalRecordingStatus(
                    SelectedInputKind == MicrophoneInputKind.ExternalMicrophone
                        ? "マイクが音声活動を検出しました。録音を再開しました。"
                        : "音声活動を検出しました。録音を再開しました。");
            }
            else
            {
                SetNormalRecordingStatus(
                    SelectedInputKind == MicrophoneInputKind.ExternalMicrophone
                        ? "マイクが音声活動を検出しました。収録を開始しました。"
                        : "音声活動を検出しました。収録を開始しました。");
            }

            // Live capture (waveform, state, segments) starts only when a session id exists. The
            // drain loops run unawaited alongside the recording.
            if (_activeRecordingSessionId is { } sessionId)
            {
                var request = new VoiceCaptureStartRequest(
                    sessionId,
                    "voice-recording-viewmodel",
                    VoiceCaptureOutputMode.Recording,
                    AllowOsEchoCancellation: SelectedInputKind
                        == MicrophoneInputKind.ExternalMicrophone,
                    PreferredDeviceId: device.Id,
                    PreferredDeviceName: device.DisplayName,
                    PlaybackSuppression: new VoicePlaybackSuppressionRequest(
                        VoicePlaybackSuppressionKind.None));
                await _voiceCaptureService.StartAsync(request, CancellationToken.None);
                _ = DrainLiveWaveformAsync();
                _ = DrainCaptureStateAsync();
                _ = DrainRecordingSegmentsAsync();
            }
        }
        catch (Exception ex)
        {
            _activeRecordingSessionId = null;
            IsResumedSession = wasResumedSession;
            IsPaused = wasPaused;
            IsRecording = false;
            SetNormalRecordingStatus(ex.Message, StatusKind.Error);
            await CleanupRecordingAsync();
        }
        finally
        {
            if (!IsRecording)
            {
                _recordingCoordinator.EndRecording();
                _ = TryReleaseExclusiveChangeAsync();
            }
        }
    }

    [RelayCommand]
    private async Task PauseRecordingAsync()
    {
        if (!IsRecording)
            return;

        IsRecording = false;
        IsPaused = true;
        SetStatus("一時停止しました。再開すると現在の文章をもう一度録音できます。");
        // Decorates the active segment before cleanup tears the recording down.
        TryDecorateActiveVoiceSegment();
        await CleanupRecordingAsync();
        // Released only after cleanup has awaited, so another feature cannot claim the microphone
        // while this recorder is still closing.
        _recordingCoordinator.EndRecording();
        await TryReleaseExclusiveChangeAsync();
    }

    [RelayCommand]
    private Task StopRecordingAsync()
    {
        return StopRecordingAsync(
            allowsCurrentSentenceRecommitStop: true,
            discardActiveSegment: false);
    }

    /// <summary>
    /// Shared stop path. IsRecording and IsPaused change before any await so that re-entrant
    /// commands see the stopped state at once. The elapsed duration is taken before cleanup,
    /// because cleanup is what ends the recorder.
    /// </summary>
    private async Task StopRecordingAsync(
        bool allowsCurrentSentenceRecommitStop,
        bool discardActiveSegment)
    {
        var wasRecording = IsRecording;
        IsRecording = false;
        IsPaused = true;
        var stopStarted = DateTimeOffset.UtcNow;
        await StopPlaybackForModeTransitionAsync();
        TryDecorateActiveVoiceSegment();
        // When nothing was recording this may yield null, and the wall-clock time since stop began
        // is used in its place further down.
        var recordedDuration = CalculateElapsedRecordingDuration(wasRecording);
        // Pending audio is prepended only when a recording was actually running; a stop issued
        // while already paused has nothing pending.
        await CleanupRecordingAsync(
            prependPendingRecordingAudio: wasRecording,
            discardActiveSegment: discardActiveSegment);
        _activeRecordingSessionId = null;
        _recordingCoordinator.EndRecording();
        // The release starts now but is awaited only in finally, so the post-recording transition
        // overlaps with it. It is awaited whether or not the transition throws.
        var exclusiveChangeRelease = TryReleaseExclusiveChangeAsync();
        var duration = recordedDuration ?? DateTimeOffset.UtcNow - stopStarted;
        try
        {
            await HandlePostRecordingTransitionAsync(
                allowsCurrentSentenceRecommitStop,
                isPausedAfterRestore: true);
        }
        catch (Exception exception)
        {
            SetStatus(
                exception.Message is { Length: > 0 } message
                    ? message
                    : "録音は停止しましたが、録音を保存できませんでした。",
                StatusKind.Error);
        }
        finally
        {
            await exclusiveChangeRelease;
        }
    }

    [RelayCommand]
    private void SelectSentence(VoiceRecordingSentenceView? sentence)
    {
        // Sentences owned by another view model are refused, as are clicks while selection is
        // disabled. Each of these cases also dismisses the completion confirmation.
        if (!CanSelectSentence || sentence is null || !ReferenceEquals(sentence.Owner, this))
        {
            IsCompletionConfirmOpen = false;
            return;
        }

        try
        {
            SelectSentenceCore(sentence);
            SetStatus("読み上げる文章を選択しました。");
        }
        catch (Exception exception)
        {
            SetStatus(
                exception.Message is { Length: > 0 } message
                    ? message
                    : "読み上げる文章を選択できません。",
                StatusKind.Error);
        }
    }

    /// <summary>
    /// Concurrent runs are allowed so that a second press can reach the IsPlaying branch and stop
    /// the playback started by the first.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task PlayCurrentAsync()
    {
        if (!CanToggleCurrentSentencePlayback || CurrentSession is null)
        {
            SetStatus("現在の文章の保存済み音声を確認できません。");
            return;
        }

        try
        {
            if (IsPlaying)
            {
                await StopPlaybackAsync();
                SetStatus("停止しました。");
                return;
            }

            // Stops any leftover playback before loading fresh audio, so only one stream plays.
            await StopPlaybackAsync();
            var session = CurrentSession;
            var sentence = CurrentSentence;
            var audio = await _audioStorage.ReadForPlaybackAsync(
                session.SessionId,
                sentence.SentenceId,
                sentence.StartTimestamp,
                sentence.SelectedDuration);
            // The previous clip is disposed only after the new one has loaded, and the field then
            // owns the new audio.
            _playableAudio?.Dispose();
            _playableAudio = audio;
            var audioDevice = SelectedAudioDevice;

            await _playbackCoordinator!.StartAsync(new CodexAgentPlaybackRequest(
                VoiceRecordingOutputMode.Reading,
                audio,
                null,
                _stopPlaybackTimelineTime,
                "voice-recording",
                Pan: null,
                sentence.SelectedDuration,
                overlap: false,
                forceMono: true,
                audioDevice?.Name,
                audioDevice?.Ordinal), Dispatcher.UIThread.InvokeAsync);
            IsPlaying = true;
            SetStatus("停止時刻から再生します。");
        }
        catch (Exception exception)
        {
            SetStatus(exception.Message ?? "現在の文章を再生できませんでした。", StatusKind.Error);
            await StopPlaybackAsync();
        }
    }

    [RelayCommand]
    private async Task TrimCurrentAsync()
    {
        if (!CanTrimCurrentSentence)
        {
            SetStatus("トリム対象の文章を確認できません。", StatusKind.Error);
            return;
        }

        await StopPlaybackAsync();
        // Resets the selection to the full recorded span before persisting the trim.
        CurrentSentence.SelectedStart = CurrentSentence.StartTimestamp;
        CurrentSentence.SelectedEnd = CurrentSentence.EndTimestamp;
        await PersistTrimAsync();
    }
}
