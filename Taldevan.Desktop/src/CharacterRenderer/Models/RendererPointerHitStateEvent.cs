/*
 * Builds an immutable pointer-hit record whose constructor rejects inconsistent input before any
 * property is set. The owner lease must name the same target, both the hit and sample revisions
 * must be positive, and the frame revision must not be negative. Screen coordinates are optional
 * but must arrive together.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

/// <summary>
/// Current-owner pointer-hit result. A latest ability's lease and stamp fence
/// presentation and keep WebView-mediated input pending; they are not delivery
/// to JavaScript and do not synchronously adopt physical input ownership.
/// </summary>
public sealed record RendererPointerHitStateEvent
{
    public RendererPointerHitStateEvent(
        CharacterRendererTarget target,
        RendererOwnerLease ownerLease,
        bool hit,
        RendererEndpointLifecycleStamp endpoint,
        long pointerHitRevision,
        long pointerSampleRevision,
        long frameRevision,
        double? pointerScreenX = null,
        double? pointerScreenY = null)
    {
        // Compares against the lease's own target, so a lease issued for another renderer target
        // cannot be attached to this event.
        if (ownerLease.Target != target)
        {
            throw new ArgumentException(
                "Pointer-hit owner lease must match the renderer target.",
                nameof(ownerLease));
        }

        if (pointerHitRevision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pointerHitRevision));
        }

        if (pointerSampleRevision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pointerSampleRevision));
        }

        // Unlike the other two revisions, zero is accepted here.
        if (frameRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frameRevision));
        }

        // Throws when only one coordinate is given, e.g. (10.5, null), when either is NaN or
        // infinite, or when either lies outside the int range, e.g. 3e9, which exceeds
        // int.MaxValue (2147483647).
        if (pointerScreenX.HasValue != pointerScreenY.HasValue
            || pointerScreenX is { } x && (!double.IsFinite(x) || x is < int.MinValue or > int.MaxValue)
            || pointerScreenY is { } y && (!double.IsFinite(y) || y is < int.MinValue or > int.MaxValue))
        {
            throw new ArgumentException(
                "Pointer screen coordinates must be a finite pair within the native coordinate range.",
                nameof(pointerScreenX));
        }

        Target = target;
        OwnerLease = ownerLease;
        Hit = hit;
        Endpoint = endpoint;
        PointerHitRevision = pointerHitRevision;
        PointerSampleRevision = pointerSampleRevision;
        FrameRevision = frameRevision;
        PointerScreenX = pointerScreenX;
        PointerScreenY = pointerScreenY;
    }

    public CharacterRendererTarget Target { get; }

    public RendererOwnerLease OwnerLease { get; }

    public bool Hit { get; }

    public RendererEndpointLifecycleStamp Endpoint { get; }

    public long PointerHitRevision { get; }

    public long PointerSampleRevision { get; }

    public long FrameRevision { get; }

    /// <summary>
    /// Null together with PointerScreenY when no screen position was supplied.
    /// </summary>
    public double? PointerScreenX { get; }

    public double? PointerScreenY { get; }
}
