using System;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Client snapshot supplied by an in-client canvas preflight before native DPI conversion.
/// </summary>
internal readonly record struct MotionCanvasMetricsSnapshot
{
    /// <summary>CSS viewport height for the canvas coordinate system.</summary>
    public required double ViewportHeightCssPx { get; init; }

    /// <summary>CSS viewport width for the canvas coordinate system.</summary>
    public required double ViewportWidthCssPx { get; init; }

    /// <summary>Canvas layout-box width in CSS pixels.</summary>
    public required double CanvasClientWidthCssPx { get; init; }

    /// <summary>Canvas layout-box height in CSS pixels.</summary>
    public required double CanvasClientHeightCssPx { get; init; }

    /// <summary>Canvas border-box left edge relative to the same client origin in CSS pixels.</summary>
    public required double CanvasRectLeftCssPx { get; init; }

    /// <summary>Canvas border-box top edge in CSS pixels.</summary>
    public required double CanvasRectTopCssPx { get; init; }

    /// <summary>Canvas border-box width in CSS pixels.</summary>
    public required double CanvasRectWidthCssPx { get; init; }

    /// <summary>Canvas border-box height in CSS pixels.</summary>
    public required double CanvasRectHeightCssPx { get; init; }

    /// <summary>CSS-to-physical X scale reported for native client-area sizing and diagnostics.</summary>
    public required double BrowserDevicePixelRatioX { get; init; }

    /// <summary>CSS-to-physical Y scale reported for native client-area sizing and diagnostics.</summary>
    public required double BrowserDevicePixelRatioY { get; init; }

    /// <summary>Whether `visualViewport.offsetTop` was available when the metrics were captured.</summary>
    public required bool VisualViewportOffsetTopAvailable { get; init; }

    /// <summary>Visual viewport top offset in CSS pixels when available.</summary>
    public required double VisualViewportOffsetTop { get; init; }

    /// <summary>Whether the canvas element carries a non-`none` CSS transform.</summary>
    public required bool HasCssTransform { get; init; }

    /// <summary>Whether the canvas element has any non-zero border width.</summary>
    public required bool HasCssBorder { get; init; }

    /// <summary>Whether the canvas element has any non-zero padding.</summary>
    public required bool HasCssPadding { get; init; }
}

/// <summary>Native WebView-frame metrics converted into one physical-pixel coordinate system.</summary>
internal readonly record struct MotionNativeCanvasMetricsSnapshot
{
    /// <summary>Native client-area width in physical pixels.</summary>
    public required int NativeFrameWidthPhysical { get; init; }

    /// <summary>Native client-area height in physical pixels.</summary>
    public required int NativeFrameHeightPhysical { get; init; }

    /// <summary>WebView client-area X origin relative to the native frame in physical pixels.</summary>
    public required double ClientLeftFromFramePhysical { get; init; }

    /// <summary>WebView client-area Y origin relative to the native frame in physical pixels.</summary>
    public required double ClientTopFromFramePhysical { get; init; }

    /// <summary>WebView client-area width in physical pixels.</summary>
    public required double ClientWidthPhysical { get; init; }

    /// <summary>WebView client-area height in physical pixels.</summary>
    public required double ClientHeightPhysical { get; init; }

    /// <summary>WebView client layout width in logical pixels.</summary>
    public required double ClientWidthLogical { get; init; }

    /// <summary>WebView client layout height in logical pixels.</summary>
    public required double ClientHeightLogical { get; init; }

    /// <summary>WebView visual bounds X origin in logical pixels.</summary>
    public required double WebViewBoundsXLogical { get; init; }

    /// <summary>WebView visual bounds Y origin in logical pixels.</summary>
    public required double WebViewBoundsYLogical { get; init; }

    /// <summary>WebView visual bounds width in logical pixels.</summary>
    public required double WebViewBoundsWidthLogical { get; init; }

    /// <summary>WebView visual bounds height in logical pixels.</summary>
    public required double WebViewBoundsHeightLogical { get; init; }
}

/// <summary>Logical title-bar placement converted to physical pixels for co-contact calibration.</summary>
internal readonly record struct MotionLogicalGroundingPlacement
{
    /// <summary>Physical Y coordinate of the logical title-bar bottom edge.</summary>
    public required int FloorYPhysical { get; init; }

    /// <summary>Physical Y coordinate of the logical title-bar top edge.</summary>
    public required int LogicalTopYPhysical { get; init; }

    /// <summary>Physical logical-title-bar height.</summary>
    public required int LogicalHeightPhysical { get; init; }
}

/// <summary>Computed contact and native-frame placement after co-contact calibration.</summary>
internal readonly record struct MotionCalibratedWindowTransformResult
{
    /// <summary>
    /// The explicit constructor and Deconstruct keep the positional shape of a record while the
    /// properties stay init-settable.
    /// </summary>
    public MotionCalibratedWindowTransformResult(
        double ContactCssY,
        double CssToPhysicalYScale,
        double CanvasTopFromFramePhysical,
        int ContactFromFramePhysical,
        int NativeTopYPhysical)
    {
        this.ContactCssY = ContactCssY;
        this.CssToPhysicalYScale = CssToPhysicalYScale;
        this.CanvasTopFromFramePhysical = CanvasTopFromFramePhysical;
        this.ContactFromFramePhysical = ContactFromFramePhysical;
        this.NativeTopYPhysical = NativeTopYPhysical;
    }

    /// <summary>Grounding contact Y coordinate in CSS pixels.</summary>
    public double ContactCssY { get; init; }

    /// <summary>CSS-to-physical Y scale measured from client-area and viewport heights.</summary>
    public double CssToPhysicalYScale { get; init; }

    /// <summary>Native canvas client-origin Y coordinate relative to the native frame in physical pixels.</summary>
    public double CanvasTopFromFramePhysical { get; init; }

    /// <summary>Grounding contact Y distance below the native frame top in physical pixels.</summary>
    public int ContactFromFramePhysical { get; init; }

    /// <summary>Calibrated native frame top Y coordinate in physical pixels.</summary>
    public int NativeTopYPhysical { get; init; }

    public void Deconstruct(
        out double ContactCssY,
        out double CssToPhysicalYScale,
        out double CanvasTopFromFramePhysical,
        out int ContactFromFramePhysical,
        out int NativeTopYPhysical)
    {
        ContactCssY = this.ContactCssY;
        CssToPhysicalYScale = this.CssToPhysicalYScale;
        CanvasTopFromFramePhysical = this.CanvasTopFromFramePhysical;
        ContactFromFramePhysical = this.ContactFromFramePhysical;
        NativeTopYPhysical = this.NativeTopYPhysical;
    }
}

/// <summary>
/// Computes ContactFromFramePhysical and NativeTopYPhysical from the co-contact Y to the native frame Y.
/// <para>
/// This calculation is pure: it does not read or mutate runtime calibration state and has no side effects.
/// </para>
/// </summary>
internal static class MotionCalibratedWindowTransform
{
    /// <summary>Lower clamp for one accepted calibrated grounding offset.</summary>
    private const double MinimumGroundingOffsetMeters = -2;

    /// <summary>Upper clamp for one accepted calibrated grounding offset.</summary>
    private const double MaximumGroundingOffsetMeters = 2;

    /// <summary>Calculates ContactFromFramePhysical and NativeTopYPhysical when every co-contact input fits the supported full-client layout.</summary>
    public static bool TryCalculate(
        MotionContactProjectionSnapshot projection,
        MotionCanvasMetricsSnapshot canvas,
        MotionNativeCanvasMetricsSnapshot native,
        MotionLogicalGroundingPlacement logicalPlacement,
        out MotionCalibratedWindowTransformResult result,
        out MotionCalibratedWindowTransformFailure failure)
    {
        // Every failure path returns this default, so callers must test the return value or
        // failure and not read the result on false.
        result = default;

        // Reject grounding offsets outside the accepted calibration range.
        if (!double.IsFinite(projection.GroundingOffsetMeters)
            || projection.GroundingOffsetMeters is < MinimumGroundingOffsetMeters or > MaximumGroundingOffsetMeters)
        {
            failure = MotionCalibratedWindowTransformFailure.InvalidCalibration;
            return false;
        }

        // Reject physical projection calibration values that must be usable before converting contact to canvas pixels.
        if (!double.IsFinite(projection.WorldZeroCssY)
            || !double.IsFinite(projection.CssPixelsPerMeter)
            || projection.CssPixelsPerMeter <= 0)
        {
            failure = MotionCalibratedWindowTransformFailure.InvalidProjection;
            return false;
        }

        // Calibration must have published a usable in-client canvas geometry snapshot before native conversion.
        if (!HasValidCanvasMetrics(canvas))
        {
            failure = MotionCalibratedWindowTransformFailure.InvalidCanvasMetrics;
            return false;
        }

        // Native DPI conversion must have finite frame and client-area dimensions before coordinates can be combined.
        if (!HasValidNativeMetrics(native))
        {
            failure = MotionCalibratedWindowTransformFailure.InvalidNativeMetrics;
            return false;
        }

        // Reject impossible logical floor geometry.
        if (logicalPlacement.LogicalHeightPhysical <= 0
            || (long)logicalPlacement.LogicalTopYPhysical + logicalPlacement.LogicalHeightPhysical != logicalPlacement.FloorYPhysical)
        {
            failure = MotionCalibratedWindowTransformFailure.InvalidLogicalPlacement;
            return false;
        }

        // Only a full-client canvas layout is supported.
        if (!HasSupportedFullClientLayout(canvas, native))
        {
            failure = MotionCalibratedWindowTransformFailure.UnsupportedCanvasLayout;
            return false;
        }

        // Project the grounding contact into canvas CSS pixels.
        double contactCssY = projection.WorldZeroCssY + projection.GroundingOffsetMeters * projection.CssPixelsPerMeter;

        // CSS-to-physical Y scale from the physical client-area height and the CSS viewport height.
        double cssToPhysicalYScale = native.ClientHeightPhysical / canvas.ViewportHeightCssPx;

        // The dimension checks exclude zero and non-finite inputs, yet the division can still
        // overflow to infinity or underflow to zero for extreme values; either would make every
        // later physical coordinate meaningless.
        if (!double.IsFinite(cssToPhysicalYScale) || cssToPhysicalYScale <= 0)
        {
            failure = MotionCalibratedWindowTransformFailure.InvalidScale;
            return false;
        }

        // First combine the native client-area origin with the CSS canvas origin; rounding is performed once after this sum.
        double canvasTopFromFramePhysical = native.ClientTopFromFramePhysical + canvas.CanvasRectTopCssPx * cssToPhysicalYScale;

        // First calculate contact directly below the native frame top; this keeps the floor invariant semantically explicit.
        double contactFromFrameYHighPrecision = canvasTopFromFramePhysical + contactCssY * cssToPhysicalYScale;

        // contactCssY can overflow when a large offset multiplies a large pixels-per-meter value
        // even though each input is finite; the checks run before any comparison so NaN never
        // slips through a range test.
        if (!double.IsFinite(contactCssY)
            || !double.IsFinite(canvasTopFromFramePhysical)
            || !double.IsFinite(contactFromFrameYHighPrecision))
        {
            failure = MotionCalibratedWindowTransformFailure.ArithmeticOverflow;
            return false;
        }

        // Contact projected outside the measured canvas indicates stale or invalid calibration; do not move from unrelated margins.
        if (contactCssY < 0 || contactCssY > canvas.CanvasClientHeightCssPx)
        {
            failure = MotionCalibratedWindowTransformFailure.ContactOutsideCanvas;
            return false;
        }

        // Round only after the complete physical-pixel expression has been calculated.
        double roundedContactFromFrame = Math.Round(contactFromFrameYHighPrecision, MidpointRounding.AwayFromZero);
        // Math.Round returns a double, so a huge finite value could exceed the int range; casting
        // it unchecked would give an undefined-looking result, hence the explicit bound test
        // before the cast.
        if (roundedContactFromFrame is < int.MinValue or > int.MaxValue)
        {
            failure = MotionCalibratedWindowTransformFailure.ArithmeticOverflow;
            return false;
        }

        // The cast is safe here because the rounded value was just shown to fit in int, and
        // rounding already made it integral.
        int contactFromFramePhysical = (int)roundedContactFromFrame;

        // A contact above the frame or below the measured client area cannot safely drive native movement.
        if (contactFromFramePhysical < 0
            || contactFromFramePhysical > native.NativeFrameHeightPhysical
            || contactFromFramePhysical > native.ClientHeightPhysical)
        {
            failure = MotionCalibratedWindowTransformFailure.ContactOutsideNativeFrame;
            return false;
        }

        // Subtracting in long keeps a floor near int.MinValue minus a large contact from wrapping;
        // the range check below then rejects it instead of casting a wrapped value. Example: floor
        // 1040, contact 300 gives a frame top of 740, so the contact row lands exactly on the
        // floor edge.
        long nativeTopYPhysical = (long)logicalPlacement.FloorYPhysical - contactFromFramePhysical;
        if (nativeTopYPhysical is < int.MinValue or > int.MaxValue)
        {
            failure = MotionCalibratedWindowTransformFailure.ArithmeticOverflow;
            return false;
        }

        result = new MotionCalibratedWindowTransformResult(
            contactCssY,
            cssToPhysicalYScale,
            canvasTopFromFramePhysical,
            contactFromFramePhysical,
            (int)nativeTopYPhysical);
        failure = MotionCalibratedWindowTransformFailure.None;
        return true;
    }

    /// <summary>Returns whether canvas dimensions are present for an in-client CSS coordinate system.</summary>
    private static bool HasValidCanvasMetrics(MotionCanvasMetricsSnapshot canvas)
    {
        return IsFinitePositive(canvas.ViewportWidthCssPx)
            && IsFinitePositive(canvas.ViewportHeightCssPx)
            && IsFinitePositive(canvas.CanvasClientWidthCssPx)
            && IsFinitePositive(canvas.CanvasClientHeightCssPx)
            && double.IsFinite(canvas.CanvasRectLeftCssPx)
            && double.IsFinite(canvas.CanvasRectTopCssPx)
            && IsFinitePositive(canvas.CanvasRectWidthCssPx)
            && IsFinitePositive(canvas.CanvasRectHeightCssPx);
    }

    /// <summary>Returns whether native frame and WebView client geometry are present for DPI conversion.</summary>
    private static bool HasValidNativeMetrics(MotionNativeCanvasMetricsSnapshot native)
    {
        // Frame dimensions are ints, so only positivity needs checking; the double values also
        // reject NaN and infinity.
        if (native.NativeFrameWidthPhysical <= 0
            || native.NativeFrameHeightPhysical <= 0
            || !double.IsFinite(native.ClientLeftFromFramePhysical)
            || !double.IsFinite(native.ClientTopFromFramePhysical)
            || !IsFinitePositive(native.ClientWidthPhysical)
            || !IsFinitePositive(native.ClientHeightPhysical)
            || !IsFinitePositive(native.ClientWidthLogical)
            || !IsFinitePositive(native.ClientHeightLogical)
            || !double.IsFinite(native.WebViewBoundsXLogical)
            || !double.IsFinite(native.WebViewBoundsYLogical)
            || !IsFinitePositive(native.WebViewBoundsWidthLogical)
            || !IsFinitePositive(native.WebViewBoundsHeightLogical))
        {
            return false;
        }

        // The client rectangle must lie fully inside the frame; the sums are checked for
        // finiteness because two large finite values can add to infinity.
        double clientRight = native.ClientLeftFromFramePhysical + native.ClientWidthPhysical;
        double clientBottom = native.ClientTopFromFramePhysical + native.ClientHeightPhysical;
        return double.IsFinite(clientRight)
            && double.IsFinite(clientBottom)
            && native.ClientLeftFromFramePhysical >= 0
            && native.ClientTopFromFramePhysical >= 0
            && clientRight <= native.NativeFrameWidthPhysical
            && clientBottom <= native.NativeFrameHeightPhysical;
    }

    /// <summary>
    /// Checks that the canvas fills the CSS viewport and the WebView bounds match its client area.
    /// </summary>
    private static bool HasSupportedFullClientLayout(
        MotionCanvasMetricsSnapshot canvas,
        MotionNativeCanvasMetricsSnapshot native)
    {
        // Contact transforms assume the canvas fills the CSS viewport and the WebView starts at the native frame top.
        return canvas.CanvasRectLeftCssPx == 0
            && canvas.CanvasRectTopCssPx == 0
            && canvas.CanvasRectWidthCssPx == canvas.ViewportWidthCssPx
            && canvas.CanvasRectHeightCssPx == canvas.ViewportHeightCssPx
            && canvas.CanvasClientWidthCssPx == canvas.ViewportWidthCssPx
            && canvas.CanvasClientHeightCssPx == canvas.ViewportHeightCssPx
            && !canvas.HasCssTransform
            && !canvas.HasCssBorder
            && !canvas.HasCssPadding
            && native.ClientTopFromFramePhysical == 0
            && native.WebViewBoundsXLogical == 0
            && native.WebViewBoundsYLogical == 0
            && native.WebViewBoundsWidthLogical == native.ClientWidthLogical
            && native.WebViewBoundsHeightLogical == native.ClientHeightLogical;
    }

    /// <summary>Returns whether one measured dimension can participate in finite calibration arithmetic.</summary>
    private static bool IsFinitePositive(double value)
    {
        return double.IsFinite(value) && value > 0;
    }
}
