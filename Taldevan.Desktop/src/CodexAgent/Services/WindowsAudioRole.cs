namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Core Audio's ERole.
/// </summary>
internal enum WindowsAudioRole
{
    Console = 0,
}
