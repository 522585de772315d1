namespace Taldevan.Desktop.Features.Motion.Services;

/// <summary>
/// Every value other than Allowed names why a request was refused.
/// </summary>
public enum MotionArbitrationDecision
{
    Allowed,
    RejectedDuringSpeaking,
    RejectedByPendingDrag,
    RejectedByPendingTransition,
    RejectedByPendingRequest,
    RejectedByCurrentPlayback
}
