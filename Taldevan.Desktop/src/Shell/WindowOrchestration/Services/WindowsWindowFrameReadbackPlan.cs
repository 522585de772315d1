/*
 * Failure reasons and the bound source used when reading back a Windows window frame: DWM extended
 * bounds or the window rect.
 */
using Avalonia;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

internal enum WindowsWindowFrameReadbackFailure
{
    None,
    Unsupported,
    WindowUnavailable,
    WindowInvalid,
    NativeReadbackFailed
}

internal enum WindowsWindowFrameReadbackSource
{
    None,
    DwmExtendedFrameBounds,
    WindowRect
}
