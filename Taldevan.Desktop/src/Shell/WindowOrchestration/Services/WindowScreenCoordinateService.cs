/*
 * Returns pointer and window positions in screen pixels. When followActiveDesktop is set, it first
 * asks MacWindowInputInterop, and if that lookup reports false it falls back to Avalonia's
 * PointToScreen or Window.Position. As a result, both methods always return true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

/// <summary>
/// ポインタ位置とウィンドウ位置をスクリーン座標で取得する共通座標変換。
/// </summary>
public sealed class WindowScreenCoordinateService : IWindowScreenCoordinateService
{
    public bool TryGetPointerScreenPoint(
        Window window,
        Point localPoint,
        bool followActiveDesktop,
        out PixelPoint screenPoint)
    {
        if (followActiveDesktop &&
            MacWindowInputInterop.TryGetMouseScreenPosition(window.Screens, out screenPoint))
        {
            return true;
        }

        // Reached when followActiveDesktop is false or the interop lookup returned false.
        // localPoint is used only on this path.
        screenPoint = window.PointToScreen(localPoint);
        return true;
    }

    public bool TryGetVisibleWindowPosition(
        Window window,
        bool followActiveDesktop,
        out PixelPoint position)
    {
        if (followActiveDesktop &&
            MacWindowInputInterop.TryGetVisibleWindowPosition(
                window.TryGetPlatformHandle(),
                window.Screens,
                out position))
        {
            return true;
        }

        position = window.Position;
        return true;
    }
}
