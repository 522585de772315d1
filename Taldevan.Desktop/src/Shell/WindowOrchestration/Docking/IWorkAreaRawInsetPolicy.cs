namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Resolves the raw work-area inset of one screen under the current dock overlay capability.
/// </summary>
internal interface IWorkAreaRawInsetPolicy
{
    WorkAreaRawInsetResolution Resolve(
        WorkAreaScreenObservation observation,
        DockOverlayCapabilitySnapshot capability);
}
