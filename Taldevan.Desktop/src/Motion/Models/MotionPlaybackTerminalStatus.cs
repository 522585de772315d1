namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// Completed is the default value, so an unset status reads as Completed, not as Failed.
/// </summary>
public enum MotionPlaybackTerminalStatus
{
    Completed,
    Failed
}
