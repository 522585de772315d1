namespace Taldevan.Desktop.Features.Diagnostics.Analytics;

/// <summary>
/// The most recently shown value is placed in each screen snapshot as IndependentScreen.
/// </summary>
internal enum DesktopIndependentScreen
{
    WorkChatWindow,
    VoicepacketCreationWindow,
    ConversationChatOverlay
}
