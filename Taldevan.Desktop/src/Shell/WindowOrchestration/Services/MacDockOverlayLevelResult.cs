namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

/// <summary>
/// Handles and levels resolved while lifting a window to the dock level, and the step that failed.
/// </summary>
internal readonly record struct MacDockOverlayLevelResult(
    nint SourceWindowHandle,
    nint VisibleWindowHandle,
    long? RequestedLevel,
    long? AppliedLevel,
    MacDockOverlayLevelFailure Failure)
{
    /// <summary>The level was set and read back without any failed step.</summary>
    public bool IsApplied => Failure == MacDockOverlayLevelFailure.None;
}
