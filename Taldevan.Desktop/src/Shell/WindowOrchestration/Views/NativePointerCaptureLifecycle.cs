/*
 * Acquire outcomes and lifecycle states for a native pointer capture, from acquiring through
 * release.
 */
namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Views;

internal enum NativePointerCaptureAcquireOutcome
{
    Acquired,
    RejectedBusy,
    RejectedNotCaptured,
    CleanupPending
}

internal enum NativePointerCaptureState
{
    Acquiring,
    Active,
    Releasing,
    CleanupPending,
    Released
}
