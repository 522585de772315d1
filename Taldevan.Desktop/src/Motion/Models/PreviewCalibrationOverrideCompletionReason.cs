namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// Why a Preview calibration override ended. Only Failed and the unreconciled writes need normal
/// motion to be issued again.
/// </summary>
public enum PreviewCalibrationOverrideCompletionReason
{
    Apply,
    Clear,
    Cancel,
    PageLeave,
    TransportReset,
    ModelContextFailed,
    Failed,
    UploadUnreconciled,
    RuntimeUnreconciled,
    ModelIntentSuperseded
}
