namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

/// <summary>
/// State the menu bar surface shows: the microphone label and states, and whether chat is open.
/// </summary>
internal sealed record MacMenuBarControlSurfaceSnapshot(
    string MicrophoneAccessibilityLabel,
    bool IsMicrophoneActive,
    bool IsMicrophoneListening,
    bool IsChatActive);
