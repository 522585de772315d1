using Avalonia;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Live window behind the grounding runtime: reads its pose and the work areas, and moves it.
/// </summary>
internal interface IDesktopGroundingRuntimeHost
{
    event Action<SettleOrigin>? WindowGeometryChanged;

    bool TryCaptureWindow(out DesktopGroundingWindowObservation? observation);

    bool TryCaptureWorkAreas(out IReadOnlyList<WorkAreaScreenObservation> observations);

    void MoveWindow(PixelPoint position, SettleOrigin origin);
}
