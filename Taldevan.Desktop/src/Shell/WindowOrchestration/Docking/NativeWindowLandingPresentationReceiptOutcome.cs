/*
 * Two outcomes for a native window landing presentation receipt: accepted or unavailable.
 */
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;
using Taldevan.Shared.BackendDesktop;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

internal enum NativeWindowLandingPresentationReceiptOutcome
{
    Accepted,
    Unavailable
}
