/*
 * Records an accepted playback: its ticket, renderer endpoint stamp, snapshot and presentation
 * revision high-water mark. The owner lease, playback id and issuance token are read through the
 * ticket, not stored again, so they always match it.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;

namespace Taldevan.Desktop.Features.Motion.Models;

public sealed record MotionPlaybackReceipt
{
    public MotionPlaybackReceipt(
        MotionPlaybackTicket ticket,
        RendererEndpointLifecycleStamp endpoint,
        MotionPlaybackSnapshot snapshot,
        long presentationRevisionHighWater)
    {
        // Construction throws if the ticket or snapshot is null or the high-water mark is below
        // zero; zero itself is allowed.
        ArgumentNullException.ThrowIfNull(ticket);
        ArgumentNullException.ThrowIfNull(snapshot);
        if (presentationRevisionHighWater < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(presentationRevisionHighWater));
        }

        Ticket = ticket;
        Endpoint = endpoint;
        Snapshot = snapshot;
        PresentationRevisionHighWater = presentationRevisionHighWater;
    }

    public MotionPlaybackTicket Ticket { get; }
    public RendererOwnerLease OwnerLease => Ticket.OwnerLease;
    public string PlaybackId => Ticket.PlaybackId;
    public RendererNormalMotionIssuanceToken? NormalMotionIssuanceToken => Ticket.NormalMotionIssuanceToken;
    public RendererEndpointLifecycleStamp Endpoint { get; }
    public MotionPlaybackSnapshot Snapshot { get; }
    public long PresentationRevisionHighWater { get; }
}
