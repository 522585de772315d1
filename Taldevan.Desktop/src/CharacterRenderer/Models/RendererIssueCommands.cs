/*
 * Pairs renderer actions with an owner lease: an expression lease that carries a positive version,
 * and a context-menu request event whose lease must name the event's target. Each constructor
 * throws on bad input before setting any property.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public readonly record struct ExpressionLease
{
    public ExpressionLease(
        RendererOwnerLease ownerLease,
        long version)
    {
        // Zero and negative versions throw, so a constructed lease has a Version of at least 1.
        if (version <= 0) throw new ArgumentOutOfRangeException(nameof(version));
        OwnerLease = ownerLease;
        Version = version;
    }

    public RendererOwnerLease OwnerLease { get; }

    /// <summary>
    /// Target is derived from the lease, not stored, so it cannot diverge from it.
    /// </summary>
    public CharacterRendererTarget Target => OwnerLease.Target;

    public long Version { get; }
}

/// <summary>Endpoint-stamped context-menu request from the right native capture target.</summary>
public sealed record RendererCharacterContextMenuRequestEvent
{
    public RendererCharacterContextMenuRequestEvent(
        CharacterRendererTarget target,
        RendererOwnerLease ownerLease,
        RendererEndpointLifecycleStamp endpoint)
    {
        // A lease for a different target throws here rather than being accepted.
        if (ownerLease.Target != target)
            throw new ArgumentException(
                "Context-menu owner lease must match the renderer target.", nameof(ownerLease));
        Target = target;
        OwnerLease = ownerLease;
        Endpoint = endpoint;
    }

    public CharacterRendererTarget Target { get; }

    public RendererOwnerLease OwnerLease { get; }

    public RendererEndpointLifecycleStamp Endpoint { get; }
}
