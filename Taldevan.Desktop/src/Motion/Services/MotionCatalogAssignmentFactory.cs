/*
 * Builds an assignment spec that binds a catalog motion to a target state and playback kind. The
 * asset ref is a marketplace ref when all three marketplace ids are present, and a catalog ref
 * carrying the motion id and an optional cache path otherwise.
 */
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.Motion.Services;

public static class MotionCatalogAssignmentFactory {
    public static MotionAssignmentSpec Create(
        string target,
        MotionPlaybackRequestKind kind,
        DesktopMotion motion,
        float? fadeSeconds = null,
        Func<Guid, string>? buildCachePath = null) {
        ArgumentNullException.ThrowIfNull(motion);

        // Only Base assignments store the motion's grounding offset; other kinds get null here.
        var normalizedGroundingOffset = kind == MotionPlaybackRequestKind.Base
            ? MotionGroundingOffset.NormalizeStored(motion.GroundingOffsetMeters)
            : null;
        // An override is created only when a fade or an offset exists, so a plain motion has a
        // null override.
        var policyOverride = fadeSeconds.HasValue || normalizedGroundingOffset.HasValue
            ? new MotionPlaybackPolicyOverride(
                FadeSeconds: fadeSeconds,
                GroundingOffsetMeters: normalizedGroundingOffset)
            : null;
        // Any one missing id makes it a catalog ref.
        var marketplace =
            motion.MarketplaceProductId.HasValue
            && motion.MarketplaceReleaseId.HasValue
            && motion.MarketplaceItemId.HasValue;
        var asset = marketplace
            ? new MotionAssetRef(
                Source: "marketplace",
                Id: motion.Name,
                ProductId: motion.MarketplaceProductId,
                ReleaseId: motion.MarketplaceReleaseId,
                ItemId: motion.MarketplaceItemId)
            : new MotionAssetRef(
                Source: "catalog",
                Id: motion.Name,
                Path: buildCachePath?.Invoke(motion.Id),
                MotionId: motion.Id);

        return new MotionAssignmentSpec(
            Target: target,
            Kind: kind,
            Asset: asset,
            PolicyOverride: policyOverride);
    }
}
