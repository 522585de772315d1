/*
 * Lists the placement strategies available for positioning the dock.
 */
namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

public enum DockPlacementMode
{
    LegacyBelow,
    FitBelowOtherwiseAbove,
    ReleaseWarmWorkArea,
    TransientWarmScreen
}
