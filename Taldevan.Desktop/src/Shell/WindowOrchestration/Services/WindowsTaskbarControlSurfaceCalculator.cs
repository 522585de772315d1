/*
 * Layout choices and placement availability states for a Windows taskbar control surface.
 */
using Avalonia;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

public enum WindowsTaskbarControlLayout
{
    Unavailable,
    Full,
    MoveOnly
}

public enum WindowsTaskbarControlPlacementStatus
{
    Unavailable,
    TemporarilyHidden,
    Available
}
