/*
 * Defines immutable value types that stamp renderer bridge messages with an endpoint lifecycle
 * generation and a navigation version, plus event records for drag state and character display
 * scale requests. Every constructor validates ranges and cross-field consistency, so an instance
 * that exists already satisfies its rules. A generation advances only through the internal Next
 * method. Events carry the owner lease and endpoint stamp, which record equality lets callers
 * compare with other leases and stamps.
 */
using System;
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public readonly record struct EndpointLifecycleGeneration
{
    /// <summary>
    /// Zero is a valid generation and negatives throw, so a default instance also holds zero.
    /// </summary>
    public EndpointLifecycleGeneration(long value)
    {
        if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
        Value = value;
    }

    public long Value { get; }

    /// <summary>
    /// Returns a new value one higher, for example 5 becomes 6. The explicit check at long.MaxValue
    /// raises InvalidOperationException, while an unchecked Value + 1 would wrap to long.MinValue
    /// and fail in the constructor with an out-of-range error instead.
    /// </summary>
    internal EndpointLifecycleGeneration Next()
    {
        if (Value == long.MaxValue)
            throw new InvalidOperationException("Endpoint lifecycle generation is exhausted.");
        return new EndpointLifecycleGeneration(Value + 1);
    }
}

public readonly record struct RendererNavigationVersion
{
    /// <summary>
    /// As with the generation, zero is accepted and negative versions throw.
    /// </summary>
    public RendererNavigationVersion(long value)
    {
        if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
        Value = value;
    }

    public long Value { get; }
}

/// <summary>
/// Record struct equality compares both parts, so two stamps match only when generation and
/// navigation version are both equal.
/// </summary>
public readonly record struct RendererEndpointLifecycleStamp(
    EndpointLifecycleGeneration Generation,
    RendererNavigationVersion NavigationVersion);

public readonly record struct RendererBridgeProbeToken
{
    public RendererBridgeProbeToken(
        RendererEndpointLifecycleStamp endpoint,
        long attempt)
    {
        // Attempts count from 1, and zero or negative values throw.
        if (attempt <= 0) throw new ArgumentOutOfRangeException(nameof(attempt));
        Endpoint = endpoint;
        Attempt = attempt;
    }

    public RendererEndpointLifecycleStamp Endpoint { get; }
    public long Attempt { get; }
}

public readonly record struct FreshRendererModelContextRequest(
    CharacterRendererTarget Target,
    RendererOwnerLease OwnerLease,
    RendererEndpointLifecycleStamp Endpoint);

public sealed record RendererDomDragStateEvent
{
    public RendererDomDragStateEvent(
        CharacterRendererTarget target,
        RendererOwnerLease ownerLease,
        long dragSessionId,
        bool active,
        RendererEndpointLifecycleStamp endpoint,
        long inputRevision)
    {
        // The lease's target must equal the event's target, so a lease for one renderer cannot
        // stamp another renderer's drag.
        if (ownerLease.Target != target)
            throw new ArgumentException("Drag owner lease must match the renderer target.",
                nameof(ownerLease));
        if (dragSessionId <= 0) throw new ArgumentOutOfRangeException(nameof(dragSessionId));
        if (inputRevision <= 0) throw new ArgumentOutOfRangeException(nameof(inputRevision));
        Target = target;
        OwnerLease = ownerLease;
        DragSessionId = dragSessionId;
        Active = active;
        Endpoint = endpoint;
        InputRevision = inputRevision;
    }

    public CharacterRendererTarget Target { get; }
    public RendererOwnerLease OwnerLease { get; }
    public long DragSessionId { get; }
    public bool Active { get; }
    public RendererEndpointLifecycleStamp Endpoint { get; }
    public long InputRevision { get; }
}

public sealed record RendererCharacterDisplayScaleRequestEvent
{
    public RendererCharacterDisplayScaleRequestEvent(
        CharacterRendererTarget target,
        RendererOwnerLease ownerLease,
        RendererEndpointLifecycleStamp endpoint,
        double wheelDelta,
        RendererPointerHitStateEvent? pointerHitInput = null)
    {
        // Only the desktop target may request a display scale, and any other target throws.
        if (target != CharacterRendererTarget.Desktop) {
            throw new ArgumentException(
                "Character display scale can only be requested by the desktop renderer.",
                nameof(target));
        }
        if (ownerLease.Target != target)
            throw new ArgumentException(
                "Character display scale owner lease must match the renderer target.",
                nameof(ownerLease));
        // NaN, infinities and zero are rejected. The sign is kept, so negative deltas pass.
        if (!double.IsFinite(wheelDelta) || wheelDelta == 0) {
            throw new ArgumentOutOfRangeException(nameof(wheelDelta),
                "Character display scale wheel delta must be finite and non-zero.");
        }
        // A pointer hit is optional and is skipped when null. When one is given, it must share
        // this event's target, lease and endpoint and report Hit as true.
        if (pointerHitInput is not null) {
            if (pointerHitInput.Target != target ||
                pointerHitInput.OwnerLease != ownerLease ||
                pointerHitInput.Endpoint != endpoint ||
                !pointerHitInput.Hit) {
                throw new ArgumentException(
                    "Native character display scale input must use a matching confirmed pointer hit.",
                    nameof(pointerHitInput));
            }
        }
        Target = target;
        OwnerLease = ownerLease;
        Endpoint = endpoint;
        WheelDelta = wheelDelta;
        PointerHitInput = pointerHitInput;
    }

    public CharacterRendererTarget Target { get; }
    public RendererOwnerLease OwnerLease { get; }
    public RendererEndpointLifecycleStamp Endpoint { get; }
    public double WheelDelta { get; }
    public RendererPointerHitStateEvent? PointerHitInput { get; }
}
