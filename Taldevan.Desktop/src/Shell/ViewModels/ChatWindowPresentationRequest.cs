/*
 * Describes whether the chat window is shown and whether showing it also activates it, based on
 * the invocation origin.
 */
namespace Taldevan.Desktop.Features.Shell.ViewModels;

public readonly record struct ChatWindowPresentationRequest(
    bool Visible,
    bool ActivateWindow)
{
    public static ChatWindowPresentationRequest FromOrigin(
        bool visible,
        CharacterControlInvocationOrigin origin)
    {
        // Activation is turned off only for the RecoverySurface origin; any other origin activates
        // the window.
        return new ChatWindowPresentationRequest(
            visible,
            ActivateWindow: origin != CharacterControlInvocationOrigin.RecoverySurface);
    }
}
