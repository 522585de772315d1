namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// How a motion set is applied to the current assignments; Autowire is the wizard's first apply.
/// </summary>
public enum MotionSetApplyMode
{
    ReplaceAll,
    FillEmptyOnly,
    Autowire
}
