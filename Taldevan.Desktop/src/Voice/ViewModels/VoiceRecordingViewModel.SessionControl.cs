using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Channels;
using Avalonia;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public sealed partial class VoiceRecordingViewModel : ObservableObject, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// With a live session, only its name and TTS kind are updated and the views rebuilt. Without
    /// one, the dialog is put into the chooser state with a freshly loaded saved-session list. Work
    /// is dropped whenever a reset happened since the call began.
    /// </summary>
    public async Task PrepareAsync(string name, string ttsKind, CancellationToken cancellationToken)
    {
        // The version is read before queuing on the gate. If `ResetForNewDialog` runs while this
        // call waits, for example moving it from 3 to 4, the check after the wait sees the
        // mismatch and returns without touching anything.
        var dialogVersion = Volatile.Read(ref _dialogVersion);
        await _prepareGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (dialogVersion != Volatile.Read(ref _dialogVersion)) return;
            // Store calls below start only after the previous session's checkpoint release has
            // finished. When the task comes from `ReleaseDetachedEditCheckpointAsync` it does not
            // throw, because that method catches its own failures.
            await _pendingEditCheckpointRelease.ConfigureAwait(false);
            if (_session is not null)
            {
                var updatedSession = await _store.UpdateMetadataAsync(_session, name, ttsKind, cancellationToken).ConfigureAwait(false);
                // Checked again after the store call, so a reset during the update keeps the stale
                // result out of `_session`.
                if (dialogVersion != Volatile.Read(ref _dialogVersion)) return;
                _session = updatedSession;
                await RebuildViewsAsync(cancellationToken).ConfigureAwait(false);
                return;
            }
            // Only the first prepare of this instance can set this. Later prepares skip recovery,
            // so they never show the warning.
            var recoveryWarning = false;
            // Recover interrupted EditMetadata transactions exactly once per ViewModel lifetime
            // instead of scanning every saved session on each reopen.
            if (!_hasRecoveredInterruptedEdits)
            {
                var recovery = await _store.RecoverInterruptedEditsAsync(cancellationToken).ConfigureAwait(false);
                _hasRecoveredInterruptedEdits = true;
                // Any recovered count above zero shows a warning status after the chooser status.
                recoveryWarning = recovery.RecoveredMissingMainCount > 0;
            }
            await RefreshSavedSessionsAsync(cancellationToken).ConfigureAwait(false);
            if (dialogVersion != Volatile.Read(ref _dialogVersion)) return;
            // The chooser state is applied on the UI dispatcher, because this method continues off
            // the UI context after `ConfigureAwait(false)`.
            await _uiDispatcher.DispatchAsync(() =>
            {
                IsResumedSession = false;
                ReplaceSentenceCollection(Array.Empty<VoiceRecordingSentenceView>());
                CurrentSentence = null;
                SetStatus("収録方法を選択してください。");
                OnPropertyChanged(nameof(HasSession));
                OnPropertyChanged(nameof(HasRecordedSentences));
                OnPropertyChanged(nameof(CanSelectSavedSession));
                OnPropertyChanged(nameof(CanResumeSavedSession)); NotifyRecordingProgressChanged();
            }).ConfigureAwait(false);
            // Dispatched after the chooser status, so the warning replaces it and is the message
            // left showing.
            if (recoveryWarning)
                await _uiDispatcher.DispatchAsync(() => SetStatus("保存確定データの本体が見つからなかったため、元データを復元しました。内容を確認してください。")).ConfigureAwait(false);
        }
        finally
        {
            // Released in `finally`, so a cancelled or failed store call cannot leave later
            // prepares or `StartNewSessionAsync` waiting forever.
            _prepareGate.Release();
        }
    }

    /// <summary>
    /// Sets view state directly rather than through `_uiDispatcher`, unlike the async methods here.
    /// The version increment comes first, so any `PrepareAsync` already in flight sees the mismatch
    /// at its next check.
    /// </summary>
    public void ResetForNewDialog()
    {
        Interlocked.Increment(ref _dialogVersion);
        CancelRecordingDurationLimit();
        // The id is captured before `_session` is cleared, so the checkpoint release at the end
        // can still target the old session.
        var resetSessionId = _session?.SessionId;
        _session = null;
        ClearCapturedSegments();
        _recordingSentenceNumber = null;
        _preserveCapturedSegmentsOnNextStart = false;
        IsResumedSession = false;
        IsPaused = false;
        ReplaceSentenceCollection(Array.Empty<VoiceRecordingSentenceView>());
        CurrentSentence = null;
        // Clears the existing collection in place. `RefreshSavedSessionsAsync` later swaps in a
        // new collection instance.
        _savedSessions.Clear();
        SelectedSavedSession = null;
        IsSavedSessionDeleteConfirmOpen = false;
        IsDeletingSavedSession = false;
        SavedSessionDeleteTarget = null;
        SavedSessionDeleteErrorMessage = string.Empty;
        ResetLiveWaveform();
        SetStatus("収録する文章を準備してください。");
        OnPropertyChanged(nameof(HasSession));
        OnPropertyChanged(nameof(SessionName));
        OnPropertyChanged(nameof(SessionTtsKind));
        OnPropertyChanged(nameof(HasRecordedSentences));
        OnPropertyChanged(nameof(CanSelectSavedSession));
        NotifyRecordingProgressChanged();
        OnPropertyChanged(nameof(CanCreateBasicVoice));
        OnPropertyChanged(nameof(CanCreateExtendedVoice));
        OnPropertyChanged(nameof(CanCreateRecordingVoice));
        OnPropertyChanged(nameof(CanAddExtendedSentences));
        OnPropertyChanged(nameof(CurrentSentenceLabel));
        OnPropertyChanged(nameof(CurrentSentenceText));
        OnPropertyChanged(nameof(HasSavedSessions));
        OnPropertyChanged(nameof(CanResumeSavedSession));
        // A release task is started only when a session was open. Otherwise
        // `_pendingEditCheckpointRelease` keeps whatever task it held before.
        if (resetSessionId is { } sessionId)
            _pendingEditCheckpointRelease = ReleaseDetachedEditCheckpointAsync(sessionId);
    }

    /// <summary>
    /// Returns the release task for awaiting. If no session was open, this is the task stored by an
    /// earlier reset.
    /// </summary>
    public Task ResetForNewDialogAsync()
    {
        ResetForNewDialog();
        return _pendingEditCheckpointRelease;
    }

    /// <summary>
    /// Lets internal callers wait for the checkpoint release without resetting anything.
    /// </summary>
    internal Task WaitForPendingEditCheckpointReleaseAsync() => _pendingEditCheckpointRelease;

    /// <summary>
    /// Passes the current session id (null when there is none) to the store, then replaces both the
    /// collection and its read-only wrapper on the UI thread. Because the instance changes,
    /// `SavedSessions` must be re-announced. The selection is cleared because it referred to an
    /// item of the replaced list.
    /// </summary>
    public async Task RefreshSavedSessionsAsync(CancellationToken cancellationToken)
    {
        var summaries = await _store.LoadSummariesAsync(_session?.SessionId, cancellationToken).ConfigureAwait(false);
        await _uiDispatcher.DispatchAsync(() =>
        {
            _savedSessions = new ObservableCollection<VoiceRecordingSessionSummary>(summaries);
            _savedSessionsView = new ReadOnlyObservableCollection<VoiceRecordingSessionSummary>(_savedSessions);
            SelectedSavedSession = null;
            OnPropertyChanged(nameof(SavedSessions));
            OnPropertyChanged(nameof(HasSavedSessions));
            OnPropertyChanged(nameof(CanResumeSavedSession));
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// The cutoff is the current UTC time minus `EmptySessionRetention`; a retention of 7 days at
    /// 12:00 UTC gives 12:00 seven days earlier. The current session id is passed to the store, and
    /// the store's count is returned.
    /// </summary>
    public Task<int> CleanupExpiredEmptySessionsAsync(CancellationToken cancellationToken) =>
        _store.DeleteExpiredEmptySessionsAsync(DateTimeOffset.UtcNow - EmptySessionRetention, _session?.SessionId, cancellationToken);

    /// <summary>
    /// Opens the confirmation only for a session still present in the current list, matched by
    /// `SessionId`, and never while a delete is running. Any earlier error text is cleared.
    /// </summary>
    [RelayCommand]
    private void RequestDeleteSavedSession(VoiceRecordingSessionSummary? session)
    {
        if (IsDeletingSavedSession || session is null || !_savedSessions.Any(item => item.SessionId == session.SessionId))
            return;

        SavedSessionDeleteTarget = session;
        SavedSessionDeleteErrorMessage = string.Empty;
        IsSavedSessionDeleteConfirmOpen = true;
    }

    /// <summary>
    /// Ignored while a delete runs, so the confirmation cannot close under an active deletion.
    /// </summary>
    [RelayCommand]
    private void CancelDeleteSavedSession()
    {
        if (IsDeletingSavedSession) return;
        IsSavedSessionDeleteConfirmOpen = false;
        SavedSessionDeleteTarget = null;
        SavedSessionDeleteErrorMessage = string.Empty;
    }

    /// <summary>
    /// Returns true when exit may proceed: either no confirmation is open, or it is open and idle
    /// and gets cancelled. While a delete runs it returns false and shows why.
    /// </summary>
    internal bool TryDismissSavedSessionDeleteConfirmationForExit()
    {
        if (!IsSavedSessionDeleteConfirmOpen) return true;
        if (IsDeletingSavedSession)
        {
            SavedSessionDeleteErrorMessage = "削除処理中のため、完了するまで閉じられません。";
            return false;
        }
        CancelDeleteSavedSession();
        return true;
    }

    /// <summary>
    /// Deletion uses `_shutdownToken` rather than a caller token. Cancellation only clears the busy
    /// flag and leaves the confirmation open with its target. Other failures keep it open with the
    /// exception message so the user can retry, and only success closes it.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmDeleteSavedSessionAsync()
    {
        // The target is copied into a local, so the id used for deletion stays fixed even if the
        // property is cleared meanwhile.
        if (SavedSessionDeleteTarget is not { } target || IsDeletingSavedSession) return;
        await _uiDispatcher.DispatchAsync(() => IsDeletingSavedSession = true).ConfigureAwait(false);
        try
        {
            await _savedSessionDeletionService.DeleteAsync(target.SessionId, _shutdownToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            await _uiDispatcher.DispatchAsync(() => IsDeletingSavedSession = false).ConfigureAwait(false);
            return;
        }
        catch (Exception exception)
        {
            await _uiDispatcher.DispatchAsync(() =>
            {
                IsDeletingSavedSession = false;
                SavedSessionDeleteErrorMessage = exception.Message;
            }).ConfigureAwait(false);
            return;
        }
        await _uiDispatcher.DispatchAsync(() =>
        {
            IsSavedSessionDeleteConfirmOpen = false;
            IsDeletingSavedSession = false;
            SavedSessionDeleteTarget = null;
            SavedSessionDeleteErrorMessage = string.Empty;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// A placeholder state built from the summary is shown while the store prepares the edit
    /// session. The session is then adopted, marked resumed and paused, and the views rebuilt. A
    /// failure in `CreateEditSessionAsync` leaves `_session` as it was. A failure after it leaves
    /// the edit session assigned. Either way the error goes to the progress reporter and the
    /// status.
    /// </summary>
    public async Task ResumeSelectedSessionAsync()
    {
        if (SelectedSavedSession is not { } selected) return;
        // The `N` format gives `voice-edit-` followed by 32 hex digits without hyphens. The same
        // key is passed to `Start`, `Finish` and `Fail`, so the reporter closes the entry it
        // opened.
        var progressKey = $"voice-edit-{selected.SessionId:N}";
        // The placeholder carries the summary's name, kind, target count and corpus version but no
        // sentence states, so `BuildSentences` can produce the list shape before any data is
        // loaded.
        var loading = new VoiceRecordingSessionState(Guid.Empty, Guid.Empty, selected.Name, selected.TtsKind, selected.TargetSentenceCount, selected.UpdatedAt, selected.UpdatedAt, Array.Empty<VoiceRecordingSentenceState>(), selected.CorpusVersion);
        await _uiDispatcher.DispatchAsync(() => { ReplaceSentenceCollection(BuildSentences(loading)); SetStatus("録音済みデータを編集用に読み込んでいます。"); AppProgressReporter.Start(progressKey, "録音編集を開始しています", 0); }).ConfigureAwait(false);
        try
        {
            var session = await _store.CreateEditSessionAsync(selected.SessionId, _shutdownToken).ConfigureAwait(false);
            _session = session;
            await _uiDispatcher.DispatchAsync(() => { CurrentSentence = null; IsResumedSession = true; IsPaused = true; }).ConfigureAwait(false);
            await RebuildViewsAsync(_shutdownToken).ConfigureAwait(false);
            await _uiDispatcher.DispatchAsync(() => { AppProgressReporter.Finish(progressKey); SetStatus("編集中です。録音したフレーズを選択し、再生または再録音できます。別名保存で確定します。"); }).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            await _uiDispatcher.DispatchAsync(() => { AppProgressReporter.Fail(progressKey, exception.Message); SetStatus("録音データを編集用に読み込めませんでした: " + exception.Message, StatusKind.Error); }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Loads the selected session for display without creating an edit session and without
    /// assigning `_session`. Returns null when nothing is selected or the store finds nothing.
    /// </summary>
    public async Task<(string Name, string TtsKind)?> PreviewSelectedSessionAsync(CancellationToken cancellationToken)
    {
        if (SelectedSavedSession is not { } selected) return null;
        var session = await _store.LoadAsync(selected.SessionId, cancellationToken).ConfigureAwait(false);
        if (session is null) return null;
        await _uiDispatcher.DispatchAsync(() =>
        {
            ReplaceSentenceCollection(BuildSentences(session));
            // Prefers the first recorded sentence, falls back to the first sentence, and is null
            // for an empty list.
            CurrentSentence = Sentences.FirstOrDefault(item => item.IsRecorded) ?? Sentences.FirstOrDefault();
            SetStatus("選択した録音データです。ダイアログからG2PとボイスプリセットだけをUnity側へ入力します。");
        }).ConfigureAwait(false);
        return (session.Name, session.TtsKind);
    }

    [RelayCommand]
    private async Task AddExtendedSentencesAsync() => await TryAddExtendedSentencesAsync().ConfigureAwait(false);

    /// <summary>
    /// Returns true when the session already has the extended count or was extended and saved.
    /// Returns false with no session, on cancellation, or on any other failure, which is shown in
    /// the status. The merge keeps existing sentence states by number and adds blank unrecorded
    /// ones for the rest. With a hypothetical basic count of 10 and extended count of 30, sentences
    /// 1–10 keep their recordings and 11–30 are new.
    /// </summary>
    private async Task<bool> TryAddExtendedSentencesAsync()
    {
        try
        {
            if (_session is null) return false;
            if (_session.TargetSentenceCount >= VoiceRecordingCorpus.ExtendedSentenceCount) return true;
            // `ToDictionary` throws on a duplicate `Number`. The generic catch below reports that
            // like any other failure.
            var existing = _session.Sentences.ToDictionary(item => item.Number);
            var allSentences = VoiceRecordingCorpus.GetSentences(VoiceRecordingCorpus.ExtendedSentenceCount)
                .Select(sentence => existing.TryGetValue(sentence.Number, out var current)
                    ? current
                    : new VoiceRecordingSentenceState(sentence.Number, sentence.Text, sentence.Reading, sentence.IsExtended, null, 0, false, sentence.SourceId))
                .ToArray();
            // The copy also takes the current corpus version. It is saved before being assigned,
            // so a failed save leaves `_session` unextended.
            var extendedSession = _session with { TargetSentenceCount = VoiceRecordingCorpus.ExtendedSentenceCount, Sentences = allSentences, CorpusVersion = VoiceRecordingCorpus.CurrentVersion };
            await _store.SaveAsync(extendedSession, _shutdownToken).ConfigureAwait(false);
            _session = extendedSession;
            await RebuildViewsAsync(_shutdownToken).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception exception)
        {
            await _uiDispatcher.DispatchAsync(() => SetStatus("追加20フレーズを準備できませんでした: " + exception.Message, StatusKind.Error)).ConfigureAwait(false);
            return false;
        }
    }

    /// <summary>
    /// Exposes the success flag to callers that need to know whether extension happened before
    /// creating a voice.
    /// </summary>
    public Task<bool> AddExtendedSentencesForCreationAsync() => TryAddExtendedSentencesAsync();

    /// <summary>
    /// Returns false when selection is currently disallowed or no sentence has that number, leaving
    /// the current selection unchanged.
    /// </summary>
    public bool SelectSentenceByNumber(int number)
    {
        if (!CanSelectSentence) return false;
        var sentence = Sentences.FirstOrDefault(item => item.Number == number);
        if (sentence is null) return false;
        CurrentSentence = sentence;
        SetStatus(BuildSentenceSelectionStatusText(sentence));
        return true;
    }

    /// <summary>
    /// Acts as a toggle. While something plays, choosing the same sentence view (by reference)
    /// stops playback and choosing another is ignored. Otherwise the sentence is selected and
    /// played. Null and unrecorded sentences are ignored.
    /// </summary>
    public async Task PlaySentenceAsync(VoiceRecordingSentenceView sentence)
    {
        if (sentence is null || !sentence.IsRecorded) return;
        if (IsPlaying)
        {
            if (!ReferenceEquals(CurrentSentence, sentence)) return;
            await StopActivePlaybackWithStatusAsync().ConfigureAwait(false);
            return;
        }

        if (!CanSelectSentence) return;
        CurrentSentence = sentence;
        await StartCurrentPlaybackAsync().ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task StartRecordingAsync()
    {
        // Logs the state of every guard, so a click that does nothing can be traced.
        FeatureLog.Info($"DesktopVoiceRecorderPage start button clicked: CanStartRecording={CanStartRecording}, HasSession={HasSession}, IsRecording={IsRecording}, IsPlaying={IsPlaying}, IsPaused={IsPaused}, CanSelectSentence={CanSelectSentence}, CurrentSentenceNumber={CurrentSentence?.Number ?? -1}.");
        if (!CanStartRecording || CurrentSentence is null) return;
        var startedSentence = CurrentSentence;
        // A paused take keeps its lease and its segments, so "続ける" appends to them.
        _microphoneCaptureLease ??= _microphoneCaptureCoordinator.TryAcquire(MicrophoneCaptureOwnerKind.VoiceRecording, "ボイス収録");
        // The preserve flag is consumed here whatever the outcome, so a failed start after a pause
        // drops the pause's append behaviour.
        if (!_preserveCapturedSegmentsOnNextStart) ClearCapturedSegments();
        _preserveCapturedSegmentsOnNextStart = false;
        var devices = _audioDeviceService.GetCaptureDevices();
        // The device falls back in order: the provider's selected id, then the default device,
        // then the first device, then none, which passes an empty device id.
        var device = devices.FirstOrDefault(item => item.DeviceId == _selectedMicrophoneDeviceIdProvider?.Invoke())
            ?? devices.FirstOrDefault(item => item.IsDefault) ?? devices.FirstOrDefault();
        VoiceCaptureSessionId? sessionId = null;
        // Capture is only attempted when a microphone lease is held. A start failure is logged and
        // leaves `sessionId` null, which the coordinator below treats as not started.
        try
        {
            if (_microphoneCaptureLease is not null)
                sessionId = await _captureService.StartAsync(new VoiceCaptureStartRequest(device?.DeviceId ?? string.Empty, VoiceCapturePurpose.VoiceRecording, VadProfile.VoiceRecording), _shutdownToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            FeatureLog.Warning($"DesktopVoiceRecorderPage capture start failed: {exception.Message}");
        }
        // The outcome depends on whether the started sentence number exists in the session,
        // whether shutdown was requested, and whether capture started. `preservedCaptureSaved` is
        // passed as true and no retry token is given.
        var outcome = VoiceRecordingStartCoordinator.DecideOutcome(
            _session?.Sentences.Any(sentence => sentence.Number == startedSentence.Number) == true,
            cancellationRequested: _shutdownToken.IsCancellationRequested,
            captureStarted: sessionId is not null,
            preservedCaptureSaved: true,
            retryToken: null);
        if (outcome is not VoiceRecordingStartOutcome.Started)
        {
            // On any non-started outcome, a capture that did start is discarded and the lease
            // released, so the microphone is not held without an active take.
            if (sessionId is { } started)
                await _captureService.StopAsync(started, VoiceCaptureStopMode.Discard, CancellationToken.None).ConfigureAwait(false);
            ReleaseMicrophoneCaptureLease();
            await _uiDispatcher.DispatchAsync(() => SetStatus(outcome == VoiceRecordingStartOutcome.Cancelled
                    ? "録音開始を中止しました。"
                    : "この文のフレーズを読み込めませんでした。文章の情報を確認して、もう一度お試しください。", StatusKind.Error))
                .ConfigureAwait(false);
            return;
        }

        // The capture id, sentence number and duration limit are all set before the UI flips to
        // recording. `sessionId` is non-null here because a started outcome requires a started
        // capture.
        _captureSessionId = sessionId;
        _recordingSentenceNumber = startedSentence.Number;
        StartRecordingDurationLimit(sessionId!.Value);
        await _uiDispatcher.DispatchAsync(() =>
        {
            IsRecording = true;
            IsPaused = false;
            // Shows the started sentence's number over the session's total sentence count.
            SetStatus($"録音中です。文 {startedSentence.Number} / {_session?.Sentences.Count}");
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Re-raises the availability properties and the command's `CanExecute` for changes those
    /// properties do not announce themselves.
    /// </summary>
    public void RefreshRecordingAvailability()
    {
        OnPropertyChanged(nameof(RecordingUnavailableMessage));
        OnPropertyChanged(nameof(HasRecordingUnavailableMessage));
        OnPropertyChanged(nameof(CanStartRecording));
        StartRecordingCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Runs under `_captureTransitionGate`, so it cannot interleave with `StopRecordingCoreAsync`.
    /// It reports `AlreadyStopped` when this view model neither owns the microphone nor has a
    /// capture nor is recording. When owning the lease while paused with no capture id, it also
    /// gets `AlreadyStopped`, but still falls through to release the lease and segments.
    /// </summary>
    internal async Task<VoiceCaptureInterruptionResult> InterruptForPrimaryVoiceInputAsync(CancellationToken cancellationToken)
    {
        await _captureTransitionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_microphoneCaptureCoordinator.CurrentState.OwnerKind != MicrophoneCaptureOwnerKind.VoiceRecording
                && _captureSessionId is null && !IsRecording)
            {
                return new VoiceCaptureInterruptionResult(VoiceCaptureInterruptionOutcome.AlreadyStopped);
            }

            var result = _captureSessionId is { } activeSessionId
                ? await _captureService.InterruptAsync(activeSessionId, cancellationToken).ConfigureAwait(false)
                : new VoiceCaptureInterruptionResult(VoiceCaptureInterruptionOutcome.AlreadyStopped);
            // On a warning, the capture id, lease and segments are kept, so the user can retry
            // stopping.
            if (result.HasWarning)
            {
                await _uiDispatcher.DispatchAsync(() => SetStatus(
                        "録音を停止できませんでした。マイクの利用を継続している可能性があるため、もう一度お試しください: " + result.WarningMessage,
                        StatusKind.Error))
                    .ConfigureAwait(false);
                return result;
            }

            // Unlike a pause, everything is dropped, including captured segments and the preserve
            // flag. The current sentence must therefore be recorded again from the start.
            _captureSessionId = null;
            CancelRecordingDurationLimit();
            ReleaseMicrophoneCaptureLease();
            ClearCapturedSegments();
            _recordingSentenceNumber = null;
            _preserveCapturedSegmentsOnNextStart = false;
            await _uiDispatcher.DispatchAsync(() =>
            {
                IsRecording = false;
                IsPaused = false;
                ResetLiveWaveform();
                SetStatus("他の音声入力を優先するため録音を停止しました。現在の文章から再開できます。");
            }).ConfigureAwait(false);
            return result;
        }
        finally
        {
            _captureTransitionGate.Release();
        }
    }

    /// <summary>
    /// Stopping in `Preserve` mode and then setting the flag makes the next start append to the
    /// kept segments. The microphone lease is not released here, so it is reused on resume.
    /// </summary>
    [RelayCommand]
    private async Task PauseRecordingAsync()
    {
        FeatureLog.Warning($"Unity voice recording web ui pause command executed: SessionKey=(hidden), HadSession={_session is not null}, IsRecording={IsRecording}, IsPaused={IsPaused}, CurrentSentencePresent={CurrentSentence is not null}, CurrentSentenceNumber={CurrentSentence?.Number ?? -1}, CurrentSentenceIsRecorded={CurrentSentence?.IsRecorded ?? false}.");
        CancelRecordingDurationLimit();
        await StopActiveCaptureAsync(VoiceCaptureStopMode.Preserve, _shutdownToken).ConfigureAwait(false);
        _preserveCapturedSegmentsOnNextStart = true;
        await _uiDispatcher.DispatchAsync(() =>
        {
            IsRecording = false;
            IsPaused = true;
            ResetLiveWaveform();
            SetStatus("録音を一時停止しました。続けて録音するには「続ける」を押してください。");
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false only for an empty name or failed validation. A non-creatable state returns
    /// true with a status message. A creatable state with no recordings saves the draft, deletes it
    /// and clears the session. A creatable state with recordings validates, saves only the recorded
    /// sentences and refreshes the saved list.
    /// </summary>
    public async Task<bool> SaveAndCloseAsync(string name, string ttsKind, CancellationToken cancellationToken)
    {
        FeatureLog.Info($"DesktopVoiceRecorderPage save/close requested: InputNamePresent={!string.IsNullOrWhiteSpace(name)}, InputTtsKind=(hidden)");
        // Capture is stopped and validation cancelled before the name check, so even a rejected
        // name leaves no capture running.
        await StopActiveCaptureAsync(VoiceCaptureStopMode.Preserve, cancellationToken).ConfigureAwait(false);
        await CancelActiveValidationAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(name))
        {
            await _uiDispatcher.DispatchAsync(() => { SetStatus("再生リストの名前を入力してください。", StatusKind.Error); }).ConfigureAwait(false);
            return false;
        }

        if (CanCreateBasicVoice)
        {
            // The name is sanitized only on the creatable path.
            var safeName = VoiceRecordingSessionStore.SanitizeName(name);
            if (!_session.HasRecordedSentences)
            {
                var draftSession = _session with
                {
                    Name = safeName,
                    TtsKind = ttsKind,
                };
                // The draft is written with the entered name and kind and then deleted by id, so
                // closing leaves no stored session for it.
                await _store.SaveAsync(draftSession, cancellationToken).ConfigureAwait(false);
                await _store.DeleteAsync(draftSession.SessionId, cancellationToken).ConfigureAwait(false);
                _session = null;
                ClearCapturedSegments();
                _recordingSentenceNumber = null;
                _preserveCapturedSegmentsOnNextStart = false;
                FeatureLog.Info($"DesktopVoiceRecorderPage empty new save/close session was discarded: SessionKey=(hidden), DraftTargetSentenceCount={draftSession.TargetSentenceCount}, DraftTtsKind=(hidden).");
                await _uiDispatcher.DispatchAsync(() =>
                {
                    ReplaceSentenceCollection(Array.Empty<VoiceRecordingSentenceView>());
                    CurrentSentence = null;
                    OnPropertyChanged(nameof(HasSession));
                    OnPropertyChanged(nameof(SessionName));
                    OnPropertyChanged(nameof(SessionTtsKind));
                    OnPropertyChanged(nameof(HasRecordedSentences));
                    OnPropertyChanged(nameof(CanSelectSavedSession));
                    NotifyRecordingProgressChanged(); OnPropertyChanged(nameof(CanCreateBasicVoice));
                    OnPropertyChanged(nameof(CanCreateExtendedVoice));
                    OnPropertyChanged(nameof(CanCreateRecordingVoice));
                    OnPropertyChanged(nameof(CanAddExtendedSentences));
                    OnPropertyChanged(nameof(CloseDialogTitle));
                    OnPropertyChanged(nameof(CloseDialogMessage));
                    OnPropertyChanged(nameof(CloseDiscardButtonLabel));
                    OnPropertyChanged(nameof(CloseSaveButtonLabel));
                    SetStatus("収録がないため保存しませんでした。");
                    FeatureLog.Info("DesktopVoiceRecorderPage save/close completed without saving an empty recording session.");
                }).ConfigureAwait(false);
                return true;
            }
            // Only recorded sentences are kept, so 7 recorded out of 10 saves 7 entries.
            // `ExtendedAllRecorded` is true only when the first `BasicSentenceCount` entries are
            // all recorded. The copy is built before validation but saved only after it passes.
            var session = _session with { Name = safeName, TtsKind = ttsKind, BasicAndSupplementCompleted = true, ExtendedAllRecorded = _session.Sentences.Take(VoiceRecordingCorpus.BasicSentenceCount).All(sentence => sentence.IsRecorded), Sentences = _session.Sentences.Where(sentence => sentence.IsRecorded).ToArray() };
            // The same argument as `ValidateAllRecordingsAsync`. On failure, neither the store nor
            // `_session` has been changed.
            var validation = await ValidateRecordingsAsync(true, cancellationToken).ConfigureAwait(false);
            if (!validation) return false;
            FeatureLog.Info("DesktopVoiceRecorderPage proceeds after passed or locked-skipped validation.");
            await _store.SaveAsync(session, cancellationToken).ConfigureAwait(false);
            _session = session;
            await _uiDispatcher.DispatchAsync(() => { OnPropertyChanged(nameof(HasSession)); OnPropertyChanged(nameof(SessionName)); OnPropertyChanged(nameof(SessionTtsKind)); OnPropertyChanged(nameof(HasRecordedSentences)); OnPropertyChanged(nameof(CanSelectSavedSession)); NotifyRecordingProgressChanged(); OnPropertyChanged(nameof(CanCreateBasicVoice)); OnPropertyChanged(nameof(CanCreateExtendedVoice)); OnPropertyChanged(nameof(CanCreateRecordingVoice)); SetStatus("変更を保存し、ローカルAI検証を通過しました。"); }).ConfigureAwait(false);
            // Refreshed after the save, so the list reflects the new name and sentence count.
            await RefreshSavedSessionsAsync(cancellationToken).ConfigureAwait(false);
            FeatureLog.Info($"DesktopVoiceRecorderPage save/close completed: SessionKey=(hidden), SavedSentenceCount={session.Sentences.Count}, SavedTtsKind=(hidden).");
            return true;
        }
        FeatureLog.Info("DesktopVoiceRecorderPage save/close completed without creatable recording.");
        await _uiDispatcher.DispatchAsync(() => SetStatus("作成可能な収録状態ではないため、保存するデータがありません。")).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Sets the status message and reports true.
    /// </summary>
    public async Task<bool> SuspendForCloseConfirmationAsync(CancellationToken cancellationToken)
    {
        await _uiDispatcher.DispatchAsync(() => SetStatus("別名保存を待機しています。マイク監視と再生を停止しました。")).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Ignored while recording and serialized with `PrepareAsync` by `_prepareGate`. A resumed
    /// edit's checkpoint is committed before `_session` is replaced, so the edit is kept. The new
    /// session starts with the basic sentence count.
    /// </summary>
    public async Task StartNewSessionAsync(string name, string ttsKind, CancellationToken cancellationToken)
    {
        if (IsRecording) return;
        await _prepareGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_session is not null && IsResumedSession)
                await _store.CommitEditCheckpointAsync(_session.SessionId, cancellationToken).ConfigureAwait(false);
            _session = await _store.CreateAsync(name, ttsKind, VoiceRecordingCorpus.BasicSentenceCount, cancellationToken).ConfigureAwait(false);
            await _uiDispatcher.DispatchAsync(() => { IsResumedSession = false; IsPaused = false; }).ConfigureAwait(false);
            await RebuildViewsAsync(cancellationToken).ConfigureAwait(false);
            await RefreshSavedSessionsAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _prepareGate.Release();
        }
    }

    /// <summary>
    /// On success the session and its capture state are cleared. If the delete fails, the
    /// checkpoint release is attempted, the original exception is rethrown, and `_session` is left
    /// as it was.
    /// </summary>
    public async Task DeleteLocalSessionAsync(CancellationToken cancellationToken)
    {
        await CancelActiveValidationAsync(cancellationToken).ConfigureAwait(false);
        if (_session is null) return;
        var sessionId = _session.SessionId;
        try
        {
            await _store.DeleteAsync(sessionId, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            try
            {
                // `CancellationToken.None` lets the release run even when the caller's token is
                // what made the delete fail.
                await _store.ReleaseEditCheckpointAsync(sessionId, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // Preserve the original close/delete failure if checkpoint release also fails.
            }
            throw;
        }
        _session = null;
        ClearCapturedSegments();
        _recordingSentenceNumber = null;
        _preserveCapturedSegmentsOnNextStart = false;
        await _uiDispatcher.DispatchAsync(() => IsResumedSession = false).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs detached from any dialog operation, so it uses no token. Failures become a status
    /// message instead of an exception, so awaiting the stored task does not throw from here.
    /// </summary>
    private async Task ReleaseDetachedEditCheckpointAsync(Guid sessionId)
    {
        try
        {
            await _store.ReleaseEditCheckpointAsync(sessionId, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            await _uiDispatcher.DispatchAsync(() => SetStatus("録音編集ロックの解除に失敗しました: " + exception.Message, StatusKind.Error)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A resumed edit is rolled back to its checkpoint, while a new session is deleted. A store
    /// failure propagates before any state is cleared.
    /// </summary>
    public async Task DiscardCurrentSessionAsync(CancellationToken cancellationToken)
    {
        await CancelActiveValidationAsync(cancellationToken).ConfigureAwait(false);
        if (_session is null) return;
        if (IsResumedSession)
            await _store.RollbackEditCheckpointAsync(_session.SessionId, cancellationToken).ConfigureAwait(false);
        else
            await _store.DeleteAsync(_session.SessionId, cancellationToken).ConfigureAwait(false);
        _session = null;
        ClearCapturedSegments();
        _recordingSentenceNumber = null;
        _preserveCapturedSegmentsOnNextStart = false;
        await _uiDispatcher.DispatchAsync(() =>
        {
            IsPaused = false;
            IsResumedSession = false;
            ReplaceSentenceCollection(Array.Empty<VoiceRecordingSentenceView>());
            CurrentSentence = null;
            OnPropertyChanged(nameof(HasSession));
            OnPropertyChanged(nameof(SessionName));
            OnPropertyChanged(nameof(SessionTtsKind));
            OnPropertyChanged(nameof(HasRecordedSentences));
            OnPropertyChanged(nameof(CanSelectSavedSession));
            NotifyRecordingProgressChanged(); OnPropertyChanged(nameof(CanCreateBasicVoice));
            OnPropertyChanged(nameof(CanCreateExtendedVoice));
            OnPropertyChanged(nameof(CanCreateRecordingVoice));
            OnPropertyChanged(nameof(CanAddExtendedSentences));
            OnPropertyChanged(nameof(CloseDialogTitle));
            OnPropertyChanged(nameof(CloseDialogMessage));
            OnPropertyChanged(nameof(CloseDiscardButtonLabel));
            OnPropertyChanged(nameof(CloseSaveButtonLabel));
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancellation ends silently. Other failures, including those from the save step, are shown in
    /// the status.
    /// </summary>
    [RelayCommand]
    private async Task StopRecordingAsync()
    {
        try
        {
            await StopRecordingCoreAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await _uiDispatcher.DispatchAsync(() => SetStatus("録音を保存できませんでした: " + exception.Message, StatusKind.Error)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The gate covers only the stop itself: the recording check, finalizing the capture, releasing
    /// the lease and taking the sentence number. The session and number are copied into locals so
    /// the slower save can run after the gate is released without blocking an interruption.
    /// </summary>
    private async Task StopRecordingCoreAsync()
    {
        VoiceRecordingSessionState? session = null;
        int? recordingSentenceNumber = null;
        await _captureTransitionGate.WaitAsync(_shutdownToken).ConfigureAwait(false);
        try
        {
            // Covers a take already ended, for example by `InterruptForPrimaryVoiceInputAsync`.
            if (!IsRecording)
            {
                return;
            }
            session = _session;
            if (session is null)
            {
                await _uiDispatcher.DispatchAsync(() => SetStatus("収録セッションが見つかりません。もう一度お試しください。", StatusKind.Error)).ConfigureAwait(false);
                return;
            }

            // `Finalize`, unlike the `Preserve` used by pause and close, ends the take.
            await StopActiveCaptureAsync(VoiceCaptureStopMode.Finalize, _shutdownToken).ConfigureAwait(false);
            ReleaseMicrophoneCaptureLease();
            await _uiDispatcher.DispatchAsync(() => IsRecording = false).ConfigureAwait(false);

            // The number is taken and cleared together, so it belongs only to this take.
            recordingSentenceNumber = _recordingSentenceNumber;
            _recordingSentenceNumber = null;
            if (recordingSentenceNumber is null)
            {
                await _uiDispatcher.DispatchAsync(() => SetStatus("録音対象を確認できませんでした。もう一度お試しください。", StatusKind.Error)).ConfigureAwait(false);
                return;
            }
        }
        finally
        {
            _captureTransitionGate.Release();
        }

        // Reached only when neither early return ran, so `session` and the number are non-null.
        await SaveCapturedRecordingAsync(session, recordingSentenceNumber.Value, _shutdownToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false without a further status when `RecordAsync` reports false, and on exceptions,
    /// which are logged and shown. After a successful record, the session is reloaded from the
    /// store. If the reload returns null, the success status is still shown but `_session` and the
    /// list keep their old contents.
    /// </summary>
    private async Task<bool> SaveCapturedRecordingAsync(
        VoiceRecordingSessionState session,
        int recordingSentenceNumber,
        CancellationToken cancellationToken)
    {
        try
        {

            if (!await RecordAsync(recordingSentenceNumber, session, cancellationToken).ConfigureAwait(false)) return false;
            FeatureLog.Info("録音保存処理完了 SessionKey={}, Number={}.", session.SessionId, recordingSentenceNumber);
            var updated = await _store.LoadAsync(session.SessionId, cancellationToken).ConfigureAwait(false);
            await _uiDispatcher.DispatchAsync(() =>
            {
                if (updated is not null)
                {
                    _session = updated;
                    ReplaceSentenceCollection(BuildSentences(updated));
                    // Reselects by number in the rebuilt list so the saved sentence stays
                    // selected. This is null if the number is absent.
                    CurrentSentence = Sentences.FirstOrDefault(sentence => sentence.Number == recordingSentenceNumber);
                    StartRecordingCommand.NotifyCanExecuteChanged();
                    OnPropertyChanged(nameof(HasSession));
                    OnPropertyChanged(nameof(SessionName));
                    OnPropertyChanged(nameof(SessionTtsKind));
                    OnPropertyChanged(nameof(HasRecordedSentences));
                    OnPropertyChanged(nameof(CanSelectSavedSession));
                    NotifyRecordingProgressChanged(); OnPropertyChanged(nameof(CanCreateBasicVoice));
                    OnPropertyChanged(nameof(CanCreateExtendedVoice));
                    OnPropertyChanged(nameof(CanCreateRecordingVoice));
                    OnPropertyChanged(nameof(CanAddExtendedSentences));
                    SetStatus("文 " + recordingSentenceNumber + " を保存しました。文を選び直すと再度録音できます。");
                    FeatureLog.Info("録音保存UI反映完了 Number={}.", recordingSentenceNumber);
                }
                else
                {
                    FeatureLog.Info("録音保存UI反映スキップ Number={}, Reason=LoadAsyncReturnedNull.", recordingSentenceNumber);
                    SetStatus("文 " + recordingSentenceNumber + " を保存しました。文を選び直すと再度録音できます。");
                }
            }).ConfigureAwait(false);
            // Raised after the dispatched UI update has completed, including when the reload
            // returned null.
            RecordingSaved?.Invoke(recordingSentenceNumber);
            return true;
        }
        catch (Exception exception)
        {
#pragma warning disable CS0618
            FeatureLog.Error(exception, "録音保存処理例外 SessionKey={}, Number={}.", session.SessionId, recordingSentenceNumber);
#pragma warning restore CS0618
            await _uiDispatcher.DispatchAsync(() => SetStatus("録音を保存できませんでした: " + exception.Message, StatusKind.Error)).ConfigureAwait(false);
            return false;
        }
    }

    /// <summary>
    /// Passes true, the same argument `SaveAndCloseAsync` uses before saving.
    /// </summary>
    public Task<bool> ValidateAllRecordingsAsync(CancellationToken cancellationToken) => ValidateRecordingsAsync(true, cancellationToken);

    /// <summary>
    /// Passes false; `ValidateRecordingsAsync` decides what that selects.
    /// </summary>
    public Task<bool> ValidateRecordedSentencesAsync(CancellationToken cancellationToken) => ValidateRecordingsAsync(false, cancellationToken);
}
