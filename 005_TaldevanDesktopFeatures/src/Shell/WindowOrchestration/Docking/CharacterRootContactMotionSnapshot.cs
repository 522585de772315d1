namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
/// <summary>
/// Projection inputs of the contact point: world zero in CSS pixels, the grounding offset in meters
/// and the meter-to-CSS-pixel scale.
/// </summary>
internal readonly record struct MotionContactProjectionSnapshot {
    public double GroundingOffsetMeters { get; init; }
    public double WorldZeroCssY { get; init; }
    public double CssPixelsPerMeter { get; init; }
}
/// <summary>
/// Canvas and viewport measurements in CSS pixels, with flags for transforms, borders or padding
/// that can make the client and rect sizes differ.
/// </summary>
internal readonly record struct MotionCanvasMetricsSnapshot {
    public double ViewportWidthCssPx { get; init; }
    public double ViewportHeightCssPx { get; init; }
    public double CanvasClientWidthCssPx { get; init; }
    public double CanvasClientHeightCssPx { get; init; }
    public double CanvasRectLeftCssPx { get; init; }
    public double CanvasRectTopCssPx { get; init; }
    public double CanvasRectWidthCssPx { get; init; }
    public double CanvasRectHeightCssPx { get; init; }
    public bool HasCssTransform { get; init; }
    public bool HasCssBorder { get; init; }
    public bool HasCssPadding { get; init; }
}
