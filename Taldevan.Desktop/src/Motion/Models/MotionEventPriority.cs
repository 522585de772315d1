namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// Priority of a motion event; a higher value wins arbitration. Drag and transitions sit at 50 and
/// above, so they are never interrupted by reactions below that line.
/// </summary>
public enum MotionEventPriority
{
    None = 0,
    SpecialWaiting = 10,
    ClickReaction = 20,
    Angry = 30,
    WorkingResult = 40,
    Transition = 50,
    Drag = 60
}
