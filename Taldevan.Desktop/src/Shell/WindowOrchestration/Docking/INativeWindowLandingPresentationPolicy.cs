using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Tells whether a landing on a target must wait for the native window's presentation receipt.
/// </summary>
public interface INativeWindowLandingPresentationPolicy
{
    bool RequiresNativeWindowLandingPresentationReceipt(CharacterRendererTarget target);
}
