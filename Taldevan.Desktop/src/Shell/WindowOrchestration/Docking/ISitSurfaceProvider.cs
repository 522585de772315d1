namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Source of the surfaces a character can sit on.
/// </summary>
public interface ISitSurfaceProvider
{
}
