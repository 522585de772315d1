namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// What the character is doing while in a base state; Waiting is the default.
/// </summary>
public enum MotionActivity
{
    Waiting,
    Speaking,
    Listening,
    Working
}
