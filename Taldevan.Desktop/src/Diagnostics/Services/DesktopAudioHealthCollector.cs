/*
 * Accumulates audio pipeline health figures from any thread using Interlocked operations, with no
 * lock. The figures cover capture callbacks, samples, dropped samples, callback gaps, queue depth,
 * VAD work and TTS playback outcomes. Recorders only add to counts or raise maxima. Drain reads
 * and zeroes every field into one snapshot, so each snapshot covers the time since the previous
 * drain. Callback gaps are kept in raw monotonic timestamp ticks and are converted to milliseconds
 * only in Drain, using the clock and frequency given to the constructor (Stopwatch by default).
 */
using System.Diagnostics;
using Taldevan.Desktop.Features.Diagnostics.Models;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

internal sealed class DesktopAudioHealthCollector
{
    private readonly Func<long> _monotonicTimestampProvider;
    private readonly long _monotonicTimestampFrequency;
    /// <summary>
    /// Timestamp of the previous capture callback. Zero means there is no reference point, so the
    /// next callback records no gap.
    /// </summary>
    private long _lastCaptureCallbackTimestamp;

    private long _initializationFailureCount;
    private long _captureCallbackCount;
    private long _captureSampleCount;
    private long _captureDroppedSampleCount;
    /// <summary>
    /// Held in timestamp ticks, not milliseconds, until Drain converts it.
    /// </summary>
    private long _captureMaxCallbackGapTicks;
    private long _captureMaxQueueDepthSamples;
    private long _vadProcessedSampleCount;
    private long _vadSegmentCount;
    private long _vadFailureCount;
    private long _ttsPlaybackStartedCount;
    private long _ttsPlaybackCompletedCount;
    private long _ttsPlaybackFailedCount;
    private long _ttsPlaybackCanceledCount;
    private long _ttsPlaybackTotalDurationMilliseconds;
    private long _ttsPlaybackMaxDurationMilliseconds;

    internal DesktopAudioHealthCollector(
        Func<long>? monotonicTimestampProvider = null,
        long? monotonicTimestampFrequency = null)
    {
        _monotonicTimestampProvider = monotonicTimestampProvider ?? Stopwatch.GetTimestamp;
        _monotonicTimestampFrequency = monotonicTimestampFrequency ?? Stopwatch.Frequency;
        // The frequency is a divisor in the tick-to-millisecond conversion, so zero or negative
        // values are refused here.
        if (_monotonicTimestampFrequency <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(monotonicTimestampFrequency),
                "The monotonic timestamp frequency must be positive.");
        }
    }

    internal void RecordCaptureCallback(int sampleCount, int queueDepthSamples)
    {
        Interlocked.Increment(ref _captureCallbackCount);
        if (sampleCount > 0)
        {
            Interlocked.Add(ref _captureSampleCount, sampleCount);
        }
        if (queueDepthSamples > 0)
        {
            UpdateMaximum(ref _captureMaxQueueDepthSamples, queueDepthSamples);
        }

        var now = _monotonicTimestampProvider();
        // Exchange stores this call's time and returns the previous one in a single atomic step,
        // so concurrent callbacks each measure against a distinct predecessor.
        var previous = Interlocked.Exchange(ref _lastCaptureCallbackTimestamp, now);
        // previous <= 0 marks the first callback since construction or since
        // ResetCaptureCallbackClock. now <= previous skips a clock that did not advance, so no
        // zero or negative gap is recorded.
        if (previous <= 0 || now <= previous)
        {
            return;
        }

        UpdateMaximum(ref _captureMaxCallbackGapTicks, now - previous);
    }

    internal void RecordInitializationFailure()
    {
        Interlocked.Increment(ref _initializationFailureCount);
    }

    internal void RecordCaptureDroppedSamples(int sampleCount)
    {
        if (sampleCount > 0)
        {
            Interlocked.Add(ref _captureDroppedSampleCount, sampleCount);
        }
    }

    /// <summary>
    /// After this reset, the next callback only sets a new reference point, so the time since the
    /// last callback before the reset is never reported as a gap.
    /// </summary>
    internal void ResetCaptureCallbackClock()
    {
        Interlocked.Exchange(ref _lastCaptureCallbackTimestamp, 0);
    }

    internal void RecordVadProcessedSamples(int sampleCount)
    {
        if (sampleCount > 0)
        {
            Interlocked.Add(ref _vadProcessedSampleCount, sampleCount);
        }
    }

    internal void RecordVadSegmentCompleted()
    {
        Interlocked.Increment(ref _vadSegmentCount);
    }

    internal void RecordVadFailure()
    {
        Interlocked.Increment(ref _vadFailureCount);
    }

    internal void RecordTtsPlaybackStarted()
    {
        Interlocked.Increment(ref _ttsPlaybackStartedCount);
    }

    internal void RecordTtsPlaybackCompleted(TimeSpan duration)
    {
        Interlocked.Increment(ref _ttsPlaybackCompletedCount);
        var milliseconds = ToNonNegativeMilliseconds(duration);
        // A zero or negative duration still counts as a completion but adds nothing to the total
        // or the maximum.
        if (milliseconds <= 0)
        {
            return;
        }

        Interlocked.Add(ref _ttsPlaybackTotalDurationMilliseconds, milliseconds);
        UpdateMaximum(ref _ttsPlaybackMaxDurationMilliseconds, milliseconds);
    }

    internal void RecordTtsPlaybackFailed()
    {
        Interlocked.Increment(ref _ttsPlaybackFailedCount);
    }

    internal void RecordTtsPlaybackCanceled()
    {
        Interlocked.Increment(ref _ttsPlaybackCanceledCount);
    }

    /// <summary>
    /// Each field is exchanged separately, not as one atomic set. A record racing with Drain lands
    /// in this snapshot or the next one, but not in both.
    /// </summary>
    internal DesktopAudioHealthSnapshot Drain()
    {
        return new DesktopAudioHealthSnapshot(
            Interlocked.Exchange(ref _initializationFailureCount, 0),
            Interlocked.Exchange(ref _captureCallbackCount, 0),
            Interlocked.Exchange(ref _captureSampleCount, 0),
            Interlocked.Exchange(ref _captureDroppedSampleCount, 0),
            ToMillisecondsFromTimestampTicks(
                Interlocked.Exchange(ref _captureMaxCallbackGapTicks, 0)),
            Interlocked.Exchange(ref _captureMaxQueueDepthSamples, 0),
            Interlocked.Exchange(ref _vadProcessedSampleCount, 0),
            Interlocked.Exchange(ref _vadSegmentCount, 0),
            Interlocked.Exchange(ref _vadFailureCount, 0),
            Interlocked.Exchange(ref _ttsPlaybackStartedCount, 0),
            Interlocked.Exchange(ref _ttsPlaybackCompletedCount, 0),
            Interlocked.Exchange(ref _ttsPlaybackFailedCount, 0),
            Interlocked.Exchange(ref _ttsPlaybackCanceledCount, 0),
            Interlocked.Exchange(ref _ttsPlaybackTotalDurationMilliseconds, 0),
            Interlocked.Exchange(ref _ttsPlaybackMaxDurationMilliseconds, 0));
    }

    /// <summary>
    /// Rounds up to whole milliseconds, so 1.2 ms becomes 2. Values beyond the long range saturate
    /// at long.MaxValue.
    /// </summary>
    private static long ToNonNegativeMilliseconds(TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero)
        {
            return 0;
        }

        return duration.TotalMilliseconds >= long.MaxValue
            ? long.MaxValue
            : Math.Max(0L, (long)Math.Ceiling(duration.TotalMilliseconds));
    }

    /// <summary>
    /// Floors the result: 250,000 ticks at a frequency of 10,000,000 per second gives 250,000 ×
    /// 1000 / 10,000,000 = 25 ms. Zero or negative tick counts give 0.
    /// </summary>
    private long ToMillisecondsFromTimestampTicks(long timestampTicks)
    {
        if (timestampTicks <= 0)
        {
            return 0;
        }

        var milliseconds = timestampTicks * 1000d / _monotonicTimestampFrequency;
        return milliseconds >= long.MaxValue
            ? long.MaxValue
            : Math.Max(0L, (long)Math.Floor(milliseconds));
    }

    /// <summary>
    /// Compare-and-swap loop that raises location to candidate only while candidate is still
    /// larger. If another thread stores a bigger value first, the loop exits without writing. If
    /// Drain zeroes the field between the read and the swap, the swap fails, observed becomes 0,
    /// and the retry writes candidate.
    /// </summary>
    private static void UpdateMaximum(ref long location, long candidate)
    {
        var observed = Volatile.Read(ref location);
        while (candidate > observed)
        {
            var exchanged = Interlocked.CompareExchange(ref location, candidate, observed);
            if (exchanged == observed)
            {
                return;
            }
            observed = exchanged;
        }
    }
}
