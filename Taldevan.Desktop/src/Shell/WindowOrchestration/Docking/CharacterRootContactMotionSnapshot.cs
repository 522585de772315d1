/*
 * Holds the grounding offset, world-zero line and scale that place ground contact in CSS pixels.
 */
namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
internal readonly record struct MotionContactProjectionSnapshot {
    public double GroundingOffsetMeters { get; init; }
    public double WorldZeroCssY { get; init; }
    public double CssPixelsPerMeter { get; init; }
}
