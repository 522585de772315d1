/*
 * Holds the outcome of resolving a motion playback request: either a resolved request with owner
 * lease, snapshots and optional issuance token, or no request plus a stale flag, failure category
 * and message, built through three factories.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.Motion.Services;

internal sealed record ResolvedMotionPlaybackRequest(
    RendererOwnerLease OwnerLease,
    MotionPlaybackSnapshot Snapshot,
    BaseGroundingSnapshot BaseSnapshot,
    RendererNormalMotionIssuanceToken? NormalMotionIssuanceToken);

/// <summary>
/// Through the factories, Request is set only on success, and IssuanceStale separates a superseded
/// issuance from an unavailable asset.
/// </summary>
internal sealed record MotionPlaybackResolution(
    ResolvedMotionPlaybackRequest? Request,
    bool IssuanceStale,
    MotionPlaybackFailureCategory FailureCategory,
    string? FailureMessage)
{
    private const string RendererOwnerUnavailableMessage =
        "モーション再生先のrenderer ownerを利用できません。";

    public static MotionPlaybackResolution Success(ResolvedMotionPlaybackRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return new MotionPlaybackResolution(
            request,
            IssuanceStale: false,
            MotionPlaybackFailureCategory.None,
            FailureMessage: null);
    }

    /// <summary>
    /// Reuses the fixed owner-unavailable text, so a stale result still carries a non-null message.
    /// </summary>
    public static MotionPlaybackResolution Stale()
    {
        return new MotionPlaybackResolution(
            Request: null,
            IssuanceStale: true,
            MotionPlaybackFailureCategory.Superseded,
            RendererOwnerUnavailableMessage);
    }

    public static MotionPlaybackResolution Unavailable(string message)
    {
        // Rejects null, empty or whitespace text, so an Unavailable result always has a readable
        // message.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        return new MotionPlaybackResolution(
            Request: null,
            IssuanceStale: false,
            MotionPlaybackFailureCategory.AssetUnavailable,
            message);
    }
}
