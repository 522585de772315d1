/*
 * Decides whether a currently eligible dock-overlay window must be invalidated, which happens when
 * the source is unresolved, either handle is zero, the tracked and resolved handles differ, or the
 * visible window is about to change.
 */
using System;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

internal static class MacDockOverlayCapabilityTransitionPolicy
{
    internal static bool RequiresInvalidation(
        bool isCurrentlyEligible,
        bool sourceResolved,
        nint trackedSourceWindowHandle,
        nint resolvedSourceWindowHandle,
        bool visibleWindowWillChange)
    {
        // An ineligible window never needs invalidation, whatever the other inputs say.
        if (!isCurrentlyEligible)
        {
            return false;
        }

        return !sourceResolved
            || resolvedSourceWindowHandle == IntPtr.Zero
            || trackedSourceWindowHandle == IntPtr.Zero
            || trackedSourceWindowHandle != resolvedSourceWindowHandle
            || visibleWindowWillChange;
    }
}
