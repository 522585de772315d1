namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// Started is the default value, so an unset status reads as a start.
/// </summary>
public enum MotionStartStatus
{
    Started,
    Unavailable,
    TimedOut,
    Failed,
    Canceled,
    Superseded
}
