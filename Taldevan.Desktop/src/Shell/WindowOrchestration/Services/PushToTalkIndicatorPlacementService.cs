/*
 * Places a push-to-talk indicator as a fixed-size visible surface, centered horizontally near the
 * bottom of a working area, inside a host window padded by a margin on every side. DIP sizes
 * become pixels through the given scaling, and positions are computed in long with checked
 * arithmetic. Any overflow is reported as an out-of-range working area.
 */
using Avalonia;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

public readonly record struct PushToTalkIndicatorPlacement(PixelPoint HostPosition, PixelRect VisibleSurfaceBounds);

public static class PushToTalkIndicatorPlacementService
{
    public const int VisibleSurfaceWidthDip = 340;
    public const int VisibleSurfaceHeightDip = 62;
    public const int HostMarginDip = 32;
    /// <summary>
    /// With these constants the host is 404 by 126 DIP: the visible surface plus 32 on each side.
    /// </summary>
    public const int HostWidthDip = VisibleSurfaceWidthDip + HostMarginDip * 2;
    public const int HostHeightDip = VisibleSurfaceHeightDip + HostMarginDip * 2;
    public const int BottomInsetDip = 24;

    public static PushToTalkIndicatorPlacement Calculate(PixelRect workingArea, double scaling)
    {
        if (workingArea.Width <= 0 || workingArea.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(workingArea));

        // Non-finite, zero or negative scaling falls back to 1 instead of failing.
        var overlayScaling = double.IsFinite(scaling) && scaling > 0 ? scaling : 1;
        var visibleWidth = ScaleDip(VisibleSurfaceWidthDip, overlayScaling);
        var visibleHeight = ScaleDip(VisibleSurfaceHeightDip, overlayScaling);
        var hostMargin = ScaleDip(HostMarginDip, overlayScaling);
        var bottomInset = ScaleDip(BottomInsetDip, overlayScaling);

        try
        {
            // At scaling 1, a 1920-wide area at X 0 gives (1920 - 340) / 2 = 790.
            var visibleX = checked(
                workingArea.X + (long)(workingArea.Width - visibleWidth) / 2);
            // At scaling 1, an area at Y 0 with height 1080 puts the surface top at 1080 - 24 - 62
            // = 994.
            var visibleY = checked(
                (long)workingArea.Y + workingArea.Height - bottomInset - visibleHeight);
            var hostX = checked(visibleX - hostMargin);
            var hostY = checked(visibleY - hostMargin);

            var visibleBounds = checked(new PixelRect(
                (int)visibleX,
                (int)visibleY,
                visibleWidth,
                visibleHeight));
            return new PushToTalkIndicatorPlacement(
                new PixelPoint(checked((int)hostX), checked((int)hostY)),
                visibleBounds);
        }
        catch (OverflowException)
        {
            throw new ArgumentOutOfRangeException(nameof(workingArea));
        }
    }

    private static int ScaleDip(int value, double scaling)
    {
        // At scaling 1.25 the 62 DIP height becomes 77.5, rounded away from zero to 78; results
        // below one pixel throw.
        var scaled = Math.Round(value * scaling, MidpointRounding.AwayFromZero);
        if (scaled is < 1 or > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(scaling));

        return (int)scaled;
    }
}
