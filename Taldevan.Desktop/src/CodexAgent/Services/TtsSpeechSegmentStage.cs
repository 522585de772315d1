namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Where a spoken segment failed: while its audio was synthesized, or while it played.
/// </summary>
public enum TtsSpeechSegmentStage
{
    Synthesis,
    Playback,
}
