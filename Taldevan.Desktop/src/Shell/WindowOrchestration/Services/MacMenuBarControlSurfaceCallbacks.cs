namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

/// <summary>
/// What the menu bar surface's buttons do for the session that started it.
/// </summary>
internal sealed record MacMenuBarControlSurfaceCallbacks(
    Action ToggleMicrophone,
    Action ToggleChat,
    Action RestoreDock);
