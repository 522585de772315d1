using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

/// <summary>
/// Current-owner pointer-capture transition. Its lease and lifecycle stamp
/// preserve proof of the exact owner/runtime/endpoint that produced the
/// transition. Wire translation must still pass a separate same-seam endpoint
/// fence immediately before delivery.
/// </summary>
public sealed record RendererPointerCaptureStateEvent
{
    /// <summary>
    /// Rejects a lease for another target, so the event's target and lease never disagree. Session
    /// id and input revision must be positive, which leaves zero and negatives unused by any valid
    /// event.
    /// </summary>
    public RendererPointerCaptureStateEvent(
        CharacterRendererTarget target,
        RendererOwnerLease ownerLease,
        long pointerCaptureSessionId,
        bool active,
        RendererEndpointLifecycleStamp endpoint,
        long inputRevision)
    {
        // Compares by equality of CharacterRendererTarget, so a lease issued for a different
        // target fails here before any field is assigned.
        if (ownerLease.Target != target)
        {
            throw new ArgumentException(
                "Pointer-capture owner lease must match the renderer target.",
                nameof(ownerLease));
        }

        if (pointerCaptureSessionId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pointerCaptureSessionId));
        }

        if (inputRevision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(inputRevision));
        }

        // All checks run before assignment, so a thrown constructor never yields a partly built
        // event.
        Target = target;
        OwnerLease = ownerLease;
        PointerCaptureSessionId = pointerCaptureSessionId;
        Active = active;
        Endpoint = endpoint;
        InputRevision = inputRevision;
    }

    public CharacterRendererTarget Target { get; }

    public RendererOwnerLease OwnerLease { get; }

    public long PointerCaptureSessionId { get; }

    public bool Active { get; }

    public RendererEndpointLifecycleStamp Endpoint { get; }

    public long InputRevision { get; }
}
