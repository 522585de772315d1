namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// Recovery chosen for a failed Preview base motion. RetryBase is the same value as RetryMotion:
/// the base motion is issued again.
/// </summary>
public enum PreviewBaseMotionRecoveryKind
{
    RetryMotion,
    RetryBase = RetryMotion,
    ReloadModelContext,
    NotRetryable
}
