namespace Taldevan.Desktop.Features.CodexAgent.Services;

internal enum VoiceCaptureInterruptionOutcome
{
    Stopped,
    AlreadyStopped,
    /// <summary>
    /// This is the only outcome that makes HasWarning true.
    /// </summary>
    CleanupWarning,
}
