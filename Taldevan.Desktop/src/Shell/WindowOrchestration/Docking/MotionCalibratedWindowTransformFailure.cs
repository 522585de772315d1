/*
 * Names the ways a motion-calibrated window transform can fail; None is 0, so a
 * default-initialized value means no failure.
 */
using Taldevan.Shared.BackendDesktop;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

internal enum MotionCalibratedWindowTransformFailure
{
    None = 0,
    InvalidCalibration,
    InvalidProjection,
    InvalidCanvasMetrics,
    InvalidNativeMetrics,
    InvalidLogicalPlacement,
    UnsupportedCanvasLayout,
    InvalidScale,
    ContactOutsideCanvas,
    ContactOutsideNativeFrame,
    ArithmeticOverflow
}
