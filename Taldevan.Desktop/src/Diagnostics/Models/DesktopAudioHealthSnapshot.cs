/*
 * Holds capture, Vad and Tts playback counters as one immutable record, plus a check for whether
 * any of them has recorded anything.
 */
namespace Taldevan.Desktop.Features.Diagnostics.Models;

/// <summary>Aggregated local audio counters.</summary>
internal sealed record DesktopAudioHealthSnapshot(
    long InitializationFailureCount,
    long CaptureCallbackCount,
    long CaptureSampleCount,
    long CaptureDroppedSampleCount,
    long CaptureMaxCallbackGapMilliseconds,
    long CaptureMaxQueueDepthSamples,
    long VadProcessedSampleCount,
    long VadSegmentCount,
    long VadFailureCount,
    long TtsPlaybackStartedCount,
    long TtsPlaybackCompletedCount,
    long TtsPlaybackFailedCount,
    long TtsPlaybackCanceledCount,
    long TtsPlaybackTotalDurationMilliseconds,
    long TtsPlaybackMaxDurationMilliseconds)
{
    /// <summary>
    /// True when any of the fifteen counters is above zero. A snapshot that is all zeros, or whose
    /// only nonzero values are negative, reports false. For example, InitializationFailureCount 1
    /// with every other counter 0 makes it true.
    /// </summary>
    public bool HasData =>
        InitializationFailureCount > 0 ||
        CaptureCallbackCount > 0 ||
        CaptureSampleCount > 0 ||
        CaptureDroppedSampleCount > 0 ||
        CaptureMaxCallbackGapMilliseconds > 0 ||
        CaptureMaxQueueDepthSamples > 0 ||
        VadProcessedSampleCount > 0 ||
        VadSegmentCount > 0 ||
        VadFailureCount > 0 ||
        TtsPlaybackStartedCount > 0 ||
        TtsPlaybackCompletedCount > 0 ||
        TtsPlaybackFailedCount > 0 ||
        TtsPlaybackCanceledCount > 0 ||
        TtsPlaybackTotalDurationMilliseconds > 0 ||
        TtsPlaybackMaxDurationMilliseconds > 0;
}
