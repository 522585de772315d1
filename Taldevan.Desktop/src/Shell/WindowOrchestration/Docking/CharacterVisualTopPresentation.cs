/*
 * Converts a renderer-reported visual top edge, given in CSS pixels within a viewport, into a
 * physical-pixel screen Y and a dock anchor one safety margin above it. It also supplies a checked
 * half-open pixel rectangle whose factory rejects empty extents and edges that overflow Int32. The
 * calculation is a pure try-function: any invalid, non-finite or non-representable input returns
 * false, and the out values are then left at zero.
 */
using Avalonia;

using Taldevan.Desktop.Features.CharacterRenderer.Models;

using System;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

// Derives the renderer-owned presentation top edge into the shell's physical-pixel frame
// without reading or mutating window geometry.
internal static class CharacterVisualTopPresentation
{
    /// <summary>
    /// Device-independent pixels; multiplied by the screen scaling to get physical pixels, so 16 at
    /// scaling 1.5 becomes 24.
    /// </summary>
    private const double DockSafetyMarginDip = 16;

    public static bool TryCalculateDockAboveAnchorY(
        CharacterVisualTopEvent? visualTop,
        PixelPoint visiblePresentationPosition,
        PixelSize presentationSize,
        double screenScaling,
        out int visualTopY,
        out int dockAboveAnchorY,
        out int safetyMarginPhysical)
    {
        // The outs are zeroed first so that every false return below leaves them at zero.
        visualTopY = 0;
        dockAboveAnchorY = 0;
        safetyMarginPhysical = 0;
        // Null or inactive renderer state yields no anchor. Active state must carry a finite,
        // viewport-local top edge.
        if (visualTop is not { Active: true }
            || !IsValidVisualTop(visualTop)
            || presentationSize.Width <= 0
            || presentationSize.Height <= 0
            || !double.IsFinite(screenScaling)
            || screenScaling <= 0)
        {
            return false;
        }

        // The renderer sends CSS-pixel geometry. Convert its viewport-height ratio into the
        // shell's physical frame before adding the current visible presentation origin.
        var topInPresentationSize = visualTop.TopCssY * presentationSize.Height;
        // The product is formed before the division, so a finite but huge height times the CSS top
        // can reach infinity and is rejected here.
        if (!double.IsFinite(topInPresentationSize))
        {
            return false;
        }

        // Scales the CSS top by presentation height over viewport height: TopCssY 200 in an 800
        // CSS-px viewport with a 1200 px presentation gives 300, and a visible Y of 100 then gives
        // a visual top of 400.
        var topInPresentationPixels = topInPresentationSize / visualTop.ViewportHeightCssPx;
        var visualTopYValue = visiblePresentationPosition.Y + topInPresentationPixels;
        // At scaling 1.5 this is 24.0, so the example above yields a dock anchor of 400 - 24 =
        // 376.
        var safetyMargin = DockSafetyMarginDip * screenScaling;
        if (!double.IsFinite(topInPresentationPixels)
            || !double.IsFinite(visualTopYValue)
            || !double.IsFinite(safetyMargin))
        {
            return false;
        }

        // AwayFromZero rounds 400.5 to 401 and -400.5 to -401, instead of rounding halves to even.
        var roundedVisualTopY = Math.Round(visualTopYValue, MidpointRounding.AwayFromZero);
        var roundedSafetyMargin = Math.Round(safetyMargin, MidpointRounding.AwayFromZero);
        // Range checks come before the int casts, because casting an out-of-range double to int
        // gives no meaningful value.
        if (roundedVisualTopY < int.MinValue
            || roundedVisualTopY > int.MaxValue
            || roundedSafetyMargin < 0
            || roundedSafetyMargin > int.MaxValue)
        {
            return false;
        }

        var visualTop32 = (int)roundedVisualTopY;
        // The margin is at least one physical pixel, so the anchor always lies strictly above the
        // visual top even when a very small scaling rounds the margin to 0.
        var safetyMarginPhysical32 = Math.Max(1, (int)roundedSafetyMargin);
        // The subtraction is done in long so that a visual top near int.MinValue cannot wrap
        // around.
        var dockAbove64 = (long)visualTop32 - safetyMarginPhysical32;
        if (dockAbove64 is < int.MinValue or > int.MaxValue)
        {
            return false;
        }

        // The outs are assigned only after every check has passed.
        visualTopY = visualTop32;
        safetyMarginPhysical = safetyMarginPhysical32;
        dockAboveAnchorY = (int)dockAbove64;
        return true;
    }

    /// <summary>
    /// Requires finite, positive viewport extents and a top within [0, viewport height], which
    /// keeps the top-to-height ratio in [0, 1] and the division above away from zero.
    /// </summary>
    private static bool IsValidVisualTop(CharacterVisualTopEvent visualTop) =>
        double.IsFinite(visualTop.TopCssY)
        && double.IsFinite(visualTop.ViewportWidthCssPx)
        && visualTop.ViewportWidthCssPx > 0
        && double.IsFinite(visualTop.ViewportHeightCssPx)
        && visualTop.ViewportHeightCssPx > 0
        && visualTop.TopCssY >= 0
        && visualTop.TopCssY <= visualTop.ViewportHeightCssPx;
}

/// <summary>
/// A checked half-open PixelRect (Left inclusive, Right exclusive; Top inclusive, Bottom exclusive).
/// Construction proves positive extents and representable edges; containment therefore only compares.
/// </summary>
internal readonly record struct CheckedPixelRect
{
    /// <summary>
    /// Private, so an instance can only come from Create and always carries validated edges.
    /// </summary>
    private CheckedPixelRect(int left, int top, int right, int bottom)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }

    public int Left { get; }

    public int Top { get; }

    public int Right { get; }

    public int Bottom { get; }

    /// <summary>
    /// Throws ArgumentOutOfRangeException against the caller's parameter name instead of returning
    /// a failure value.
    /// </summary>
    public static CheckedPixelRect Create(PixelRect value, string parameterName)
    {
        if (value.Width <= 0)
        {
            throw new ArgumentOutOfRangeException(parameterName, "Pixel rectangle width must be positive.");
        }
        if (value.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(parameterName, "Pixel rectangle height must be positive.");
        }

        // Edges are summed in long: X = int.MaxValue - 5 with Width 10 gives a right edge past
        // int.MaxValue, which is rejected below.
        var right = (long)value.X + value.Width;
        var bottom = (long)value.Y + value.Height;
        if (right is < int.MinValue or > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "Pixel rectangle right edge must fit in an Int32.");
        }
        if (bottom is < int.MinValue or > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "Pixel rectangle bottom edge must fit in an Int32.");
        }

        return new CheckedPixelRect(value.X, value.Y, (int)right, (int)bottom);
    }

    // Exclusive Right and Bottom edges may coincide with this rectangle's own.
    public bool Contains(CheckedPixelRect other) =>
        other.Left >= Left
        && other.Top >= Top
        && other.Right <= Right
        && other.Bottom <= Bottom;
}
