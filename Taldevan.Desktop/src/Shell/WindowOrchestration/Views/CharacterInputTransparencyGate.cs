using Taldevan.Desktop.Features.CharacterRenderer.Models;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Views;

/// <summary>
/// Decides whether the character window lets clicks pass through. The window takes mouse input
/// only while moving is armed, the pointer is over the character, or the renderer holds a pointer
/// capture; otherwise clicks reach the windows below.
/// </summary>
internal sealed class CharacterInputTransparencyGate
{
    private WindowInteractionMode _interactionMode;
    private bool _pointerHit;
    private bool _pointerCaptureActive;

    internal bool ShouldIgnoreMouseEvents =>
        _interactionMode != WindowInteractionMode.MoveArmed
        && !_pointerHit
        && !_pointerCaptureActive;

    internal void SetInteractionMode(WindowInteractionMode mode)
    {
        _interactionMode = mode;
    }

    internal void SetPointerHit(bool hit)
    {
        _pointerHit = hit;
    }

    internal void SetPointerCaptureActive(bool active)
    {
        _pointerCaptureActive = active;
    }

    /// <summary>
    /// Forgets hit and capture, keeping the interaction mode.
    /// </summary>
    internal void ResetPointerInteraction()
    {
        _pointerHit = false;
        _pointerCaptureActive = false;
    }
}
