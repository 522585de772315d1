namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Core Audio's EDataFlow.
/// </summary>
internal enum WindowsAudioDataFlow
{
    Render = 0,
    Capture = 1,
}
