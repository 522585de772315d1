namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Motion side of a landing that waits for the native window's presentation receipt.
/// </summary>
internal interface INativeWindowLandingPresentationMotionPort
{
    event Action<NativeWindowLandingPresentationPending>? NativeWindowLandingPresentationPending;

    void ConfigureNativeWindowLandingPresentationPolicy(INativeWindowLandingPresentationPolicy policy);

    bool AcceptNativeWindowLandingPresentation(NativeWindowLandingPresentationPending pending);

    bool RejectNativeWindowLandingPresentation(NativeWindowLandingPresentationPending pending);
}
