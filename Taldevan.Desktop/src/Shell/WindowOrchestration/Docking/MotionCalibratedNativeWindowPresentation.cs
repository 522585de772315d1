/*
 * Turns a motion presentation event's ground-contact projection into native window positions.
 * TryCalculatePosition moves a window vertically so that the contact point lands where the logical
 * window's bottom would be. TryCalculateActualContactY reports the screen Y of the contact for a
 * window that is already placed. Both use one shared contact calculation, which rejects inactive
 * events and out-of-range projection values. Every method reports failure by returning false.
 */
using Avalonia;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
internal static class MotionCalibratedNativeWindowPresentation {
    public static bool TryCalculatePosition(PixelPoint logicalPosition, double logicalHeight, double surfaceCoordinateScale, MotionWindowPresentationEvent presentation, out PixelPoint presentationPosition) {
        // On failure the out value stays at the unchanged logical position.
        presentationPosition = logicalPosition;
        if (!double.IsFinite(logicalHeight) || logicalHeight <= 0d || !double.IsFinite(surfaceCoordinateScale)
            || surfaceCoordinateScale <= 0d || !TryCalculateContactCssY(presentation, out var contactY)) return false;
        var logicalContactY = logicalHeight * surfaceCoordinateScale;
        var presentationContactY = contactY * surfaceCoordinateScale;
        var logicalPresentationBottom = logicalPosition.Y + logicalContactY;
        // Example: logicalHeight 400 and scale 1.5 give 600, contact 300 CSS gives 450, position Y
        // 100 gives bottom 700, so the window moves to Y 250.
        var y = logicalPresentationBottom - presentationContactY;
        if (!double.IsFinite(logicalContactY) || !double.IsFinite(presentationContactY)
            || !double.IsFinite(logicalPresentationBottom) || !double.IsFinite(y)) return false;
        var rounded = Math.Round(y, MidpointRounding.AwayFromZero);
        if (rounded is < int.MinValue or > int.MaxValue) return false;
        presentationPosition = new(logicalPosition.X, (int)rounded);
        return true;
    }
    public static bool TryCalculateActualContactY(MotionWindowPresentationEvent presentation, PixelPoint visiblePresentationPosition, PixelSize presentationSize, out int contactY) {
        contactY = 0;
        if (presentationSize.Height <= 0 || !TryCalculateContactCssY(presentation, out var contactCssY)) return false;
        // Maps CSS pixels to presentation pixels as presentation height over viewport height. The
        // viewport height was already checked positive by the contact calculation above.
        var pixelsPerCssPixel = presentationSize.Height / presentation.ViewportHeightCssPx;
        var contactPixel = contactCssY * pixelsPerCssPixel;
        var actualY = visiblePresentationPosition.Y + contactPixel;
        if (!double.IsFinite(actualY) || actualY is < int.MinValue or > int.MaxValue) return false;
        contactY = (int)Math.Round(actualY, MidpointRounding.AwayFromZero);
        return true;
    }
    private static bool TryCalculateContactCssY(MotionWindowPresentationEvent presentation, out double contactCssY) {
        contactCssY = 0d;
        if (!presentation.Active || !IsValidProjection(presentation)) return false;
        // Contact is the world-zero line plus the grounding offset in CSS pixels, e.g. 300 + 0.5 ×
        // 100 = 350, and it must lie within the viewport.
        contactCssY = presentation.WorldZeroCssY + presentation.GroundingOffsetMeters * presentation.CssPixelsPerMeter;
        return double.IsFinite(contactCssY)
            && contactCssY >= 0d
            && contactCssY <= presentation.ViewportHeightCssPx;
    }
    /// <summary>
    /// The grounding offset is limited to ±2 meters, and every scale and size must be finite and
    /// positive.
    /// </summary>
    private static bool IsValidProjection(MotionWindowPresentationEvent presentation) =>
        double.IsFinite(presentation.GroundingOffsetMeters)
        && presentation.GroundingOffsetMeters is >= -2d and <= 2d
        && double.IsFinite(presentation.WorldZeroCssY)
        && presentation.WorldZeroCssY >= 0d
        && double.IsFinite(presentation.CssPixelsPerMeter)
        && presentation.CssPixelsPerMeter > 0d
        && double.IsFinite(presentation.ViewportHeightCssPx)
        && presentation.ViewportHeightCssPx > 0d
        && double.IsFinite(presentation.DevicePixelRatio)
        && presentation.DevicePixelRatio > 0d;
}
