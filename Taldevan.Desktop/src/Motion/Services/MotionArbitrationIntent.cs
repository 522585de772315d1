namespace Taldevan.Desktop.Features.Motion.Services;

/// <summary>
/// What a motion request is for. Drag, Transition and WorkingResult pass while the character is
/// speaking.
/// </summary>
public enum MotionArbitrationIntent
{
    SpecialWaiting,
    ClickReaction,
    Angry,
    WorkingResult,
    Transition,
    Drag
}
