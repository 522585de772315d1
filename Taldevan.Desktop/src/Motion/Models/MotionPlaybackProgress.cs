/*
 * Reports bytes sent for one playback; Percent is 0 whenever TotalBytes is zero or negative.
 */
namespace Taldevan.Desktop.Features.Motion.Models;

public sealed record MotionPlaybackProgress(
    string PlaybackId,
    string DisplayName,
    long BytesSent,
    long TotalBytes)
{
    public double Percent => TotalBytes > 0
        ? BytesSent * 100d / TotalBytes
        : 0d;
}
