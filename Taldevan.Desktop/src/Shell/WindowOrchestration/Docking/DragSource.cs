namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Where a physical drag started: the native dock window or the renderer page.
/// </summary>
public enum DragSource
{
    DockNative,
    RendererDom
}
