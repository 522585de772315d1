/*
 * Converts window-local pointer points and window positions into screen pixel coordinates,
 * optionally following the active desktop; each call reports success through its bool return.
 */
using Avalonia;
using Avalonia.Controls;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

public interface IWindowScreenCoordinateService
{
    bool TryGetPointerScreenPoint(Window window, Point localPoint, bool followActiveDesktop, out PixelPoint screenPoint);

    bool TryGetVisibleWindowPosition(Window window, bool followActiveDesktop, out PixelPoint position);
}
