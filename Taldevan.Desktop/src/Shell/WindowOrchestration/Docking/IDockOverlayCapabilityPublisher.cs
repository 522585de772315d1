namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Publishes whether the dock overlay is eligible; Publish returns false when nothing changed.
/// </summary>
internal interface IDockOverlayCapabilityPublisher
{
    DockOverlayCapabilitySnapshot CaptureSnapshot();

    bool Publish(bool isEligible);
}
