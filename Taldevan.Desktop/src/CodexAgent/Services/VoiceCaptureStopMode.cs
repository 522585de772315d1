namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// What a stopped capture does with the audio it holds.
/// </summary>
public enum VoiceCaptureStopMode
{
    Discard,
    Finalize,
    Preserve,
}
