namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// Body posture of a motion state. Unspecified is the default, held by states that have no posture
/// of their own (transitions) and by requests that name none.
/// </summary>
public enum MotionPosture
{
    Unspecified,
    Standing,
    Sitting
}
