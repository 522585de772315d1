/*
 * Mutable message about one motion playback on a renderer target, giving which motion is playing,
 * its state, bytes received against the total, and free text.
 */
namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public sealed class MotionPlaybackStateEvent
{
    public string Target { get; set; } = string.Empty;
    public string PlaybackId { get; set; } = string.Empty;
    public string MotionId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string MotionKey { get; set; } = string.Empty;
    public MotionPlaybackState State { get; set; }
    /// <summary>
    /// Nullable, so it can stay unset when the state is not a failure.
    /// </summary>
    public MotionPlaybackFailureReason? FailureReason { get; set; }
    public long BytesReceived { get; set; }
    public long TotalBytes { get; set; }
    public string Message { get; set; } = string.Empty;
}
