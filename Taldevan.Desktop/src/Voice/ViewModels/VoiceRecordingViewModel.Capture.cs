/*
 * Runs the capture side of the voice recording view model. It coalesces live waveform updates onto
 * the UI dispatcher and collects WAV segments for the current capture session. It decides whether
 * recording may start given who holds the microphone, and it enforces a maximum recording length
 * with a background task that discards the capture. It also computes an edge-trim range from raw
 * samples, tracks a single active validation run, and tears everything down on dispose. Handlers
 * drop events that do not belong to the current capture session and to an active recording, and
 * stopping a capture happens under `_captureTransitionGate`.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Taldevan.Desktop.Features.Voice.Services;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Taldevan.Desktop.Features.CodexAgent.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoundFlow.Abstracts;
using SoundFlow.Backends.MiniAudio;
using SoundFlow.Structs;
using Timer = System.Timers.Timer;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public sealed partial class VoiceRecordingViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Only the newest update is kept, and at most one dispatch is queued at a time. Updates
    /// arriving while a dispatch is pending just overwrite the pending value, so the UI applies the
    /// latest heights rather than a backlog.
    /// </summary>
    private void QueueLiveWaveformUpdate(LiveWaveformUpdate update)
    {
        lock (_liveWaveformGate)
        {
            _pendingLiveWaveformUpdate = update;
            if (_liveWaveformDispatchScheduled)
            {
                return;
            }

            _liveWaveformDispatchScheduled = true;
        }
        // The dispatch happens after the lock is released, so the gate is not held while the
        // dispatcher queues the callback.
        _uiDispatcher.Dispatch(ApplyLatestLiveWaveformUpdate);
    }

    /// <summary>
    /// Takes the pending update and clears the scheduled flag in one locked step. Any update queued
    /// after this point schedules a fresh dispatch.
    /// </summary>
    private void ApplyLatestLiveWaveformUpdate()
    {
        LiveWaveformUpdate? update;
        lock (_liveWaveformGate)
        {
            update = _pendingLiveWaveformUpdate;
            _pendingLiveWaveformUpdate = null;
            _liveWaveformDispatchScheduled = false;
        }

        // Drops updates that arrive after recording stopped or that belong to an older capture
        // session.
        if (update is null ||
            !IsRecording ||
            _captureSessionId != update.SessionId)
        {
            return;
        }

        for (var index = 0; index < LiveWaveform.Count; index++)
        {
            // Maps each bar onto the update's heights by scaled integer index. For example, with
            // 20 bars and 50 heights, bar 3 reads index 3 * 50 / 20 = 7.
            var heightIndex = index * update.Heights.Length / LiveWaveform.Count;
            LiveWaveform[index].Height = update.Heights[heightIndex];
        }
    }

    /// <summary>
    /// Keeps WAV bytes only from voice-recording segments of the current session while recording.
    /// </summary>
    private void OnSegmentCaptured(DesktopVoiceSegment segment)
    {
        if (!IsRecording ||
            segment.Purpose != VoiceCapturePurpose.VoiceRecording ||
            _captureSessionId != segment.SessionId)
        {
            return;
        }

        lock (_capturedSegmentsGate)
        {
            // IsRecording is checked again under the gate, so a segment does not slip in once
            // recording has turned off between the first check and taking the lock.
            if (IsRecording)
            {
                _capturedSegments.Add(segment.WavBytes);
            }
        }
    }

    private void OnMicrophoneCaptureStateChanged(MicrophoneCaptureState state)
    {
        // The passed state is not used. Availability is recomputed on the UI thread from the
        // coordinator's current state.
        _uiDispatcher.Dispatch(RefreshRecordingAvailability);
    }

    /// <summary>
    /// Null means recording may start. A message from the external check wins, and a microphone
    /// held by any owner other than voice recording yields an owner-specific message.
    /// </summary>
    private string? ResolveRecordingUnavailableMessage()
    {
        var externalMessage = ResolveExternalRecordingUnavailableMessage();
        if (!string.IsNullOrWhiteSpace(externalMessage))
        {
            return externalMessage;
        }

        var state = _microphoneCaptureCoordinator.CurrentState;
        if (!state.IsAcquired ||
            state.OwnerKind == MicrophoneCaptureOwnerKind.VoiceRecording)
        {
            return null;
        }

        // Unrecognised owner kinds use the owner's display name, or a generic label when that name
        // is null.
        return state.OwnerKind switch
        {
            MicrophoneCaptureOwnerKind.VadTest =>
                "VADテストがマイクを使用中です。テストを終了してから収録してください。",
            MicrophoneCaptureOwnerKind.PushToTalk =>
                "Push-to-Talkがマイクを使用中です。終了してから収録してください。",
            MicrophoneCaptureOwnerKind.Conversation =>
                "会話の音声入力がマイクを使用中です。マイクをオフにしてから収録してください。",
            _ => $"{state.OwnerDisplayName ?? "別の音声入力"}がマイクを使用中です。終了してから収録してください。"
        };
    }

    /// <summary>
    /// A missing callback yields null, meaning available. If the callback throws, the exception
    /// text becomes an unavailable message, so a failing check blocks recording instead of
    /// propagating.
    /// </summary>
    private string? ResolveExternalRecordingUnavailableMessage()
    {
        try
        {
            return _recordingAvailability?.Invoke();
        }
        catch (Exception exception)
        {
            return $"収録を開始できる状態か確認できませんでした: {exception.Message}";
        }
    }

    /// <summary>
    /// Returns false when no session is active or the service refuses to stop. The session id and
    /// the duration limit are cleared only after a successful stop, so a refused stop leaves the
    /// session in place.
    /// </summary>
    private async Task<bool> StopActiveCaptureAsync(
        VoiceCaptureStopMode mode,
        CancellationToken cancellationToken)
    {
        if (_captureSessionId is not { } sessionId)
        {
            return false;
        }

        var stopped = await _captureService.StopAsync(
            sessionId,
            mode,
            cancellationToken).ConfigureAwait(false);
        if (stopped)
        {
            _captureSessionId = null;
            CancelRecordingDurationLimit();
        }

        return stopped;
    }

    private void StartRecordingDurationLimit(VoiceCaptureSessionId sessionId)
    {
        // The source is linked to the shutdown token, so disposal also ends the timer. Any
        // previous limit's source is cancelled so only one limit runs.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdownToken);
        lock (_recordingDurationLimitGate)
        {
            _recordingDurationLimitCancellation?.Cancel();
            _recordingDurationLimitCancellation = cancellation;
        }

        // The task is not awaited. Its own catch blocks turn failures into a status message.
        _ = EnforceRecordingDurationLimitAsync(sessionId, cancellation);
    }

    private async Task EnforceRecordingDurationLimitAsync(
        VoiceCaptureSessionId sessionId,
        CancellationTokenSource cancellation)
    {
        try
        {
            // Cancelling the source ends this wait with OperationCanceledException, which is
            // swallowed below.
            await _recordingDurationDelayAsync(
                MaximumRecordingDuration,
                cancellation.Token).ConfigureAwait(false);
            await _captureTransitionGate.WaitAsync(_shutdownToken)
                .ConfigureAwait(false);
            try
            {
                // Re-checked under the gate because recording may have stopped, or restarted with
                // a new session, while the delay ran.
                if (!IsRecording || _captureSessionId != sessionId)
                {
                    return;
                }

                if (!await StopActiveCaptureAsync(
                        VoiceCaptureStopMode.Discard,
                        _shutdownToken).ConfigureAwait(false))
                {
                    // A refused stop becomes an exception so the outer catch shows an error
                    // status.
                    throw new InvalidOperationException(
                        "録音サービスが停止要求を受け付けませんでした。");
                }

                // Lease, segments, sentence number and the preserve flag are reset before the
                // UI-bound properties change on the dispatcher.
                ReleaseMicrophoneCaptureLease();
                ClearCapturedSegments();
                _recordingSentenceNumber = null;
                _preserveCapturedSegmentsOnNextStart = false;
                await _uiDispatcher.DispatchAsync(() =>
                {
                    IsRecording = false;
                    IsPaused = false;
                    ResetLiveWaveform();
                    SetStatus(
                        "録音が30秒を超えたため停止しました。表示された文章だけを、もう一度読み上げてください。",
                        StatusKind.Error);
                }).ConfigureAwait(false);
            }
            finally
            {
                _captureTransitionGate.Release();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await _uiDispatcher.DispatchAsync(() =>
                SetStatus(
                    $"録音時間の上限に達しましたが、録音を停止できませんでした: {exception.Message}",
                    StatusKind.Error)).ConfigureAwait(false);
        }
        finally
        {
            lock (_recordingDurationLimitGate)
            {
                // Clears the field only if it still holds this run's source. A newer
                // StartRecordingDurationLimit may already have replaced it, and that source must
                // stay cancellable.
                if (ReferenceEquals(
                        _recordingDurationLimitCancellation,
                        cancellation))
                {
                    _recordingDurationLimitCancellation = null;
                }
            }

            // The running task owns disposal of its source. CancelRecordingDurationLimit only
            // cancels it.
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Detaches the source under the lock and cancels it outside the lock. The task's finally block
    /// then disposes the source.
    /// </summary>
    private void CancelRecordingDurationLimit()
    {
        CancellationTokenSource? cancellation;
        lock (_recordingDurationLimitGate)
        {
            cancellation = _recordingDurationLimitCancellation;
            _recordingDurationLimitCancellation = null;
        }

        cancellation?.Cancel();
    }

    private void ClearCapturedSegments()
    {
        lock (_capturedSegmentsGate)
        {
            _capturedSegments.Clear();
        }
    }

    /// <summary>
    /// Returns a copy, so callers can use the segments without holding the gate while new segments
    /// keep arriving.
    /// </summary>
    private byte[][] SnapshotCapturedSegments()
    {
        lock (_capturedSegmentsGate)
        {
            return _capturedSegments.ToArray();
        }
    }

    private void ResetLiveWaveform()
    {
        lock (_liveWaveformGate)
        {
            // Clearing the pending value makes an already-queued dispatch find null and do
            // nothing.
            _pendingLiveWaveformUpdate = null;
        }

        foreach (var bar in LiveWaveform)
        {
            bar.Height = 6d;
        }
    }

    private static ObservableCollection<VoiceWaveformBarView>
        CreateEmptyLiveWaveform()
    {
        return new ObservableCollection<VoiceWaveformBarView>(
            Enumerable.Range(0, LiveWaveformBarCount)
                .Select(_ => new VoiceWaveformBarView(
                    6d)));
    }

    /// <summary>
    /// Converts a peak to a bar height on a decibel scale. It takes the larger of the two peaks,
    /// clamped to 0..1, and a zero peak gives the base height 6. Magnitude is the distance above
    /// the noise floor over a 54 dB span, clamped. A peak 54 dB or more above the floor reaches 6
    /// plus the full range.
    /// </summary>
    private static double CreateLiveWaveformHeight(
        DesktopVoiceWaveformSample sample)
    {
        var peak = Math.Clamp(
            (double)Math.Max(sample.PositivePeak, sample.NegativePeak),
            0,
            1);
        if (peak <= 0)
        {
            return 6d;
        }

        var peakDecibels = 20 * Math.Log10(peak);
        var magnitude = Math.Clamp(
            (peakDecibels - LiveWaveformNoiseFloorDecibels) / 54,
            0,
            1);
        return 6d + (magnitude * LiveWaveformHeightRange);
    }

    /// <summary>
    /// Returns the sample range to keep, or null. Null comes back for empty input, a non-positive
    /// rate, no analysis, or no window reaching the strong threshold. A strong-threshold pass finds
    /// the first and last loud windows, then a weak-threshold pass extends the tail until silence
    /// exceeds the gap budget. The ends are then padded and clamped.
    /// </summary>
    internal static (int Start, int EndExclusive)? ResolveEdgeTrimRange(
        IReadOnlyList<float> samples,
        int sampleRate)
    {
        if (samples.Count == 0 || sampleRate <= 0)
        {
            return null;
        }

        // Window length in samples, at least 1. For example, a 20 ms window at 16000 Hz gives 320
        // samples.
        var windowSampleCount = Math.Max(
            1,
            (int)Math.Round(EdgeTrimDetectionWindow.TotalSeconds * sampleRate));
        var analysis = VoiceRecordingAudioAnalysis.ResolveEdgeTrimAnalysis(
            samples,
            sampleRate,
            (int)EdgeTrimDetectionWindow.TotalMilliseconds);
        if (analysis is null)
        {
            return null;
        }

        var firstVoiced = -1;
        var strongVoicedEnd = -1;
        for (var start = 0;
             start < samples.Count;
             start += windowSampleCount)
        {
            var endExclusive = Math.Min(
                samples.Count,
                start + windowSampleCount);
            if (!IsVoicedTrimWindow(
                    samples,
                    start,
                    endExclusive,
                    analysis.StrongThreshold))
            {
                continue;
            }

            // firstVoiced is the start of the first strong window. strongVoicedEnd is the end of
            // the last strong window, even with quiet windows in between.
            if (firstVoiced < 0)
            {
                firstVoiced = start;
            }

            strongVoicedEnd = endExclusive;
        }

        if (firstVoiced < 0)
        {
            return null;
        }

        var lastVoiced = strongVoicedEnd;
        var unvoicedTailSampleCount = 0;
        var tailGapBudget = (int)Math.Round(
            EdgeTrimWeakTailMaximumGap.TotalSeconds * sampleRate);
        // Weak windows push lastVoiced forward and reset the gap count. The gap counts actual
        // samples, so a short final window adds only its own length.
        for (var start = strongVoicedEnd;
             start < samples.Count;
             start += windowSampleCount)
        {
            var endExclusive = Math.Min(
                samples.Count,
                start + windowSampleCount);
            if (IsVoicedTrimWindow(
                    samples,
                    start,
                    endExclusive,
                    analysis.WeakThreshold))
            {
                lastVoiced = endExclusive;
                unvoicedTailSampleCount = 0;
                continue;
            }

            unvoicedTailSampleCount += endExclusive - start;
            // The comparison is strict, so a gap exactly equal to the budget keeps scanning.
            if (unvoicedTailSampleCount > tailGapBudget)
            {
                break;
            }
        }

        var leadingPadding = (int)Math.Round(
            EdgeTrimLeadingPadding.TotalSeconds * sampleRate);
        var trailingPadding = (int)Math.Round(
            EdgeTrimTrailingPadding.TotalSeconds * sampleRate);
        // For example, firstVoiced 8000 with 1600 samples of leading padding starts the range at
        // 6400. Padding past either end is clamped to the buffer.
        return (
            Math.Max(0, firstVoiced - leadingPadding),
            Math.Min(samples.Count, lastVoiced + trailingPadding));
    }

    /// <summary>
    /// A window counts as voiced only when both its RMS and the share of samples at or above the
    /// threshold pass. A few loud clicks can raise the RMS but fail the active ratio. An empty
    /// window returns false.
    /// </summary>
    private static bool IsVoicedTrimWindow(
        IReadOnlyList<float> samples,
        int start,
        int endExclusive,
        double silenceThreshold)
    {
        var strongSampleCount = 0;
        var squaredSum = 0d;
        for (var index = start; index < endExclusive; index++)
        {
            var value = samples[index];
            squaredSum += value * value;
            if (Math.Abs(value) >= silenceThreshold)
            {
                strongSampleCount++;
            }
        }

        var sampleCount = endExclusive - start;
        if (sampleCount <= 0)
        {
            return false;
        }

        var rootMeanSquare = Math.Sqrt(squaredSum / sampleCount);
        var activeRatio = (double)strongSampleCount / sampleCount;
        return rootMeanSquare >= silenceThreshold &&
            activeRatio >= EdgeTrimMinimumActiveSampleRatio;
    }

    private void ReleaseMicrophoneCaptureLease()
    {
        // The field is set to null after disposal, so a repeated call does nothing.
        _microphoneCaptureLease?.Dispose();
        _microphoneCaptureLease = null;
    }

    /// <summary>
    /// Allows one validation at a time, and a second call throws. The returned token cancels on
    /// shutdown or on the caller's token. The completion task lets CancelActiveValidationAsync wait
    /// until the run calls CompleteActiveValidation.
    /// </summary>
    private CancellationToken BeginActiveValidation(
        CancellationToken cancellationToken)
    {
        lock (_validationGate)
        {
            if (_activeValidationCompletion is not null)
            {
                throw new InvalidOperationException(
                    "録音内容の確認処理がすでに実行中です。");
            }

            _activeValidationCancellation =
                CancellationTokenSource.CreateLinkedTokenSource(
                    _shutdownToken,
                    cancellationToken);
            // RunContinuationsAsynchronously keeps a waiter's continuation from running inline
            // inside CompleteActiveValidation's lock.
            _activeValidationCompletion =
                new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            return _activeValidationCancellation.Token;
        }
    }

    /// <summary>
    /// Each validation run has to end here. Until it does, BeginActiveValidation keeps throwing and
    /// cancel-waiters keep waiting.
    /// </summary>
    private void CompleteActiveValidation()
    {
        lock (_validationGate)
        {
            _activeValidationCompletion?.TrySetResult(true);
            _activeValidationCompletion = null;
            _activeValidationCancellation?.Dispose();
            _activeValidationCancellation = null;
        }
    }

    /// <summary>
    /// Requests cancellation under the lock but waits outside it, so CompleteActiveValidation can
    /// take the lock. The wait is bounded only by the given token.
    /// </summary>
    private async Task CancelActiveValidationAsync(
        CancellationToken cancellationToken)
    {
        Task? completion;
        lock (_validationGate)
        {
            _activeValidationCancellation?.Cancel();
            completion = _activeValidationCompletion?.Task;
        }

        if (completion is not null)
        {
            await completion.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The synchronous path signals cancellation but does not wait for playback or validation, and
    /// it does not ask the capture service to stop the session.
    /// </summary>
    public void Dispose()
    {
        if (!BeginDispose())
        {
            return;
        }

        ReleaseMicrophoneCaptureLease();
        lock (_validationGate)
        {
            _activeValidationCancellation?.Cancel();
        }

        lock (_playbackGate)
        {
            _activePlaybackCancellation?.Cancel();
        }

        CancelRecordingDurationLimit();
        ClearCapturedSegments();
        _prepareGate.Dispose();
        _captureTransitionGate.Dispose();
    }

    /// <summary>
    /// Waits for playback and validation to end, then discards any active capture under the
    /// transition gate. The finally block tears down state even if those steps throw.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (!BeginDispose())
        {
            return;
        }

        try
        {
            await CancelActivePlaybackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            await CancelActiveValidationAsync(CancellationToken.None)
                .ConfigureAwait(false);
            await _captureTransitionGate.WaitAsync(CancellationToken.None)
                .ConfigureAwait(false);
            try
            {
                if (IsRecording)
                {
                    await StopActiveCaptureAsync(
                            VoiceCaptureStopMode.Discard,
                            CancellationToken.None).ConfigureAwait(false);
                }
            }
            finally
            {
                _captureTransitionGate.Release();
            }
        }
        finally
        {
            CancelRecordingDurationLimit();
            ReleaseMicrophoneCaptureLease();
            ClearCapturedSegments();
            _prepareGate.Dispose();
            _captureTransitionGate.Dispose();
        }
    }

    /// <summary>
    /// The first call of either Dispose method sets the flag and unsubscribes the event handlers.
    /// Later calls return false and skip teardown.
    /// </summary>
    private bool BeginDispose()
    {
        if (_disposed)
        {
            return false;
        }

        _disposed = true;
        _captureService.StateChanged -= OnCaptureStateChanged;
        _captureService.SegmentCaptured -= OnSegmentCaptured;
        _microphoneCaptureCoordinator.StateChanged -=
            OnMicrophoneCaptureStateChanged;
        return true;
    }
}
