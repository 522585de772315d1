namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// Queued is declared first, so it is the default value of an unset status.
/// </summary>
public enum MotionPlaybackStartAttemptStatus
{
    Queued,
    Unavailable,
    Superseded
}
