/*
 * Records for stream playback: a callback run before the first segment plays, the found and played
 * segment counts, and a failed segment with its stage and exception.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed record TtsSpeechStreamPlaybackOptions
{
    public Action? OnFirstSegmentPlaybackStarting { get; init; }
}

public sealed record TtsSpeechStreamPlaybackResult(
    int DiscoveredSegmentCount,
    int PlayedSegmentCount);

public sealed record TtsSpeechSegmentFailure(
    int Index,
    int Count,
    string Text,
    TtsSpeechSegmentStage Stage,
    Exception Exception);
