using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

/// <summary>
/// Carries the owner and endpoint that admitted a preview request. The issuing
/// coordinator's pending request, bridge, or Unity query remains the
/// authority; this ticket never publishes a result.
/// </summary>
public sealed record RendererPreviewCaptureTicket
{
    /// <summary>
    /// Only captureId is checked. A null, empty or whitespace id throws before the lease and
    /// endpoint are stored.
    /// </summary>
    public RendererPreviewCaptureTicket(
        string captureId,
        RendererOwnerLease ownerLease,
        RendererEndpointLifecycleStamp endpoint)
    {
        // Null throws ArgumentNullException; empty or whitespace-only throws ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(captureId);

        CaptureId = captureId;
        OwnerLease = ownerLease;
        Endpoint = endpoint;
    }

    public string CaptureId { get; }

    public RendererOwnerLease OwnerLease { get; }

    public RendererEndpointLifecycleStamp Endpoint { get; }
}
