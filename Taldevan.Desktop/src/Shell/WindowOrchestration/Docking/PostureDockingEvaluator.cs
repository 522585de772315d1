/*
 * Decides, in two stages, whether a window's displayed floor is close enough to a sit surface to
 * dock onto it. SelectCandidate scans the surfaces on the window's screen whose horizontal span
 * contains the window's centre. Among those within a threshold, it picks the one whose Y is
 * nearest the floor. PrepareSnap is then called with fresh state and checks that the projection,
 * window geometry, surface geometry and ordering are all unchanged. Only then does it compute the
 * window position that puts the floor on the surface; any mismatch or arithmetic overflow yields
 * null.
 */
using System;
using System.Collections.Generic;
using Avalonia;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

public sealed class PostureDockingEvaluator
{
    /// <summary>
    /// Snap distance in logical pixels, converted to physical pixels on each call using the window
    /// scaling; for example, 48 at scaling 1.25 rounds to 60.
    /// </summary>
    private const double CandidateThresholdLogicalPixels = 48d;

    public PostureDockingCandidate? SelectCandidate(
        DockingWindowGeometrySnapshot window,
        StageGroundingProjection displayedProjection,
        IReadOnlyList<DockingSitSurfaceCandidate> surfaces)
    {
        window.Validate();
        ArgumentNullException.ThrowIfNull(displayedProjection);
        displayedProjection.Validate();
        ArgumentNullException.ThrowIfNull(surfaces);
        DockingSitSurfaceCandidateSet.Validate(surfaces, nameof(surfaces));

        // There is no candidate if any of these fails: the projection must be for the same screen
        // and exact scaling as the window, its floor inset must not overflow, and the scaled
        // threshold must fit in an int.
        if (!ProjectionMatchesWindow(displayedProjection.Identity, window)
            || !TryGetEffectiveFloorInsetPhysical(displayedProjection, out int floorInset)
            || !TryRoundPhysical(
                CandidateThresholdLogicalPixels,
                window.Scaling,
                out int threshold))
        {
            return null;
        }

        // Computed in long so a window near the int limits cannot overflow. For example, Y 100,
        // height 600 and inset 20 give a floor at 680.
        var displayedFloorYPhysical =
            (long)window.Position.Y
            + window.PhysicalSize.Height
            - floorInset;
        DockingSitSurfaceCandidate? bestCandidate = null;
        long bestDelta = long.MaxValue;

        foreach (DockingSitSurfaceCandidate ordered in surfaces)
        {
            SitSurfaceSnapshot candidate = ordered.Surface;
            if (!string.Equals(
                    candidate.ScreenIdentity,
                    window.ScreenIdentity,
                    StringComparison.Ordinal)
                || !ContainsWindowCenterX(window, candidate))
            {
                continue;
            }

            var delta = AbsoluteDifference(
                displayedFloorYPhysical,
                candidate.YPhysical);
            // Drops surfaces beyond the threshold and surfaces farther than the best so far; equal
            // distances go on to the tie-break below. With a floor at 680 and a threshold of 60, a
            // surface at Y 700 gives a delta of 20 and is kept.
            if (delta > threshold || delta > bestDelta)
            {
                continue;
            }

            // Equal nearest-surface offsets use dependency-owned z-order, not
            // left-edge proximity or source order in the input list.
            if (delta == bestDelta
                && bestCandidate is not null
                && ordered.FrontToBackIndex >= bestCandidate.FrontToBackIndex)
            {
                continue;
            }

            // A strictly closer surface replaces the best, and so does an equally close one with a
            // lower FrontToBackIndex. For example, two surfaces at delta 20 with indices 3 and 1
            // resolve to index 1 whichever comes first.
            bestCandidate = ordered;
            bestDelta = delta;
        }

        return bestCandidate is null
            ? null
            : new PostureDockingCandidate(
                window,
                bestCandidate,
                displayedProjection,
                displayedFloorYPhysical,
                bestDelta,
                threshold);
    }

    /// <summary>
    /// Returns null whenever the state captured by SelectCandidate differs from the current state,
    /// so no position is computed from stale geometry. A negative expected revision throws
    /// ArgumentOutOfRangeException instead.
    /// </summary>
    public PreparedPostureDockingSnap? PrepareSnap(
        PostureDockingCandidate candidate,
        long expectedRequestedProjectionRevision,
        StageGroundingProjection candidateProjection,
        StageProjectionIdentity currentProjectionIdentity,
        DockingWindowGeometrySnapshot currentWindow,
        IReadOnlyList<DockingSitSurfaceCandidate> currentSurfaces)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(candidateProjection);
        candidateProjection.Validate();
        currentProjectionIdentity.Validate();
        currentWindow.Validate();
        ArgumentNullException.ThrowIfNull(currentSurfaces);
        DockingSitSurfaceCandidateSet.Validate(currentSurfaces, nameof(currentSurfaces));
        if (expectedRequestedProjectionRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedRequestedProjectionRevision));
        }

        // The projection must be both the requested revision and the current one, keep the
        // viewport revision seen at selection, and match the current window's screen and scaling.
        // The window must also equal the candidate's, so any move or resize cancels the snap.
        if (candidateProjection.Identity.ProjectionRevision
                != expectedRequestedProjectionRevision
            || candidateProjection.Identity != currentProjectionIdentity
            || candidateProjection.Identity.ViewportRevision
                != candidate.DisplayedProjection.Identity.ViewportRevision
            || !ProjectionMatchesWindow(candidateProjection.Identity, currentWindow)
            || currentWindow != candidate.Window)
        {
            return null;
        }

        // Looks the surface up by identity in the current list. It must appear exactly once and
        // keep its ordering revision, z-index, geometry, screen and containment of the window
        // centre.
        DockingSitSurfaceCandidate? currentOrdered =
            FindSingleCurrentSurface(candidate.Surface.Identity, currentSurfaces);
        if (currentOrdered is null
            || candidate.OrderingRevision != currentOrdered.OrderingRevision
            || candidate.FrontToBackIndex != currentOrdered.FrontToBackIndex
            || !HasSameGeometry(candidate.Surface, currentOrdered.Surface)
            || !string.Equals(
                currentOrdered.Surface.ScreenIdentity,
                currentWindow.ScreenIdentity,
                StringComparison.Ordinal)
            || !ContainsWindowCenterX(currentWindow, currentOrdered.Surface)
            || !TryGetEffectiveFloorInsetPhysical(
                candidateProjection,
                out int floorInset))
        {
            return null;
        }

        SitSurfaceSnapshot currentSurface = currentOrdered.Surface;
        // Inverse of the displayed floor formula, so the window's floor lands on the surface:
        // surface Y 700, inset 20 and height 600 give a window Y of 120. X is left unchanged.
        var resultingWindowY = (long)currentSurface.YPhysical
            + floorInset
            - currentWindow.PhysicalSize.Height;
        if (resultingWindowY < int.MinValue || resultingWindowY > int.MaxValue)
        {
            return null;
        }

        return new PreparedPostureDockingSnap(
            candidate,
            currentWindow,
            currentSurface,
            candidateProjection,
            floorInset,
            new PixelPoint(
                currentWindow.Position.X,
                (int)resultingWindowY));
    }

    private static bool ProjectionMatchesWindow(
        StageProjectionIdentity projection,
        DockingWindowGeometrySnapshot window) =>
        string.Equals(
            projection.ScreenIdentity,
            window.ScreenIdentity,
            StringComparison.Ordinal)
        && projection.Scaling.Equals(window.Scaling);

    /// <summary>
    /// Returns null both when no surface has the identity and when more than one does, so an
    /// ambiguous list never yields a match.
    /// </summary>
    private static DockingSitSurfaceCandidate? FindSingleCurrentSurface(
        SurfaceIdentity identity,
        IReadOnlyList<DockingSitSurfaceCandidate> currentSurfaces)
    {
        DockingSitSurfaceCandidate? match = null;
        foreach (DockingSitSurfaceCandidate ordered in currentSurfaces)
        {
            if (!Equals(ordered.Surface.Identity, identity))
            {
                continue;
            }

            if (match is not null)
            {
                return null;
            }

            match = ordered;
        }

        return match;
    }

    private static bool HasSameGeometry(
        SitSurfaceSnapshot expected,
        SitSurfaceSnapshot current) =>
        Equals(expected.Identity, current.Identity)
        && expected.GeometryRevision == current.GeometryRevision
        && string.Equals(
            expected.ScreenIdentity,
            current.ScreenIdentity,
            StringComparison.Ordinal)
        && expected.YPhysical == current.YPhysical
        && expected.XStartPhysical == current.XStartPhysical
        && expected.XEndPhysical == current.XEndPhysical;

    private static bool ContainsWindowCenterX(
        DockingWindowGeometrySnapshot window,
        SitSurfaceSnapshot surface)
    {
        // Uses doubled coordinates so an odd width needs no fractional centre. X 100 and width 301
        // give 501, which lies within a surface spanning 250 to 260 (500 to 520 doubled); both
        // edges are inclusive.
        var windowCenterX2 = window.Position.X * 2L + window.PhysicalSize.Width;
        return windowCenterX2 >= surface.XStartPhysical * 2L
            && windowCenterX2 <= surface.XEndPhysical * 2L;
    }

    private static long AbsoluteDifference(long left, long right) =>
        left >= right
            ? left - right
            : right - left;

    private static bool TryRoundPhysical(
        double logicalPixels,
        double scaling,
        out int physicalPixels)
    {
        // Rounds half away from zero. A non-finite or out-of-range product reports failure with 0
        // rather than throwing.
        double exact = Math.Round(
            logicalPixels * scaling,
            MidpointRounding.AwayFromZero);
        if (!double.IsFinite(exact)
            || exact is < int.MinValue or > int.MaxValue)
        {
            physicalPixels = 0;
            return false;
        }

        physicalPixels = (int)exact;
        return true;
    }

    private static bool TryGetEffectiveFloorInsetPhysical(
        StageGroundingProjection projection,
        out int effectiveFloorInsetPhysical)
    {
        // Reading the projection's inset can throw OverflowException; only that exception is
        // turned into a false result.
        try
        {
            effectiveFloorInsetPhysical = projection.EffectiveFloorInsetPhysical;
            return true;
        }
        catch (OverflowException)
        {
            effectiveFloorInsetPhysical = 0;
            return false;
        }
    }
}
