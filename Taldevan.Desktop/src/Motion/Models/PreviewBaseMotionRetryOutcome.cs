namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// Accepted is declared first, so an unset outcome reads as accepted.
/// </summary>
public enum PreviewBaseMotionRetryOutcome
{
    Accepted,
    AlreadyPending,
    NotRetryable,
    StaleOrSuperseded
}
