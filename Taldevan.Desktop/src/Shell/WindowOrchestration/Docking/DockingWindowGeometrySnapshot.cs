/*
 * Holds one validated observation of a window's placement: position, a positive physical size, a
 * non-blank screen identity, finite positive scaling and a non-negative pose revision. The
 * constructor checks its arguments before assigning anything. The public Validate runs the same
 * checks on the stored values, which matters because a default instance of this struct skips the
 * constructor and carries a null identity and a zero size.
 */
using Avalonia;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Immutable native geometry observation. Callers must capture, reject stale values, then
/// restore an explicitly chosen geometry through a separate action.
/// </summary>
public readonly record struct DockingWindowGeometrySnapshot
{
    public DockingWindowGeometrySnapshot(
        PixelPoint position,
        PixelSize physicalSize,
        string screenIdentity,
        double scaling,
        long windowPoseRevision)
    {
        Validate(physicalSize, screenIdentity, scaling, windowPoseRevision);

        Position = position;
        PhysicalSize = physicalSize;
        // Validation rejects blank identities before trimming, so the stored value is never empty;
        // for example " A " is stored as "A".
        ScreenIdentity = screenIdentity.Trim();
        Scaling = scaling;
        WindowPoseRevision = windowPoseRevision;
    }

    public PixelPoint Position { get; }
    public PixelSize PhysicalSize { get; }
    public string ScreenIdentity { get; }
    public double Scaling { get; }
    public long WindowPoseRevision { get; }

    /// <summary>
    /// Throws for a default instance, because its null ScreenIdentity fails the first check.
    /// </summary>
    public void Validate() =>
        Validate(PhysicalSize, ScreenIdentity, Scaling, WindowPoseRevision);

    private static void Validate(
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

        if (!double.IsFinite(scaling) || scaling <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(scaling));
        }

        if (windowPoseRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(windowPoseRevision));
        }
    }
}
