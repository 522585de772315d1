namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Gives the work-area clamp boundary of one screen.
/// </summary>
internal interface IDesktopGroundingWorkAreaClampSource
{
    bool TryCaptureWorkAreaClampSnapshot(
        string screenIdentity,
        out GroundingWorkAreaClampSnapshot? snapshot);
}
