/*
 * Validates, trims, plays back and reviews the recorded sentence audio of a voice-recording
 * session, and keeps the stored session and the on-screen sentence views in step. Validation
 * hashes each sentence's WAV bytes and reuses a stored result when the hash and the validation
 * service version both match; otherwise it calls the service, saves the result through the store
 * and then applies it to the view. `_session` is replaced only after a save succeeds, and view
 * properties and change notifications are set inside `_uiDispatcher.DispatchAsync`. Each
 * `BeginActiveValidation` call is paired with `CompleteActiveValidation` and a reset of
 * `IsValidating` in a finally block.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public sealed partial class VoiceRecordingViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Walks the sentences in view order and stops at the first one that fails, needs tail review
    /// or cannot be read, focusing it and returning false. It returns true only when every sentence
    /// it checked passed. When `requireCompleteSet` is false, unrecorded sentences are skipped;
    /// when it is true, an unrecorded sentence ends the run. Cancellation escapes as
    /// `OperationCanceledException` after the finally block runs.
    /// </summary>
    private async Task<bool> ValidateRecordingsAsync(bool requireCompleteSet, CancellationToken cancellationToken)
    {
        // `&&` binds tighter than `||`, so this returns false when there is no session, or when a
        // complete set is required but missing.
        if (_session is null || requireCompleteSet && !HasCompleteRecordingSet) return false;
        // The token returned here is the one checked and passed on for the rest of the run; the
        // finally block's `CompleteActiveValidation` is its pair.
        var validationToken = BeginActiveValidation(cancellationToken);
        try
        {
            await _uiDispatcher.DispatchAsync(() =>
            {
                IsValidating = true;
                SetStatus("収録した音声を確認しています…", StatusKind.Information);
            }).ConfigureAwait(false);
            foreach (var sentence in Sentences)
            {
                // Checked once per sentence, so cancellation takes effect between sentences as
                // well as inside the service call.
                validationToken.ThrowIfCancellationRequested();
                if (!sentence.IsRecorded)
                {
                    if (!requireCompleteSet) continue;
                    return false;
                }

                byte[] wav;
                string currentHash;
                try
                {
                    // A read failure is stored as Rejected with reason "invalid_wav" and an empty
                    // hash, so the cached-result shortcut below can never match that entry.
                    wav = sentence.ReadWav();
                }
                catch (Exception exception) when (exception is IOException or InvalidOperationException)
                {
                    await MarkValidationAsync(sentence, new VoiceRecordingValidationResult(
                        VoiceRecordingValidationOutcome.Rejected,
                        "invalid_wav",
                        string.Empty,
                        _validationService.Version), validationToken).ConfigureAwait(false);
                    await FocusValidationFailureAsync(
                        sentence,
                        "録音ファイルを読み込めません。録り直してください。").ConfigureAwait(false);
                    return false;
                }
                // Lowercase hex of the SHA-256 digest of the whole WAV file: 32 bytes become 64
                // characters. The comparison is ordinal, so a stored hash in another case or
                // format never matches.
                currentHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(wav)).ToLowerInvariant();
                // A stored result is reused only when both the audio hash and the service version
                // match. A new service version forces revalidation even of unchanged audio.
                if (string.Equals(sentence.ValidationAudioHash, currentHash, StringComparison.Ordinal)
                    && string.Equals(sentence.ValidationVersion, _validationService.Version, StringComparison.Ordinal))
                {
                    // A cached Passed result skips the service call, but a pending tail review
                    // still stops the run here.
                    if (sentence.ValidationState == VoiceRecordingValidationState.Passed)
                    {
                        if (!sentence.IsTailReviewPending) continue;
                        await FocusTailReviewAsync(sentence).ConfigureAwait(false);
                        return false;
                    }
                    if (sentence.ValidationState == VoiceRecordingValidationState.Rejected)
                    {
                        // A cached rejection with no reason code is reported as "text_mismatch".
                        // Cached states other than Passed or Rejected fall through to a fresh
                        // service call.
                        await FocusValidationFailureAsync(
                            sentence,
                            GetValidationFailureMessage(sentence.ValidationReasonCode ?? "text_mismatch")).ConfigureAwait(false);
                        return false;
                    }
                }

                var result = await _validationService.ValidateAsync(
                    wav,
                    sentence.Text,
                    sentence.Reading,
                    validationToken).ConfigureAwait(false);
                // The result is saved whatever its outcome, before the outcome is checked, so
                // failures are recorded too.
                await MarkValidationAsync(sentence, result, validationToken).ConfigureAwait(false);
                if (result.Outcome != VoiceRecordingValidationOutcome.Passed)
                {
                    // Unavailable gets a fixed service message that says the recordings are kept;
                    // every other failure is worded from its reason code.
                    var message = result.Outcome == VoiceRecordingValidationOutcome.Unavailable
                        ? "音声確認サービスを利用できないため作成できません。録音データは保持されています。通信状態を確認して再試行してください。"
                        : GetValidationFailureMessage(result.ReasonCode);
                    await FocusValidationFailureAsync(sentence, message).ConfigureAwait(false);
                    return false;
                }
                // Even a fresh pass stops the run while the sentence still has a tail review
                // pending.
                if (sentence.IsTailReviewPending)
                {
                    await FocusTailReviewAsync(sentence).ConfigureAwait(false);
                    return false;
                }
            }
            await _uiDispatcher.DispatchAsync(() => SetStatus("すべての録音内容を確認しました。")).ConfigureAwait(false);
            return true;
        }
        finally
        {
            // Runs on success, early return and exception, including cancellation, so the
            // validation state and `IsValidating` are always cleared.
            CompleteActiveValidation();
            await _uiDispatcher.DispatchAsync(() => IsValidating = false).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Rebuilds the whole session from the current views, overwriting only the validation fields of
    /// the sentence with the same number. It saves before assigning `_session`, so a failed save
    /// leaves both `_session` and the view unchanged.
    /// </summary>
    private async Task MarkValidationAsync(
        VoiceRecordingSentenceView sentence,
        VoiceRecordingValidationResult validation,
        CancellationToken cancellationToken)
    {
        if (_session is null) return;
        var updatedSession = _session with
        {
            Sentences = Sentences.Select(item => item.Number == sentence.Number
                ? item.ToState() with
                {
                    ValidationState = validation.PersistentState,
                    ValidationReasonCode = validation.ReasonCode,
                    ValidationAudioHash = validation.AudioHash,
                    ValidationVersion = validation.ValidationVersion,
                }
                : item.ToState()).ToArray(),
            UpdatedAt = DateTimeOffset.UtcNow,
        };
        await _store.SaveAsync(updatedSession, cancellationToken).ConfigureAwait(false);
        _session = updatedSession;
        await _uiDispatcher.DispatchAsync(() =>
        {
            // The view and the Can* flags are updated only after the store save has succeeded.
            sentence.ApplyValidation(validation);
            OnPropertyChanged(nameof(CanCreateBasicVoice));
            OnPropertyChanged(nameof(CanCreateExtendedVoice));
            OnPropertyChanged(nameof(CanCreateRecordingVoice));
            OnPropertyChanged(nameof(CanAddExtendedSentences));
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Selects the sentence, asks the view to scroll to it and shows an error. The sentence number
    /// is attached to the status only when the view reports the sentence as rejected.
    /// </summary>
    private Task FocusValidationFailureAsync(VoiceRecordingSentenceView sentence, string message)
        => _uiDispatcher.DispatchAsync(() =>
        {
            CurrentSentence = sentence;
            ScrollToSentenceRequested?.Invoke(sentence);
            SetStatus(
                message,
                StatusKind.Error,
                sentence.IsValidationRejected ? sentence.Number : null);
        });

    /// <summary>
    /// Same focusing as a validation failure, but shown as a warning with no sentence number
    /// attached.
    /// </summary>
    private Task FocusTailReviewAsync(VoiceRecordingSentenceView sentence)
        => _uiDispatcher.DispatchAsync(() =>
        {
            CurrentSentence = sentence;
            ScrollToSentenceRequested?.Invoke(sentence);
            SetStatus("末尾に短い音を検出しました。最後まで再生し、問題があれば録り直してください。", StatusKind.Warning);
        });

    /// <summary>
    /// Concurrent executions are allowed so that a second press while playback is running acts as
    /// stop: if an active playback was cancelled, nothing new starts.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task PlayCurrentAsync()
    {
        if (await StopActivePlaybackWithStatusAsync().ConfigureAwait(false)) return;
        await StartCurrentPlaybackAsync().ConfigureAwait(false);
    }

    private async Task StartCurrentPlaybackAsync()
    {
        // Cancellation ends silently; any other failure is shown as an error status instead of
        // propagating out of the command.
        try
        {
            await ConfirmTailReviewCompletionAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception exception)
        {
            await _uiDispatcher.DispatchAsync(() => SetStatus("録音を再生できませんでした: " + exception.Message, StatusKind.Error)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Marks one sentence as reviewed. The session is captured once so the save is built from one
    /// snapshot. It returns true only when the save succeeded and the same session is still loaded.
    /// </summary>
    private async Task<bool> PersistTailReviewCompletionAsync(
        VoiceRecordingSentenceView sentence,
        CancellationToken cancellationToken)
    {
        var session = _session;
        if (session is null) return false;
        var updatedSession = session with
        {
            Sentences = Sentences.Select(item => item.Number == sentence.Number
                ? item.ToState() with { IsReviewed = true }
                : item.ToState()).ToArray(),
            UpdatedAt = DateTimeOffset.UtcNow,
        };
        try
        {
            await _store.SaveAsync(updatedSession, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception exception)
        {
            await _uiDispatcher.DispatchAsync(() => SetStatus("録音は再生しましたが、確認状態を保存できませんでした: " + exception.Message, StatusKind.Error)).ConfigureAwait(false);
            return false;
        }
        // If another session was loaded during the save, the saved data is not applied to
        // `_session` or the views, and false is returned.
        if (_session is null || _session.SessionId != session.SessionId) return false;
        _session = updatedSession;
        await _uiDispatcher.DispatchAsync(() =>
        {
            sentence.IsReviewed = true;
            OnPropertyChanged(nameof(CanCreateBasicVoice));
            OnPropertyChanged(nameof(CanCreateExtendedVoice));
            OnPropertyChanged(nameof(CanCreateRecordingVoice));
        }).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Returns true only when a playback was active and has been stopped; a stopped status is shown
    /// only in that case.
    /// </summary>
    private async Task<bool> StopActivePlaybackWithStatusAsync()
    {
        if (!await CancelActivePlaybackAsync(CancellationToken.None).ConfigureAwait(false)) return false;
        await _uiDispatcher.DispatchAsync(() => SetStatus("録音の再生を停止しました。")).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The cancel happens under `_playbackGate`, but the wait happens outside it because C# does
    /// not allow `await` inside a `lock` block. It returns true whenever a cancellation source
    /// existed, even with no completion task to wait for.
    /// </summary>
    private async Task<bool> CancelActivePlaybackAsync(CancellationToken cancellationToken)
    {
        Task? completion;
        lock (_playbackGate)
        {
            if (_activePlaybackCancellation is null) return false;
            _activePlaybackCancellation.Cancel();
            completion = _activePlaybackCompletion?.Task;
        }
        // With `CancellationToken.None` this waits until the playback task finishes; a cancelled
        // token abandons the wait by throwing.
        if (completion is not null)
            await completion.WaitAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    [RelayCommand]
    private async Task TrimCurrentAsync()
    {
        // Cancellation ends silently; other errors are reported with a message that the original
        // recording was kept.
        try
        {
            await TrimCurrentCoreAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception exception)
        {
            await _uiDispatcher.DispatchAsync(() => SetStatus("前後の無音カットを適用できなかったため、元の録音を維持しました: " + exception.Message, StatusKind.Error)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Cuts leading and trailing silence from the current sentence and validates the trimmed audio.
    /// It saves the result only when validation passes, so the original WAV stays in place on every
    /// other path.
    /// </summary>
    private async Task TrimCurrentCoreAsync()
    {
        var session = _session;
        var sentence = CurrentSentence;
        // Session and sentence are captured before any await so that the later writes target the
        // sentence that was current when the trim started.
        if (session is null || !CanUseCurrentSentenceAudio || sentence is null) return;
        var audio = Pcm16WavAudio.FromWav(sentence.ReadWav());
        // Audio with no samples is left alone without any status message.
        if (audio.MonoSamples.Length == 0) return;
        var range = ResolveEdgeTrimRange(audio.MonoSamples, audio.SampleRate);
        // A null range means no voice was found, so nothing is trimmed.
        if (range is null)
        {
            await _uiDispatcher.DispatchAsync(() => SetStatus("音声を検出できませんでした。", StatusKind.Error)).ConfigureAwait(false);
            return;
        }
        var (start, end) = range.Value;
        // A range covering the whole buffer means there is nothing to cut. For 48000 samples, (0,
        // 48000) stops here, while (2400, 45600) keeps 43200 samples.
        if (start == 0 && end == audio.MonoSamples.Length)
        {
            await _uiDispatcher.DispatchAsync(() => SetStatus("前後にカットできる無音はありません。")).ConfigureAwait(false);
            return;
        }
        // The end index is exclusive in the range slice.
        var trimmedSamples = audio.MonoSamples[start..end];
        var wav = Pcm16WavAudio.ToMonoWav(trimmedSamples, audio.SampleRate);
        // This validation is tied to `_shutdownToken` rather than to any caller token.
        var validationToken = BeginActiveValidation(_shutdownToken);
        try
        {
            await _uiDispatcher.DispatchAsync(() =>
            {
                IsValidating = true;
                SetStatus("カット後の録音内容を確認しています…");
            }).ConfigureAwait(false);
            var validation = await _validationService.ValidateAsync(
                wav,
                sentence.Text,
                sentence.Reading,
                validationToken).ConfigureAwait(false);
            // A failed or unavailable check leaves the original recording untouched, and the
            // message says so for each case.
            if (validation.Outcome != VoiceRecordingValidationOutcome.Passed)
            {
                var message = validation.Outcome == VoiceRecordingValidationOutcome.Unavailable
                    ? "通信の問題でカット後の音声を確認できなかったため、カットは適用せず元の録音を維持しました。通信状態を確認して、後でもう一度お試しください。"
                    : "カット後の音声が確認基準を満たさなかったため、カットは適用せず元の録音を維持しました。元の録音を録り直す必要はありません。";
                await _uiDispatcher.DispatchAsync(() => SetStatus(message, StatusKind.Error)).ConfigureAwait(false);
                return;
            }

            var sentenceNumber = sentence.Number;
            // The number is padded to two digits, so sentence 7 is written as "sentence-07.wav".
            var path = Path.Combine(_store.GetSessionDirectory(session.SessionId), $"sentence-{sentenceNumber:00}.wav");
            // The duration is read back from the rebuilt WAV so that it matches the trimmed audio.
            var durationMs = Pcm16WavAudio.FromWav(wav).DurationMs;
            // Trimming resets `IsReviewed` to false, stores the trimmed audio's validation fields
            // and recomputes the corpus key from the sentence state.
            var updatedSession = session with
            {
                Sentences = Sentences.Select(item => item.Number == sentenceNumber
                    ? item.ToState() with
                    {
                        WavPath = path,
                        DurationMs = durationMs,
                        IsReviewed = false,
                        ValidationState = validation.PersistentState,
                        ValidationReasonCode = validation.ReasonCode,
                        ValidationAudioHash = validation.AudioHash,
                        ValidationVersion = validation.ValidationVersion,
                        RecordingCorpusKey = VoiceRecordingCorpus.GetSentenceKey(item.ToState()),
                    }
                    : item.ToState()).ToArray(),
                UpdatedAt = DateTimeOffset.UtcNow,
            };
            await _store.SaveRecordingAsync(updatedSession, sentenceNumber, wav, validationToken)
                .ConfigureAwait(false);
            await _uiDispatcher.DispatchAsync(() =>
            {
                // If the session changed during the await, the view is left alone. The file and
                // store were still updated.
                if (_session is null || _session.SessionId != session.SessionId)
                {
                    return;
                }
                // The view is updated only when the session is unchanged, and `_session` is
                // replaced after the view so that both move together.
                sentence.ApplyRecording(path, durationMs, false, validation);
                OnPropertyChanged(nameof(IsCurrentSentenceRecorded));
                OnPropertyChanged(nameof(CanUseCurrentSentenceAudio));
                OnPropertyChanged(nameof(CurrentSentenceLabel));
                // _session is replaced only here, after the save succeeded and the session still
                // matches.
                _session = updatedSession;
                OnPropertyChanged(nameof(CanCreateBasicVoice));
                OnPropertyChanged(nameof(CanCreateExtendedVoice));
                OnPropertyChanged(nameof(CanCreateRecordingVoice));
                OnPropertyChanged(nameof(CanAddExtendedSentences));
                // The tail-review check runs on the updated view, so a trim that still ends in a
                // short sound produces a warning instead of a success message.
                if (sentence.IsTailReviewPending) SetStatus("末尾に短い音を検出しました。最後まで再生し、問題があれば録り直してください。", StatusKind.Warning);
                else SetStatus("前後の無音をカットし、録音内容を確認しました。");
            }).ConfigureAwait(false);
        }
        finally
        {
            CompleteActiveValidation();
            await _uiDispatcher.DispatchAsync(() => IsValidating = false).ConfigureAwait(false);
        }
    }

    [RelayCommand]
    private void SelectSentence(VoiceRecordingSentenceView? sentence)
    {
        // Selection is ignored while recording is in progress and for a null argument.
        if (IsRecording || sentence is null) return;
        CurrentSentence = sentence;
        SetStatus(
            BuildSentenceSelectionStatusText(sentence),
            StatusKind.Information);
    }

    /// <summary>
    /// Throws when no session exists. It copies the current view states back into `_session` before
    /// zipping, so changes held only in the views are included.
    /// </summary>
    public async Task<string> BuildZipAsync(CancellationToken cancellationToken)
    {
        if (_session is null) throw new InvalidOperationException("収録セッションが開始されていません。");
        _session = _session with { Sentences = Sentences.Select(item => item.ToState()).ToArray() };
        return await _zipBuilder.BuildAsync(_session, _store, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The store returns the updated session, which replaces `_session`. Without a session this
    /// does nothing.
    /// </summary>
    public async Task UpdateMetadataAsync(string name, string ttsKind, CancellationToken cancellationToken)
    {
        if (_session is null) return;
        var updated = await _store.UpdateMetadataAsync(_session, name, ttsKind, cancellationToken).ConfigureAwait(false);
        _session = updated;
    }

    /// <summary>
    /// Requires `_session` to be set. It removes duplicate numbers, keeping the first occurrence,
    /// and sorts by number: states 3, 1, 3, 2 become 1, 2, 3.
    /// </summary>
    private async Task RebuildViewsAsync(CancellationToken cancellationToken)
    {
        var currentNumber = CurrentSentence?.Number;
        var normalizedStates = _session.Sentences
            .GroupBy(item => item.Number)
            .Select(group => group.First())
            .OrderBy(item => item.Number)
            .ToArray();
        _session = _session with { Sentences = normalizedStates };
        // The dialog version is read before dispatching; if it changes in the meantime, the view
        // rebuild is skipped even though `_session` was already normalized.
        var dialogVersion = Volatile.Read(ref _dialogVersion);
        await _uiDispatcher.DispatchAsync(() =>
        {
            if (dialogVersion != Volatile.Read(ref _dialogVersion)) return;
            ReplaceSentenceCollection(normalizedStates.Select(state => new VoiceRecordingSentenceView(state)));
            // The previous selection is restored by number; failing that, the first unrecorded
            // sentence is chosen, then the first sentence, and null when the list is empty.
            CurrentSentence = currentNumber is null
                ? null
                : _sentences.FirstOrDefault(item => item.Number == currentNumber.Value);
            if (CurrentSentence is null)
            {
                var firstUnrecorded = _sentences.FirstOrDefault(item => !item.IsRecorded) ?? _sentences.FirstOrDefault();
                CurrentSentence = firstUnrecorded;
            }
            if (CurrentSentence is not null) SetStatus(BuildSentenceSelectionStatusText(CurrentSentence));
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
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// One view per stored sentence, in the stored order.
    /// </summary>
    private static IEnumerable<VoiceRecordingSentenceView> BuildSentences(VoiceRecordingSessionState session) =>
        session.Sentences.Select(state => new VoiceRecordingSentenceView(state)).ToArray();

    /// <summary>
    /// Builds the selection message from the sentence's recorded state, with the number padded to
    /// two digits.
    /// </summary>
    private static string BuildSentenceSelectionStatusText(VoiceRecordingSentenceView? sentence)
    {
        if (sentence is null) return "収録する文章を選択してください。";
        if (!sentence.IsRecorded)
            return $"{sentence.Number:00}番を選択しました。録音開始を押してください。";
        return $"{sentence.Number:00}番を選択しました。再生して確認するか、録り直してください。";
    }

    /// <summary>
    /// A pass counts only if the sentence is recorded, the stored version equals the service's
    /// current version and a non-blank hash is stored. The hash is not compared with the audio
    /// here.
    /// </summary>
    private bool HasCurrentPassedValidation(VoiceRecordingSentenceView sentence)
        => sentence.IsRecorded
        && sentence.ValidationState == VoiceRecordingValidationState.Passed
        && string.Equals(sentence.ValidationVersion, _validationService.Version, StringComparison.Ordinal)
        && !string.IsNullOrWhiteSpace(sentence.ValidationAudioHash);

    /// <summary>
    /// Also requires that no tail review is pending.
    /// </summary>
    private bool IsCurrentValidationPassed(VoiceRecordingSentenceView sentence)
        => HasCurrentPassedValidation(sentence) && !sentence.IsTailReviewPending;

    /// <summary>
    /// Reason codes are matched exactly. "length_mismatch" and "text_mismatch" share one message,
    /// and any other code gets the generic retry message.
    /// </summary>
    internal static string GetValidationFailureMessage(string reasonCode) => reasonCode switch
    {
        "invalid_wav" => "録音データを確認できませんでした。もう一度録音してください。",
        "too_short" => "録音が短すぎます。表示された文章を最後まで読み上げてください。",
        "too_quiet" => "音量が小さすぎます。マイクへ少し近づいてもう一度お試しください。",
        "clipped" => "音割れしています。マイクから少し離れてもう一度お試しください。",
        "empty_transcript" => "音声を認識できませんでした。表示された文章を読み上げてください。",
        "low_confidence" => "音声を明瞭に認識できませんでした。もう一度お試しください。",
        "length_mismatch" or "text_mismatch" => "表示された文章と一致しない可能性があります。文章を確認してもう一度お試しください。",
        _ => "録音内容を確認できませんでした。もう一度お試しください。",
    };

    /// <summary>
    /// Stores the kind and sentence number, and raises the dependent change notifications only when
    /// each of them actually changed.
    /// </summary>
    private void SetStatus(
        string text,
        StatusKind kind = StatusKind.Information,
        int? sentenceNumber = null)
    {
        var kindChanged = _statusKind != kind;
        var sentenceChanged = _statusSentenceNumber != sentenceNumber;
        _statusKind = kind;
        _statusSentenceNumber = sentenceNumber;
        StatusText = text;
        if (kindChanged)
        {
            OnPropertyChanged(nameof(IsStatusError));
            OnPropertyChanged(nameof(IsStatusWarning));
        }
        if (sentenceChanged) OnPropertyChanged(nameof(ShouldShowReviewStatusText));
    }

    internal void SetErrorStatus(string text) => SetStatus(text, StatusKind.Error);

    /// <summary>
    /// Swaps in a new collection and a new read-only wrapper instead of editing the list in place,
    /// so code still holding the old instance keeps the old items. One `Sentences` notification
    /// announces the change.
    /// </summary>
    private void ReplaceSentenceCollection(IEnumerable<VoiceRecordingSentenceView> items)
    {
        _sentences = new ObservableCollection<VoiceRecordingSentenceView>(items);
        _sentencesView = new ReadOnlyObservableCollection<VoiceRecordingSentenceView>(_sentences);
        OnPropertyChanged(nameof(Sentences));
    }

    private void NotifyRecordingProgressChanged()
    {
        OnPropertyChanged(nameof(RecordedSentenceCount));
        OnPropertyChanged(nameof(TargetSentenceCount));
        OnPropertyChanged(nameof(ProgressLabel));
        OnPropertyChanged(nameof(RemainingSentenceCount));
        OnPropertyChanged(nameof(RecordingProgressSummary));
        OnPropertyChanged(nameof(RemainingToCreateLabel));
        OnPropertyChanged(nameof(HasCompleteBasicRecordingSet));
        OnPropertyChanged(nameof(HasCompleteExtendedRecordingSet));
        OnPropertyChanged(nameof(HasCompleteRecordingSet));
    }

    /// <summary>
    /// Ignores capture updates that are for another purpose, for a capture session other than
    /// `_captureSessionId`, or that have no waveform samples. Each sample is mapped through
    /// `CreateLiveWaveformHeight` before queuing.
    /// </summary>
    private void OnCaptureStateChanged(DesktopVoiceCaptureState state)
    {
        if (state.Purpose != VoiceCapturePurpose.VoiceRecording
            || _captureSessionId != state.SessionId
            || state.WaveformSamples is not { Count: > 0 })
        {
            return;
        }

        QueueLiveWaveformUpdate(new LiveWaveformUpdate(
            state.SessionId,
            state.WaveformSamples.Select(CreateLiveWaveformHeight).ToArray()));
    }
}
