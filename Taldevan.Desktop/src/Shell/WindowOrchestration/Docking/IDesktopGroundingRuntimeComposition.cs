namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Wires the projection source and the live window host into the grounding runtime.
/// </summary>
internal interface IDesktopGroundingRuntimeComposition
{
    void AttachProjectionSource(IGroundingStageProjectionSnapshotSource projectionSource);

    void AttachHost(IDesktopGroundingRuntimeHost host);

    bool DetachHost(IDesktopGroundingRuntimeHost host);
}
