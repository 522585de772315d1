/*
 * Immutable ticket that ties a playback id to a renderer owner lease, with an optional
 * normal-motion issuance token. The constructor checks all three arguments before anything is
 * stored, so a ticket that exists has passed every check.
 */
using System;
using Taldevan.Desktop.Features.CharacterRenderer.Models;

namespace Taldevan.Desktop.Features.Motion.Models;

public sealed record MotionPlaybackTicket
{
    public MotionPlaybackTicket(
        RendererOwnerLease ownerLease,
        string playbackId,
        RendererNormalMotionIssuanceToken? normalMotionIssuanceToken = null)
    {
        // A generation value of 0 or below throws, so every ticket holds a generation of at least
        // 1.
        if (ownerLease.Generation.Value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ownerLease));
        }

        // Null, empty or whitespace-only ids are rejected.
        ArgumentException.ThrowIfNullOrWhiteSpace(playbackId);
        // A null token skips this check; a supplied token must carry a lease equal to this
        // ticket's lease.
        if (normalMotionIssuanceToken is { } issuanceToken
            && issuanceToken.OwnerLease != ownerLease)
        {
            throw new ArgumentException(
                "Normal motion issuance token must belong to the playback owner.",
                nameof(normalMotionIssuanceToken));
        }

        OwnerLease = ownerLease;
        PlaybackId = playbackId;
        NormalMotionIssuanceToken = normalMotionIssuanceToken;
    }

    public RendererOwnerLease OwnerLease { get; }

    public string PlaybackId { get; }

    public RendererNormalMotionIssuanceToken? NormalMotionIssuanceToken { get; }
}
