/*
 * Forwards Update, Reinitialize and CaptureSnapshot unchanged to one privately owned
 * WorkAreaSitSurfaceProvider.
 */
namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

internal sealed class WorkAreaSitSurfaceRuntimeProvider : IWorkAreaSitSurfaceRuntimeProvider
{
    /// <summary>
    /// Created once per instance, so every forwarded call works on the same provider state.
    /// </summary>
    private readonly WorkAreaSitSurfaceProvider _provider = new();

    public bool Update(
        IEnumerable<ResolvedWorkAreaScreenObservation> observations)
    {
        return _provider.Update(observations);
    }

    public bool Reinitialize(
        IEnumerable<ResolvedWorkAreaScreenObservation> observations)
    {
        return _provider.Reinitialize(observations);
    }

    public SitSurfaceProviderSnapshot CaptureSnapshot()
    {
        return _provider.CaptureSnapshot();
    }
}
