/*
 * Types for pinning a window's grounding to a screen work area, and for checking whether an
 * earlier clamp decision still fits the live state. GroundingWorkAreaClampSnapshot ties a WorkArea
 * surface to its pixel bounds and scaling. GroundingOperationCorrelation groups the renderer owner
 * lease, endpoint stamp and target generation that identify one operation. GroundingClampContext
 * records what a clamp was computed from, and GroundingClampCurrentState describes the present.
 * IsCurrent compares the two field by field. Every constructor throws on inconsistent input, so a
 * built instance already holds the cross-field rules that later code depends on.
 */
using Avalonia;
using Taldevan.Desktop.Features.CharacterRenderer.Models;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// A work-area boundary whose surface line must coincide with the bottom edge of the given bounds,
/// on the same screen.
/// </summary>
public sealed record GroundingWorkAreaClampSnapshot
{
    public GroundingWorkAreaClampSnapshot(
        SitSurfaceSnapshot surface,
        PixelRect bounds,
        double scaling)
    {
        ArgumentNullException.ThrowIfNull(surface);
        var validatedBounds = CheckedPixelRect.Create(bounds, nameof(bounds));
        // Only WorkArea-tagged surfaces are accepted; the cast in the next check depends on this
        // test having passed.
        if (surface.Identity is not SurfaceIdentity.WorkArea)
        {
            throw new ArgumentException(
                "A grounding clamp boundary must be tagged with a WorkArea surface.",
                nameof(surface));
        }
        // The screen inside the identity and the screen the geometry was captured on must match
        // exactly, using an ordinal, case-sensitive comparison.
        if (!string.Equals(
                ((SurfaceIdentity.WorkArea)surface.Identity).ScreenIdentity,
                surface.ScreenIdentity,
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The WorkArea identity and surface geometry must belong to the same screen.",
                nameof(surface));
        }
        // The surface must lie along the bottom edge and span it: bounds with Left 0, Right 1920
        // and Bottom 1040 need XStart 0, XEnd 1920 and Y 1040, compared against the rectangle
        // returned by CheckedPixelRect.Create.
        if (surface.YPhysical != validatedBounds.Bottom
            || surface.XStartPhysical != validatedBounds.Left
            || surface.XEndPhysical != validatedBounds.Right)
        {
            throw new ArgumentException(
                "The WorkArea surface geometry must describe the supplied bounds.",
                nameof(surface));
        }
        // NaN, infinities, zero and negative scaling are all rejected.
        if (!double.IsFinite(scaling) || scaling <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(scaling));
        }

        Surface = surface;
        Bounds = bounds;
        Scaling = scaling;
    }

    public SitSurfaceSnapshot Surface { get; }
    public PixelRect Bounds { get; }
    public double Scaling { get; }
}

/// <summary>
/// As a record struct, equality compares all three stored values, so IsCurrent's inequality check
/// catches a change in any one of them.
/// </summary>
public readonly record struct GroundingOperationCorrelation
{
    public GroundingOperationCorrelation(
        RendererOwnerLease ownerLease,
        RendererEndpointLifecycleStamp endpoint,
        long targetGeneration)
    {
        OwnerLease = ownerLease;
        Endpoint = endpoint;
        TargetGeneration = targetGeneration;
        // A default instance skips this constructor, so consumers such as the constructors below
        // call Validate again themselves.
        Validate();
    }

    public RendererOwnerLease OwnerLease { get; }

    public Taldevan.Desktop.Features.CharacterRenderer.Services.CharacterRendererTarget Target =>
        OwnerLease.Target;

    public RendererOwnerLeaseGeneration OwnerLeaseGeneration =>
        OwnerLease.Generation;

    public RendererEndpointLifecycleStamp Endpoint { get; }

    public long TargetGeneration { get; }

    public void Validate()
    {
        // The lease target must be a defined enum value and its generation at least 1, while
        // endpoint generation, navigation version and target generation may be zero but never
        // negative.
        if (!Enum.IsDefined(OwnerLease.Target) || OwnerLease.Generation.Value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(OwnerLease));
        }
        if (Endpoint.Generation.Value < 0 || Endpoint.NavigationVersion.Value < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Endpoint));
        }
        if (TargetGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(TargetGeneration));
        }
    }
}

/// <summary>
/// Captures the correlation, revision, surface, projection and seat line a clamp was computed
/// against, so a later IsCurrent call can tell whether acting on it is still valid.
/// </summary>
public sealed record GroundingClampContext
{
    public GroundingClampContext(
        GroundingOperationCorrelation correlation,
        long clampContextRevision,
        GroundingClampDisposition disposition,
        SitSurfaceSnapshot surface,
        StageProjectionIdentity projection,
        int seatYPhysical,
        int effectiveInsetPhysical,
        PixelPoint? boundWindowPosition = null)
    {
        correlation.Validate();
        if (clampContextRevision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(clampContextRevision));
        }
        if (!Enum.IsDefined(disposition))
        {
            throw new ArgumentOutOfRangeException(nameof(disposition));
        }
        ArgumentNullException.ThrowIfNull(surface);
        projection.Validate();
        if (!string.Equals(
                surface.ScreenIdentity,
                projection.ScreenIdentity,
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The surface and stage projection must belong to the same screen.",
                nameof(projection));
        }
        // The screen check runs only for WorkArea identities; other identity kinds carry no screen
        // to compare.
        if (surface.Identity is SurfaceIdentity.WorkArea identity
            && !string.Equals(
                identity.ScreenIdentity,
                surface.ScreenIdentity,
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "A WorkArea identity and its captured geometry must belong to the same screen.",
                nameof(surface));
        }
        // The seat line must be the captured surface's Y, so both values always agree.
        if (seatYPhysical != surface.YPhysical)
        {
            throw new ArgumentException(
                "The bound seat Y must match the captured surface geometry.",
                nameof(seatYPhysical));
        }
        if (effectiveInsetPhysical < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(effectiveInsetPhysical));
        }
        // BoundWindowPosition has a value exactly when the disposition is FailurePositionHold;
        // every other disposition must leave it null.
        if (disposition == GroundingClampDisposition.FailurePositionHold)
        {
            if (!boundWindowPosition.HasValue)
            {
                throw new ArgumentException(
                    "FailurePositionHold requires its bound window position.",
                    nameof(boundWindowPosition));
            }
        }
        else if (boundWindowPosition.HasValue)
        {
            throw new ArgumentException(
                "Only FailurePositionHold may bind a window position.",
                nameof(boundWindowPosition));
        }

        Correlation = correlation;
        ClampContextRevision = clampContextRevision;
        Disposition = disposition;
        Surface = surface;
        Projection = projection;
        SeatYPhysical = seatYPhysical;
        EffectiveInsetPhysical = effectiveInsetPhysical;
        BoundWindowPosition = boundWindowPosition;
    }

    public GroundingOperationCorrelation Correlation { get; }
    public RendererOwnerLease OwnerLease => Correlation.OwnerLease;
    public Taldevan.Desktop.Features.CharacterRenderer.Services.CharacterRendererTarget Target => Correlation.Target;
    public RendererOwnerLeaseGeneration OwnerLeaseGeneration => Correlation.OwnerLeaseGeneration;
    public RendererEndpointLifecycleStamp Endpoint => Correlation.Endpoint;
    public long TargetGeneration => Correlation.TargetGeneration;
    public long ClampContextRevision { get; }
    public GroundingClampDisposition Disposition { get; }
    public SitSurfaceSnapshot Surface { get; }
    public StageProjectionIdentity Projection { get; }
    public int SeatYPhysical { get; }
    public int EffectiveInsetPhysical { get; }
    public PixelPoint? BoundWindowPosition { get; }

    /// <summary>
    /// Returns false as soon as anything the clamp relied on has moved: another correlation or
    /// revision, a missing current surface or projection, changed geometry or projection, a
    /// projection context on another screen or scale, or a current surface on a different screen
    /// from that context. Scaling uses Equals, so there is no tolerance.
    /// </summary>
    public bool IsCurrent(GroundingClampCurrentState current)
    {
        ArgumentNullException.ThrowIfNull(current);

        if (Correlation != current.Correlation
            || ClampContextRevision != current.ClampContextRevision
            || current.Surface is not { } currentSurface
            || current.Projection is not { } currentProjection
            || !HasMatchingSurfaceGeometry(Surface, currentSurface)
            || !HasMatchingProjection(Projection, currentProjection)
            || !string.Equals(
                current.ProjectionContext.ScreenIdentity,
                Projection.ScreenIdentity,
                StringComparison.Ordinal)
            || !current.ProjectionContext.Scaling.Equals(Projection.Scaling)
            || !string.Equals(
                currentSurface.ScreenIdentity,
                current.ProjectionContext.ScreenIdentity,
                StringComparison.Ordinal))
        {
            return false;
        }

        // A position hold is current only while the window is still exactly where it was bound:
        // bound (100, 200) against current (100, 201) gives false. Other dispositions ignore the
        // window position.
        return Disposition != GroundingClampDisposition.FailurePositionHold
            || (BoundWindowPosition is { } expected
                && expected == current.WindowPosition);
    }

    /// <summary>
    /// Geometry matches only when identity, geometry revision, screen and all three edge
    /// coordinates agree.
    /// </summary>
    private static bool HasMatchingSurfaceGeometry(
        SitSurfaceSnapshot expected,
        SitSurfaceSnapshot current) =>
        expected.Identity == current.Identity
        && expected.GeometryRevision == current.GeometryRevision
        && string.Equals(
            expected.ScreenIdentity,
            current.ScreenIdentity,
            StringComparison.Ordinal)
        && expected.YPhysical == current.YPhysical
        && expected.XStartPhysical == current.XStartPhysical
        && expected.XEndPhysical == current.XEndPhysical;

    /// <summary>
    /// Projections match on both revisions, screen and exact scaling.
    /// </summary>
    private static bool HasMatchingProjection(
        StageProjectionIdentity expected,
        StageProjectionIdentity current) =>
        expected.ProjectionRevision == current.ProjectionRevision
        && expected.ViewportRevision == current.ViewportRevision
        && string.Equals(
            expected.ScreenIdentity,
            current.ScreenIdentity,
            StringComparison.Ordinal)
        && expected.Scaling.Equals(current.Scaling);
}

/// <summary>
/// Live state to test a context against; a null surface or projection means the state is not
/// available, and IsCurrent then reports false.
/// </summary>
public sealed record GroundingClampCurrentState
{
    public GroundingClampCurrentState(
        GroundingOperationCorrelation correlation,
        long clampContextRevision,
        StageGroundingProjectionContext projectionContext,
        SitSurfaceSnapshot? surface,
        StageProjectionIdentity? projection,
        PixelPoint windowPosition)
    {
        correlation.Validate();
        if (clampContextRevision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(clampContextRevision));
        }

        // The projection is validated only when it is present.
        projectionContext.Validate();
        projection?.Validate();

        Correlation = correlation;
        ClampContextRevision = clampContextRevision;
        ProjectionContext = projectionContext;
        Surface = surface;
        Projection = projection;
        WindowPosition = windowPosition;
    }

    public GroundingOperationCorrelation Correlation { get; }
    public long ClampContextRevision { get; }
    public StageGroundingProjectionContext ProjectionContext { get; }
    public SitSurfaceSnapshot? Surface { get; }
    public StageProjectionIdentity? Projection { get; }
    public PixelPoint WindowPosition { get; }
}
