/*
 * Pairs a found taskbar handle with the searched monitor rectangle. It is usable only when no
 * failure is recorded and the handle is nonzero.
 */
using Avalonia;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

internal readonly record struct WindowsTaskbarWindowLookupResult(
    nint TaskbarHandle,
    PixelRect TargetMonitorBounds,
    WindowsTaskbarWindowLookupFailure Failure)
{
    internal bool IsAvailable =>
        Failure == WindowsTaskbarWindowLookupFailure.None &&
        TaskbarHandle != IntPtr.Zero;
}
