/*
 * Immutable record holding the outcome of a prepared posture snap for a landing that is not driven
 * by a drag: the window and surface snapshots it was checked against, the projection identity, the
 * floor inset and the window position to move to. Instances come from
 * PreparedPostureDockingSnap.CreateNonDragLandingPlan. The constructor validates the window and
 * the projection identity and rejects a null surface.
 */
using System;
using Avalonia;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

public sealed record NonDragLandingPlan
{
    private readonly DockingWindowGeometrySnapshot window;
    private readonly SitSurfaceSnapshot surface;
    private readonly StageProjectionIdentity projection;
    private readonly int effectiveFloorInsetPhysical;
    private readonly PixelPoint snapWindowPosition;

    internal NonDragLandingPlan(
        DockingWindowGeometrySnapshot window,
        SitSurfaceSnapshot surface,
        StageProjectionIdentity projection,
        int effectiveFloorInsetPhysical,
        PixelPoint snapWindowPosition)
    {
        window.Validate();
        ArgumentNullException.ThrowIfNull(surface);
        projection.Validate();

        this.window = window;
        this.surface = surface;
        this.projection = projection;
        this.effectiveFloorInsetPhysical = effectiveFloorInsetPhysical;
        this.snapWindowPosition = snapWindowPosition;
    }

    public DockingWindowGeometrySnapshot Window => window;
    public SitSurfaceSnapshot Surface => surface;
    public StageProjectionIdentity Projection => projection;
    /// <summary>
    /// Alias of Projection; both return the same stored identity.
    /// </summary>
    public StageProjectionIdentity ProjectionIdentity => Projection;
    public int EffectiveFloorInsetPhysical => effectiveFloorInsetPhysical;
    public PixelPoint SnapWindowPosition => snapWindowPosition;
}
