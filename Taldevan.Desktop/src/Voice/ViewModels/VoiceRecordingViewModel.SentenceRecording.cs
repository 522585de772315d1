/*
 * Turns the captured audio segments for one sentence into a saved take, validating it with a
 * speech-to-text check before it is stored. RecordAsync joins the segments into one WAV, has the
 * validation service compare it with the sentence text and reading, then either discards the take
 * or saves it through the store. After saving, it updates the in-memory sentence through
 * MarkRecorded and SetCommittedStatus, but only if the same session is still loaded. All property
 * and status changes are marshalled through the UI dispatcher, and the finally block always resets
 * the recording and validating flags.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public sealed partial class VoiceRecordingViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    public async Task<bool> RecordAsync(
        int recordingSentenceNumber,
        VoiceRecordingSessionState session,
        CancellationToken cancellationToken)
    {
        var segments = SnapshotCapturedSegments();
        if (segments.Length == 0)
        {
            await _uiDispatcher.DispatchAsync(() => SetStatus("録音できませんでした", StatusKind.Warning)).ConfigureAwait(false);
            return false;
        }
        // A single segment is used as it is; two or more are joined into one WAV, and the duration
        // is read from that joined result.
        var wav = segments.Length == 1 ? segments[0] : Pcm16WavAudio.ConcatenateVoiceRecordingWavs(segments);
        var duration = Pcm16WavAudio.FromWav(wav).DurationMs;
        var recordingSentence = Sentences.FirstOrDefault(sentence => sentence.Number == recordingSentenceNumber);
        if (recordingSentence is null)
        {
            await _uiDispatcher.DispatchAsync(() => SetStatus("録音できませんでした", StatusKind.Warning)).ConfigureAwait(false);
            return false;
        }
        // Captured before validation, because a rejected or unverifiable take is handled
        // differently when the sentence already has a recording.
        var replaceExisting = recordingSentence.IsRecorded;
        var validationCts = BeginActiveValidation(cancellationToken);
        try
        {
            await _uiDispatcher.DispatchAsync(() =>
            {
                IsValidating = true;
                SetStatus("録音を確認中...", StatusKind.Information);
            }).ConfigureAwait(false);
            VoiceRecordingValidationResult validation;
            try
            {
                // The validation token comes from BeginActiveValidation and is released by
                // CompleteActiveValidation in the finally block, on every exit path.
                validation = await _validationService
                    .ValidateAsync(wav, recordingSentence.Text, recordingSentence.Reading, validationCts)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The recording remains usable when the STT endpoint is unavailable.
                validation = new VoiceRecordingValidationResult(
                    VoiceRecordingValidationOutcome.Unavailable,
                    "stt_unavailable",
                    Convert.ToHexString(SHA256.HashData(wav)).ToLowerInvariant(),
                    _validationService.Version);
            }
            if (validation.Outcome == VoiceRecordingValidationOutcome.Rejected)
            {
                await _uiDispatcher.DispatchAsync(() =>
                {
                    _discardCancellation?.Cancel();
                    IsValidating = false;
                    ClearCapturedSegments();
                    IsRecording = false;
                    RecordingStatusText = "録音が必要です";
                    StatusText = "録音が異なります。もう一度録音してください。";
                }).ConfigureAwait(false);
                return false;
            }
            // An unverifiable take never overwrites an existing recording: it is dropped, and true
            // is returned because the sentence still has its earlier file. An unverifiable first
            // take falls through and is saved.
            if (validation.Outcome == VoiceRecordingValidationOutcome.Unavailable
                && replaceExisting)
            {
                await _uiDispatcher.DispatchAsync(() =>
                {
                    _discardCancellation?.Cancel();
                    IsValidating = false;
                    ClearCapturedSegments();
                    IsRecording = false;
                    RecordingStatusText = "STTに接続できません";
                    StatusText = "既存の録音は保持しています。";
                }).ConfigureAwait(false);
                return true;
            }
            // The file name is zero-padded to two digits: sentence 7 becomes sentence-07.wav and
            // sentence 123 becomes sentence-123.wav. MarkRecorded builds the same path, so the two
            // must stay in step.
            var destination = Path.Combine(
                _store.GetSessionDirectory(session.SessionId),
                $"sentence-{recordingSentence.Number:00}.wav");
            // Each sentence is copied to its state form, and only the recorded one gets the new
            // WavPath and DurationMs.
            var updatedSession = session with
            {
                Sentences = Sentences.Select(sentence => sentence.Number == recordingSentence.Number
                    ? sentence.ToState() with { WavPath = destination, DurationMs = duration }
                    : sentence.ToState()).ToArray(),
                UpdatedAt = DateTimeOffset.UtcNow,
            };
            // An unverified take is saved with CancellationToken.None, so cancelling the caller's
            // token cannot interrupt that write.
            await _store.SaveRecordingAsync(
                updatedSession,
                recordingSentence.Number,
                wav,
                validation.Outcome == VoiceRecordingValidationOutcome.Unavailable
                    ? CancellationToken.None
                    : cancellationToken)
                .ConfigureAwait(false);
            await _uiDispatcher.DispatchAsync(() =>
                ClearCapturedSegments()).ConfigureAwait(false);
            // If another session was loaded during the awaits, the file is already saved, but the
            // on-screen sentences belong to the other session and are left alone.
            if (_session is null || _session.SessionId != session.SessionId)
            {
                return true;
            }
            await _uiDispatcher.DispatchAsync(() =>
            {
                MarkRecorded(recordingSentence.Number, duration);
                SetCommittedStatus(recordingSentence.Number, updatedSession.Sentences.Count);
            }).ConfigureAwait(false);
            return true;
        }
        finally
        {
            // This runs after rejection, keeping, saving or an exception, so the validating and
            // recording flags cannot stay set.
            CompleteActiveValidation();
            await _uiDispatcher.DispatchAsync(() =>
            {
                IsRecording = false;
                IsValidating = false;
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Short state of the last take, shown beside the record button.
    /// </summary>
    [ObservableProperty]
    private string _recordingStatusText = string.Empty;

    /// <summary>
    /// Cancels a pending discard of the take; cancelled when a take is rejected or kept.
    /// </summary>
    private CancellationTokenSource? _discardCancellation;

    /// <summary>
    /// Points the sentence at the file the store wrote for it and refreshes the progress.
    /// </summary>
    private void MarkRecorded(int sentenceNumber, int durationMs)
    {
        var sentence = _sentences.FirstOrDefault(item => item.Number == sentenceNumber);
        // The call does nothing if the sentence number is unknown or no session is loaded.
        if (sentence is null || _session is null)
            return;
        sentence.ApplyRecording(
            Path.Combine(_store.GetSessionDirectory(_session.SessionId), $"sentence-{sentenceNumber:00}.wav"),
            durationMs,
            reviewed: false);
        NotifyRecordingProgressChanged();
        // These computed properties depend on the sentence list, so they are raised by hand after
        // the sentence changes.
        OnPropertyChanged(nameof(HasRecordedSentences));
        OnPropertyChanged(nameof(IsCurrentSentenceRecorded));
    }

    private void SetCommittedStatus(int sentenceNumber, int sentenceCount)
    {
        RecordingStatusText = "録音済み";
        // For sentence 3 of a 10-sentence session, the status shows 3 / 10.
        SetStatus($"文 {sentenceNumber} / {sentenceCount} を保存しました。", StatusKind.Information);
    }

    /// <summary>
    /// Selects how SetStatus presents a message, for example as a warning when no segments were
    /// captured.
    /// </summary>
    private enum StatusKind
    {
        Information,
        Warning,
        Error,
    }
}
