/*
 * Carries placement results and grounding clamp inputs: one record pairs the chat and dock
 * positions, and the other holds the auto-grounding flag with a context and current state that
 * stay null when omitted.
 */
using Avalonia;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

public sealed record OverlayPlacement(PixelPoint ChatPosition, PixelPoint DockPosition);

public sealed record GroundingWindowClampInput
{
    public GroundingWindowClampInput(
        bool autoGroundingEnabled,
        GroundingClampContext? context = null,
        GroundingClampCurrentState? currentState = null)
    {
        AutoGroundingEnabled = autoGroundingEnabled;
        Context = context;
        CurrentState = currentState;
    }

    public bool AutoGroundingEnabled { get; }

    public GroundingClampContext? Context { get; }

    public GroundingClampCurrentState? CurrentState { get; }
}
