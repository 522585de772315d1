namespace Taldevan.Desktop.Features.Motion.Services;

/// <summary>
/// What follows a failed base motion: try the next candidate tier, clean up after a cancel, wait
/// for a reissue after a supersede, or stop.
/// </summary>
internal enum BaseMotionFailureDisposition
{
    AdvanceCandidate,
    Cleanup,
    AwaitReissue,
    Stop
}
