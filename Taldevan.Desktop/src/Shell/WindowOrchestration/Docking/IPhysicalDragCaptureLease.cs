namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Pointer capture held by a physical drag; released at most once.
/// </summary>
public interface IPhysicalDragCaptureLease
{
    bool IsCaptureActive { get; }

    bool TryReleaseCapture();
}
