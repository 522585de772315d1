namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Keeps the sit surfaces of the resolved work areas.
/// </summary>
internal interface IWorkAreaSitSurfaceRuntimeProvider
{
    bool Update(IEnumerable<ResolvedWorkAreaScreenObservation> observations);

    bool Reinitialize(IEnumerable<ResolvedWorkAreaScreenObservation> observations);

    SitSurfaceProviderSnapshot CaptureSnapshot();
}
