namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

/// <summary>
/// An action raised by the menu bar surface of one session generation.
/// </summary>
internal readonly record struct MacMenuBarControlSurfaceActionRequest(
    long SessionGeneration,
    MacMenuBarControlSurfaceAction Action);
