namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Reads the current dock overlay capability.
/// </summary>
internal interface IDockOverlayCapabilitySource
{
    DockOverlayCapabilitySnapshot CaptureSnapshot();
}
