/*
 * Immutable record describing the sit surface that PostureDockingEvaluator.SelectCandidate chose
 * for a window, together with the measurements behind that choice. It flattens the chosen
 * DockingSitSurfaceCandidate into its surface, ordering revision and front-to-back index.
 * PrepareSnap later compares these against a fresh surface list and rejects the snap if ordering
 * or geometry has changed.
 */
using System;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

public sealed record PostureDockingCandidate
{
    private readonly DockingWindowGeometrySnapshot window;
    private readonly SitSurfaceSnapshot surface;
    private readonly long orderingRevision;
    private readonly int frontToBackIndex;
    private readonly StageGroundingProjection displayedProjection;
    /// <summary>
    /// Physical Y of the window's displayed floor: the window's top plus its physical height, minus
    /// the effective floor inset.
    /// </summary>
    private readonly long displayedFloorYPhysical;
    /// <summary>
    /// Absolute distance between the displayed floor and the surface Y. SelectCandidate only builds
    /// a candidate when this is at most ThresholdPhysical.
    /// </summary>
    private readonly long verticalDeltaPhysical;
    private readonly int thresholdPhysical;

    internal PostureDockingCandidate(
        DockingWindowGeometrySnapshot initialWindow,
        DockingSitSurfaceCandidate surfaceCandidate,
        StageGroundingProjection displayedProjection,
        long displayedFloorYPhysical,
        long verticalDeltaPhysical,
        int thresholdPhysical)
    {
        initialWindow.Validate();
        ArgumentNullException.ThrowIfNull(surfaceCandidate);
        ArgumentNullException.ThrowIfNull(displayedProjection);
        displayedProjection.Validate();

        window = initialWindow;
        surface = surfaceCandidate.Surface;
        orderingRevision = surfaceCandidate.OrderingRevision;
        frontToBackIndex = surfaceCandidate.FrontToBackIndex;
        this.displayedProjection = displayedProjection;
        this.displayedFloorYPhysical = displayedFloorYPhysical;
        this.verticalDeltaPhysical = verticalDeltaPhysical;
        this.thresholdPhysical = thresholdPhysical;
    }

    public DockingWindowGeometrySnapshot Window => window;
    public DockingWindowGeometrySnapshot InitialWindow => Window;
    public SitSurfaceSnapshot Surface => surface;
    public long OrderingRevision => orderingRevision;
    public int FrontToBackIndex => frontToBackIndex;
    public StageGroundingProjection DisplayedProjection => displayedProjection;
    public long DisplayedFloorYPhysical => displayedFloorYPhysical;
    public long VerticalDeltaPhysical => verticalDeltaPhysical;
    public int ThresholdPhysical => thresholdPhysical;
}
