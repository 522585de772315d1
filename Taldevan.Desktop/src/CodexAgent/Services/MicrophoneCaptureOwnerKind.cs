namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// The feature that holds the microphone lease.
/// </summary>
public enum MicrophoneCaptureOwnerKind
{
    Conversation,
    ConversationTest,
    PushToTalk,
    VoiceRecording,
    VadTest,
    CharacterTraining,
    Other,
}
