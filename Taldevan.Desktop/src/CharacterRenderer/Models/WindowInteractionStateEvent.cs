/*
 * Reports the window's interaction mode, whether to force topmost, and accompanying text.
 */
namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public sealed class WindowInteractionStateEvent
{
    public WindowInteractionMode Mode { get; set; }
    public bool ForceTopmost { get; set; }
    public string Message { get; set; } = string.Empty;
}
