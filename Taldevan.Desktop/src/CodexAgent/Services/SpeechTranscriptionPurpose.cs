namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Why audio is transcribed; the backend receives it as the "purpose" form field.
/// </summary>
public enum SpeechTranscriptionPurpose
{
    Conversation,
    VoiceRecordingValidation,
}
