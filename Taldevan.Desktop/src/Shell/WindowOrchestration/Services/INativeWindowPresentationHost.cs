/*
 * Native window presentation: a support check, applying a pixel position, and reading the visible
 * frame in physical pixels, given a fallback size.
 */
using Avalonia;
using Avalonia.Controls;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

internal interface INativeWindowPresentationHost
{
    bool IsSupported { get; }

    bool TryApplyPosition(Window window, PixelPoint position);

    bool TryReadVisibleFrame(Window window, PixelSize fallbackPhysicalSize, out PixelRect visibleFramePhysical);
}
