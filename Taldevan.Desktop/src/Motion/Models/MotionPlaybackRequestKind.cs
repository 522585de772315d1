namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// Kind of a motion request. Base, BaseState and Ordinary name one value: the base state a posture
/// rests in. Unknown is the default and never blocks another motion.
/// </summary>
public enum MotionPlaybackRequestKind
{
    Unknown,
    Base,
    BaseState = Base,
    Ordinary = Base,
    Spot,
    Temporary,
    Transition,
    Drag,
    DragReaction
}
