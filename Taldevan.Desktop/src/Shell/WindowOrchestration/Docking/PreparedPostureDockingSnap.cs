/*
 * Immutable result of PostureDockingEvaluator.PrepareSnap: the original candidate, the current
 * window and surface it was checked against, the full candidate projection, the floor inset and
 * the computed window position. CreateNonDragLandingPlan copies these into a NonDragLandingPlan,
 * keeping only the projection's identity rather than the whole projection.
 */
using System;
using Avalonia;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

public sealed record PreparedPostureDockingSnap
{
    private readonly PostureDockingCandidate candidate;
    private readonly DockingWindowGeometrySnapshot window;
    private readonly SitSurfaceSnapshot surface;
    private readonly StageGroundingProjection candidateProjection;
    private readonly int effectiveFloorInsetPhysical;
    private readonly PixelPoint snapWindowPosition;

    /// <summary>
    /// Internal, so instances come from inside the assembly, such as PrepareSnap after its checks.
    /// The constructor itself only checks for nulls and runs Validate on the window and projection;
    /// it does not check the position.
    /// </summary>
    internal PreparedPostureDockingSnap(
        PostureDockingCandidate candidate,
        DockingWindowGeometrySnapshot window,
        SitSurfaceSnapshot surface,
        StageGroundingProjection candidateProjection,
        int effectiveFloorInsetPhysical,
        PixelPoint snapWindowPosition)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        window.Validate();
        ArgumentNullException.ThrowIfNull(surface);
        ArgumentNullException.ThrowIfNull(candidateProjection);
        candidateProjection.Validate();

        this.candidate = candidate;
        this.window = window;
        this.surface = surface;
        this.candidateProjection = candidateProjection;
        this.effectiveFloorInsetPhysical = effectiveFloorInsetPhysical;
        this.snapWindowPosition = snapWindowPosition;
    }

    public PostureDockingCandidate Candidate => candidate;
    public DockingWindowGeometrySnapshot Window => window;
    public SitSurfaceSnapshot Surface => surface;
    public StageGroundingProjection CandidateProjection => candidateProjection;
    public int EffectiveFloorInsetPhysical => effectiveFloorInsetPhysical;
    public PixelPoint SnapWindowPosition => snapWindowPosition;

    public NonDragLandingPlan CreateNonDragLandingPlan() =>
        new(
            Window,
            Surface,
            CandidateProjection.Identity,
            EffectiveFloorInsetPhysical,
            SnapWindowPosition);
}
