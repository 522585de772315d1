/*
 * Holds immutable, validated inputs for docking decisions: a request to project a stage for a
 * settle revision, a sit-surface candidate paired with its raw physical inset, and a
 * character-posture snapshot that combines window geometry, candidate surfaces, drag state and an
 * optional displayed projection. Each constructor rejects bad input before assigning anything. The
 * posture snapshot unwraps its surfaces into candidates so the candidate-set check can run over
 * them. HasCurrentDisplayedProjection then reports whether the stored projection still matches
 * this snapshot's operation, screen and scaling.
 */
namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

public sealed record GroundingStageProjectionRequest
{
    public GroundingStageProjectionRequest(
        GroundingOperationCorrelation correlation,
        long settleRevision,
        StageGroundingProjectionContext projectionContext,
        double floorInsetCssPx,
        GroundingStageProjectionPurpose purpose)
    {
        correlation.Validate();
        projectionContext.Validate();

        // Unlike GroundingSettleOperationKey, this accepts a settle revision of 0 and rejects only
        // negatives.
        if (settleRevision < 0)
            throw new ArgumentOutOfRangeException(nameof(settleRevision));
        // NaN and both infinities fail IsFinite, so only finite values from 0 upward pass, for
        // example 0 or 12.5 but not -1.
        if (!double.IsFinite(floorInsetCssPx) || floorInsetCssPx < 0)
            throw new ArgumentOutOfRangeException(nameof(floorInsetCssPx));
        // An integer cast to the enum that matches no declared member is rejected.
        if (!Enum.IsDefined(purpose))
            throw new ArgumentOutOfRangeException(nameof(purpose));

        Correlation = correlation;
        SettleRevision = settleRevision;
        ProjectionContext = projectionContext;
        FloorInsetCssPx = floorInsetCssPx;
        Purpose = purpose;
    }

    public GroundingOperationCorrelation Correlation { get; }

    public long SettleRevision { get; }

    public StageGroundingProjectionContext ProjectionContext { get; }

    public double FloorInsetCssPx { get; }

    public GroundingStageProjectionPurpose Purpose { get; }
}

public sealed record ProjectableSitSurfaceSnapshot
{
    /// <summary>
    /// Surface, OrderingRevision and FrontToBackIndex below all read through to the wrapped
    /// candidate, so the only value this type adds is the non-negative raw inset.
    /// </summary>
    public ProjectableSitSurfaceSnapshot(
        DockingSitSurfaceCandidate candidate,
        int rawInsetPhysical)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        if (rawInsetPhysical < 0)
            throw new ArgumentOutOfRangeException(nameof(rawInsetPhysical));

        Candidate = candidate;
        RawInsetPhysical = rawInsetPhysical;
    }

    public DockingSitSurfaceCandidate Candidate { get; }

    public SitSurfaceSnapshot Surface => Candidate.Surface;

    public long OrderingRevision => Candidate.OrderingRevision;

    public int FrontToBackIndex => Candidate.FrontToBackIndex;

    public int RawInsetPhysical { get; }
}

public sealed record CharacterPostureDockingSnapshot
{
    public CharacterPostureDockingSnapshot(
        GroundingOperationCorrelation correlation,
        DockingWindowGeometrySnapshot window,
        IReadOnlyList<ProjectableSitSurfaceSnapshot> surfaces,
        PhysicalDragStateSnapshot physicalDragState,
        StageGroundingProjection? displayedProjection = null,
        GroundingOperationCorrelation? displayedProjectionCorrelation = null)
    {
        correlation.Validate();
        window.Validate();
        physicalDragState.Validate();
        ArgumentNullException.ThrowIfNull(surfaces);

        // Copying to an array means later changes to the caller's list do not reach Surfaces,
        // which wraps this same array read-only.
        var materializedSurfaces = surfaces.ToArray();
        var candidates = new DockingSitSurfaceCandidate[materializedSurfaces.Length];

        for (var index = 0; index < materializedSurfaces.Length; index++)
        {
            var candidate = materializedSurfaces[index];
            var surface = candidate?.Surface;
            // Catches both a null entry and an entry whose candidate has a null Surface, because
            // candidate?.Surface yields null in either case.
            if (surface is null)
            {
                throw new ArgumentException(
                    "A docking snapshot cannot contain a null surface entry.",
                    nameof(surfaces));
            }

            // The null-forgiving operator is sound here: reaching this line requires a non-null
            // Surface, which requires a non-null entry.
            candidates[index] = candidate!.Candidate;

            // A WorkArea identity must name the screen, by ordinal comparison, that the surface
            // geometry was captured on.
            if (surface.Identity is SurfaceIdentity.WorkArea workArea &&
                !string.Equals(
                    workArea.ScreenIdentity,
                    surface.ScreenIdentity,
                    StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "A WorkArea identity and its captured geometry must belong to the same screen.",
                    nameof(surfaces));
            }
        }

        // The set check runs only after every entry has passed the per-entry checks above, so it
        // never sees a null candidate.
        DockingSitSurfaceCandidateSet.Validate(candidates, nameof(surfaces));

        // This throws when exactly one of the pair is present: projection null with correlation
        // null gives true != true, which passes, while projection set with correlation null gives
        // false != true, which throws.
        if ((displayedProjection is null) != !displayedProjectionCorrelation.HasValue)
        {
            throw new ArgumentException(
                "A displayed projection and its operation correlation must be supplied together.",
                nameof(displayedProjectionCorrelation));
        }

        displayedProjection?.Validate();

        if (displayedProjectionCorrelation.HasValue)
        {
            var displayedCorrelation = displayedProjectionCorrelation.GetValueOrDefault();
            displayedCorrelation.Validate();
        }

        Correlation = correlation;
        Window = window;
        Surfaces = Array.AsReadOnly(materializedSurfaces);
        PhysicalDragState = physicalDragState;
        DisplayedProjection = displayedProjection;
        DisplayedProjectionCorrelation = displayedProjectionCorrelation;
    }

    public GroundingOperationCorrelation Correlation { get; }

    public DockingWindowGeometrySnapshot Window { get; }

    public IReadOnlyList<ProjectableSitSurfaceSnapshot> Surfaces { get; }

    public PhysicalDragStateSnapshot PhysicalDragState { get; }

    public PhysicalDragStateStamp PhysicalDragStateStamp => PhysicalDragState.StateStamp;

    public PhysicalDragPhase PhysicalDragPhase => PhysicalDragState.Phase;

    public StageGroundingProjection? DisplayedProjection { get; }

    public GroundingOperationCorrelation? DisplayedProjectionCorrelation { get; }

    public PhysicalDragSession? ActivePhysicalDragSession =>
        PhysicalDragState.ActiveSession;

    public bool HasCurrentDisplayedProjection
    {
        get
        {
            var projection = DisplayedProjection;
            // The result is true only when the projection was recorded for this snapshot's own
            // correlation and its identity names the window's screen (ordinal) and scaling; a
            // projection from an earlier operation or another display yields false.
            return projection is not null &&
                DisplayedProjectionCorrelation == Correlation &&
                string.Equals(
                    projection.Identity.ScreenIdentity,
                    Window.ScreenIdentity,
                    StringComparison.Ordinal) &&
                projection.Identity.Scaling.Equals(Window.Scaling);
        }
    }
}
