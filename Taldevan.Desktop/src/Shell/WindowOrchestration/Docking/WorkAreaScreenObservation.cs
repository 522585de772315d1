/*
 * Validated, immutable snapshot of one screen's native geometry. Both identities must be non-blank
 * and are stored trimmed, and scaling must be finite and positive. Bounds and working area pass
 * through CheckedPixelRect, and the working area must lie inside the bounds.
 */
using Avalonia;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Finite native topology observation. Missing WorkingArea geometry is not a
/// zero-length surface; it is represented by the resolved Unavailable state.
/// </summary>
public sealed record WorkAreaScreenObservation
{
    public WorkAreaScreenObservation(
        string screenIdentity,
        string opaqueIdentity,
        PixelRect bounds,
        PixelRect workingArea,
        double scaling)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(screenIdentity);
        ArgumentException.ThrowIfNullOrWhiteSpace(opaqueIdentity);
        if (!double.IsFinite(scaling) || scaling <= 0)
            throw new ArgumentOutOfRangeException(nameof(scaling));

        var checkedBounds = CheckedPixelRect.Create(bounds, nameof(bounds));
        var checkedWorkingArea = CheckedPixelRect.Create(workingArea, nameof(workingArea));
        // A working area reaching outside the bounds throws instead of being clipped.
        if (!checkedBounds.Contains(checkedWorkingArea))
        {
            throw new ArgumentException(
                "The working area must be contained within the screen bounds.",
                nameof(workingArea));
        }

        ScreenIdentity = screenIdentity.Trim();
        OpaqueIdentity = opaqueIdentity.Trim();
        // The original PixelRect values are stored. The checked wrappers are used only for
        // validation.
        Bounds = bounds;
        WorkingArea = workingArea;
        Scaling = scaling;
    }

    public string ScreenIdentity { get; }
    public string OpaqueIdentity { get; }
    public PixelRect Bounds { get; }
    public PixelRect WorkingArea { get; }
    public double Scaling { get; }
}
