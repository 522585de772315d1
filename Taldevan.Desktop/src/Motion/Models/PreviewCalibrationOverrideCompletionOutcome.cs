namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// CompletedWithoutRecovery is the default value of an unset outcome.
/// </summary>
public enum PreviewCalibrationOverrideCompletionOutcome
{
    CompletedWithoutRecovery,
    RecoveryScheduled,
    StaleOrSuperseded
}
