using LipSyncSharp;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Speaks a reply segment by segment: each segment is synthesized (retrying transient failures)
/// while the one before it plays, so speech starts after the first segment instead of after the
/// whole reply. A failed segment is reported and skipped; the rest still play.
/// </summary>
internal sealed class TtsSpeechPlaybackPipeline
{
    private readonly ISpeechClient _speechClient;
    private readonly SpeechPlaybackCoordinator _playbackCoordinator;
    private readonly Func<byte[], LipSyncTrack?> _createLipSyncTrack;
    private readonly Func<string> _createSpeechId;
    private readonly Action<TtsSpeechSegmentFailure> _onSegmentFailed;
    private readonly Action<TtsSpeechSegmentTraceEvent, byte[]?>? _traceSink;
    /// <summary>
    /// Null skips emotion analysis, and the first segment then plays with no expression.
    /// </summary>
    private readonly IEmotionAnalysisClient? _emotionAnalysisClient;

    public TtsSpeechPlaybackPipeline(
        ISpeechClient speechClient,
        SpeechPlaybackCoordinator playbackCoordinator,
        Func<byte[], LipSyncTrack?> createLipSyncTrack,
        Func<string> createSpeechId,
        Action<TtsSpeechSegmentFailure> onSegmentFailed,
        Action<TtsSpeechSegmentTraceEvent, byte[]?>? traceSink,
        IEmotionAnalysisClient? emotionAnalysisClient)
    {
        _speechClient = speechClient;
        _playbackCoordinator = playbackCoordinator;
        _createLipSyncTrack = createLipSyncTrack;
        _createSpeechId = createSpeechId;
        _onSegmentFailed = onSegmentFailed;
        _traceSink = traceSink;
        _emotionAnalysisClient = emotionAnalysisClient;
    }

    public async Task<TtsSpeechStreamPlaybackResult> PlayAsync(
        string text,
        TtsSpeechStreamPlaybackOptions options,
        CancellationToken cancellationToken)
    {
        var segments = TtsStreamAudioAssembler.SplitTextIntoSpeechSegments(text);
        // Empty or whitespace-only text plays nothing and reports zero segments and zero played.
        if (segments.Count == 0)
        {
            return new TtsSpeechStreamPlaybackResult(0, 0);
        }

        // Analysis runs alongside synthesis and is awaited only when the first segment is about to
        // play.
        var expressionTask = AnalyzeExpressionAsync(text, cancellationToken);
        // One speech id covers every segment of this reply.
        var speechId = _createSpeechId();
        var played = 0;
        var next = SynthesizeAsync(segments[0], cancellationToken);
        for (var index = 0; index < segments.Count; index++)
        {
            var current = next;
            // Segment i+1 starts synthesizing before segment i is awaited, so it synthesizes while
            // segment i plays. At most two syntheses are outstanding.
            next = index + 1 < segments.Count
                ? SynthesizeAsync(segments[index + 1], cancellationToken)
                : null;
            byte[] wavBytes;
            try
            {
                wavBytes = SpeechPlaybackCoordinator.NormalizeWavForPlayback(await current.ConfigureAwait(false));
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                Fail(index, segments, TtsSpeechSegmentStage.Synthesis, exception);
                continue;
            }

            // ElapsedMs measures playback only, not synthesis.
            var startedAt = DateTimeOffset.UtcNow;
            try
            {
                // This uses played, not index. If segment 0 fails, the first segment that does
                // play gets the callback, the expression and the default timing.
                if (played == 0)
                {
                    options.OnFirstSegmentPlaybackStarting?.Invoke();
                }

                await _playbackCoordinator.PlayAsync(
                        speechId,
                        wavBytes,
                        _createLipSyncTrack(wavBytes),
                        played == 0 ? await expressionTask.ConfigureAwait(false) : null,
                        played == 0 ? SpeechPlaybackCoordinator.DefaultTiming : SpeechPlaybackCoordinator.SegmentContinuationTiming,
                        cancellationToken)
                    .ConfigureAwait(false);
                played++;
                // Only segments that played are traced with their audio bytes.
                _traceSink?.Invoke(
                    new TtsSpeechSegmentTraceEvent(
                        DateTimeOffset.UtcNow,
                        "played",
                        index,
                        segments.Count,
                        segments[index],
                        WavBytes: wavBytes.Length,
                        ElapsedMs: (DateTimeOffset.UtcNow - startedAt).TotalMilliseconds),
                    wavBytes);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                Fail(index, segments, TtsSpeechSegmentStage.Playback, exception);
            }
        }

        // The difference between the two counts is the number of failed segments.
        return new TtsSpeechStreamPlaybackResult(segments.Count, played);
    }

    private async Task<byte[]> SynthesizeAsync(string segment, CancellationToken cancellationToken)
    {
        // Attempts count from 1. Once HasAttemptsRemaining is false, the last exception propagates
        // to PlayAsync.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var wavBytes = await _speechClient.SynthesizeSegmentAsync(segment, cancellationToken).ConfigureAwait(false);
                // Audio with no samples throws InvalidDataException, which ShouldRetry treats as
                // retryable.
                TtsStreamAudioAssembler.EnsureContainsAudioSamples(wavBytes);
                return wavBytes;
            }
            catch (Exception exception) when (
                TtsStreamAudioAssembler.ShouldRetry(exception, cancellationToken) &&
                TtsStreamAudioAssembler.HasAttemptsRemaining(attempt))
            {
                // The delay observes the token, so a cancel during backoff throws instead of
                // retrying.
                await Task.Delay(TtsStreamAudioAssembler.RetryDelay(attempt), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The reply's top emotion becomes the expression of its first segment; without an analysis
    /// client, or when the analysis fails, the face stays as it is.
    /// </summary>
    private async Task<string?> AnalyzeExpressionAsync(string text, CancellationToken cancellationToken)
    {
        if (_emotionAnalysisClient is null)
        {
            return null;
        }

        try
        {
            return await _emotionAnalysisClient.AnalyzeTopEmotionAsync(text, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // A failed analysis only leaves the expression null; cancellation still propagates.
            return null;
        }
    }

    /// <summary>
    /// The trace goes out before the failure callback and carries no audio bytes.
    /// </summary>
    private void Fail(int index, IReadOnlyList<string> segments, TtsSpeechSegmentStage stage, Exception exception)
    {
        _traceSink?.Invoke(
            new TtsSpeechSegmentTraceEvent(
                DateTimeOffset.UtcNow,
                stage == TtsSpeechSegmentStage.Synthesis ? "synthesis-failed" : "playback-failed",
                index,
                segments.Count,
                segments[index],
                Error: exception.Message),
            null);
        _onSegmentFailed(new TtsSpeechSegmentFailure(index, segments.Count, segments[index], stage, exception));
    }
}
