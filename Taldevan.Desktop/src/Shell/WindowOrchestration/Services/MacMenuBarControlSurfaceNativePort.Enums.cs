namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

/// <summary>
/// Commands a menu bar control surface can raise.
/// </summary>
internal enum MacMenuBarControlSurfaceAction
{
    ToggleMicrophone,
    ToggleChat,
    RestoreDock
}

/// <summary>
/// Unavailable means no surface; MoveOnly offers a reduced set of actions.
/// </summary>
internal enum MacMenuBarControlSurfaceLayout
{
    Unavailable,
    Full,
    MoveOnly,
    /// <summary>The full layout, named for the shell: the controls live in the menu bar.</summary>
    MenuBar = Full,
    /// <summary>The move-only layout, named for the shell: the item only brings the dock back.</summary>
    OffScreenRecovery = MoveOnly
}
