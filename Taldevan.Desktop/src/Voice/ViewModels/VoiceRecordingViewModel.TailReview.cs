/*
 * Plays the current sentence's recorded WAV and, when that sentence is awaiting tail review,
 * persists the review as done once playback finishes. Registering the cancellation source and
 * completion source under _playbackGate lets only one playback be active; a call made while one is
 * registered returns without playing. UI flags are set through _uiDispatcher around playback, and
 * any failure is held until cleanup has run, then rethrown.
 */
using System.Runtime.ExceptionServices;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Voice.Models;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public sealed partial class VoiceRecordingViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    private sealed class UnavailableSpeechPlaybackService : IDesktopSpeechPlaybackService
    {
        public Task PlayAsync(byte[] wavBytes, SpeechPlaybackTiming timing, CancellationToken cancellationToken)
        {
            // Returns a faulted task instead of throwing, so the error surfaces where PlayAsync is
            // awaited.
            return Task.FromException(new InvalidOperationException("音声再生を利用できません。"));
        }

        public void Dispose() { }
    }

    private async Task ConfirmTailReviewCompletionAsync()
    {
        VoiceRecordingSentenceView? sentence = CurrentSentence;
        if (!CanUseCurrentSentenceAudio ||
            sentence is null)
        {
            return;
        }

        // Read once before any await, so the later branches follow the state at the start even if
        // the flag changes during playback.
        bool requiresTailReview = sentence.IsTailReviewPending;
        // Linked to _shutdownToken so that shutdown also cancels this playback.
        CancellationTokenSource playbackCts = CancellationTokenSource.CreateLinkedTokenSource(_shutdownToken);
        // Asynchronous continuations stop code awaiting this task from running inline inside the
        // TrySetResult call below.
        TaskCompletionSource<bool> playbackCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        lock (_playbackGate)
        {
            if (_activePlaybackCancellation is not null)
            {
                playbackCts.Dispose();
                return;
            }

            _activePlaybackCancellation = playbackCts;
            _activePlaybackCompletion = playbackCompletionSource;
        }

        Exception? playbackException = null;

        try
        {
            await _uiDispatcher.DispatchAsync(() =>
            {
                IsPlaying = true;
                sentence.IsPlaybackActive = true;
            }).ConfigureAwait(false);
            await _playbackService.PlayAsync(
                sentence.ReadWav(),
                new SpeechPlaybackTiming(TimeSpan.Zero, TimeSpan.Zero),
                playbackCts.Token).ConfigureAwait(false);

            // Plain playback counts as complete; only a tail-review save can turn this false.
            bool completedReview = true;
            if (requiresTailReview)
            {
                completedReview = await PersistTailReviewCompletionAsync(
                    sentence,
                    playbackCts.Token).ConfigureAwait(false);
            }

            if (completedReview)
            {
                await _uiDispatcher.DispatchAsync(() =>
                {
                    // The user may have moved to another sentence during the awaits; the status
                    // then belongs to that sentence and is left alone.
                    if (!ReferenceEquals(CurrentSentence, sentence))
                        return;

                    if (!requiresTailReview)
                        sentence.IsReviewed = true;
                    SetStatus(requiresTailReview
                        ? "末尾まで再生して確認しました。問題があれば録り直してください。"
                        : "録音を再生しました。必要なら録り直せます。");
                }).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            playbackException = exception;
        }
        finally
        {
            lock (_playbackGate)
            {
                // Clears the shared fields only if they still hold this call's source.
                if (ReferenceEquals(_activePlaybackCancellation, playbackCts))
                {
                    _activePlaybackCancellation = null;
                    _activePlaybackCompletion = null;
                }
            }
        }

        try
        {
            await _uiDispatcher.DispatchAsync(() =>
            {
                sentence.IsPlaybackActive = false;
                IsPlaying = false;
            }).ConfigureAwait(false);
        }
        finally
        {
            // Inside finally so waiters are released even when the UI dispatch throws.
            playbackCompletionSource.TrySetResult(true);
            playbackCts.Dispose();
        }

        // Capture keeps the original stack trace when rethrowing.
        if (playbackException is not null)
            ExceptionDispatchInfo.Capture(playbackException).Throw();
    }
}
