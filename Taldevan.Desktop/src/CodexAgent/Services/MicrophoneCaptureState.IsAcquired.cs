namespace Taldevan.Desktop.Features.CodexAgent.Services;

internal readonly partial record struct MicrophoneCaptureState
{
    /// <summary>
    /// A real lease is never zero, so any non-zero lease means someone holds the microphone.
    /// </summary>
    public bool IsAcquired => LeaseId != 0L;
}
