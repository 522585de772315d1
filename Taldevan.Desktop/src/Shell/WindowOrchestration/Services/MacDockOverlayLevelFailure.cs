/*
 * Failure reasons for raising a macOS window to the dock level, from handle resolution through
 * level readback and ordering.
 */
using Avalonia.Controls;
using Avalonia.Platform;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

internal enum MacDockOverlayLevelFailure
{
    None,
    SourceWindowUnavailable,
    VisibleWindowUnavailable,
    DockLevelQueryFailed,
    DockLevelOverflow,
    LevelSetFailed,
    LevelReadbackFailed,
    LevelReadbackMismatch,
    WindowOrderingFailed,
    NativeCallFailed
}
