/*
 * Reasons a native window landing presentation evaluation can fail, with None for success; the
 * names cover input, target, drag, revision, screen, scaling, generation and contact checks.
 */
using Avalonia.Controls;
using Taldevan.Shared.BackendDesktop;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

internal enum NativeWindowLandingPresentationEvaluationFailure
{
    None,
    InvalidInput,
    TargetMismatch,
    DragActive,
    PresentationTargetMismatch,
    PresentationInactive,
    PlaybackMismatch,
    PresentationRevisionStale,
    WindowPoseRevisionMismatch,
    LogicalScreenMismatch,
    VisibleScreenMismatch,
    ScalingMismatch,
    WindowGenerationMismatch,
    ObservationRevisionStale,
    ContactCalculationFailed,
    ContactMismatch
}
