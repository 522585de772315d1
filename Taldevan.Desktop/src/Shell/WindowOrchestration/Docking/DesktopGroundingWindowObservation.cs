/*
 * Immutable record of one observed window pose: position, physical size, screen identity, scaling
 * and revision. The constructor checks every argument and throws before any property is assigned,
 * so any instance holds a positive size, finite positive scaling, a revision of at least 1 and a
 * non-blank screen identity.
 */
using Avalonia;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

internal sealed record DesktopGroundingWindowObservation
{
    internal DesktopGroundingWindowObservation(
        PixelPoint position,
        PixelSize physicalSize,
        string screenIdentity,
        double scaling,
        long windowPoseRevision)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(screenIdentity);
        if (physicalSize.Width <= 0 || physicalSize.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(physicalSize));
        }

        // IsFinite rejects NaN and both infinities; a scaling of 1.5 passes, while 0 or -1 fails.
        if (!double.IsFinite(scaling) || scaling <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(scaling));
        }

        if (windowPoseRevision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(windowPoseRevision));
        }

        Position = position;
        PhysicalSize = physicalSize;
        // Trimming lets record equality treat " A" and "A" as the same screen.
        ScreenIdentity = screenIdentity.Trim();
        Scaling = scaling;
        WindowPoseRevision = windowPoseRevision;
    }

    internal PixelPoint Position { get; }

    internal PixelSize PhysicalSize { get; }

    internal string ScreenIdentity { get; }

    internal double Scaling { get; }

    internal long WindowPoseRevision { get; }
}
