/*
 * Windows-native window operations: handle validity, frame bounds from DWM or the plain window
 * rect, top-level enumeration, class names, monitor bounds and extended styles. The two mutating
 * calls set topmost or move a window to the top without activating it, and both return a native
 * error code.
 */
using Avalonia;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

internal interface IWindowsWindowNativePort
{
    bool IsSupported { get; }

    bool IsWindow(nint windowHandle);

    bool TryGetDwmExtendedFrameBounds(nint windowHandle, out WindowsNativeWindowRect bounds);

    bool TryGetWindowRectPixels(nint windowHandle, out WindowsNativeWindowRect bounds);

    bool TryEnumerateTopLevelWindows(out IReadOnlyList<nint> windowHandles);

    bool TryGetWindowClassName(nint windowHandle, out string className);

    bool TryGetMonitorBounds(nint windowHandle, out PixelRect bounds);

    bool TrySetTopmostNoActivate(nint windowHandle, out int nativeErrorCode);

    bool TryMoveToTopNoActivate(nint windowHandle, out int nativeErrorCode);

    bool TryGetExtendedWindowStyle(nint windowHandle, out long extendedStyle);
}
