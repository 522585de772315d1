/*
 * Covers turning a downloaded motion set into assignment specs, along with the helpers that build
 * catalog or marketplace asset references, key assets for identity and resolve grounding profiles.
 * Apply normalizes and orders targets, skips unknown ones with a warning and honors the apply mode
 * against current assignments. It fails outright if any item is unavailable. The helpers below
 * build motions and items with fixed timestamps, so only the fields under test vary.
 */
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;

namespace Taldevan.Tests.Motion;

public sealed class MotionSetApplyTests
{
    private static readonly DateTimeOffset Now = new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);

    /// <summary>
    /// With marketplace set, the three trailing Guid fields are all filled; otherwise all three are
    /// null.
    /// </summary>
    private static DesktopMotion Motion(string name, double? groundingOffset = null, bool marketplace = false) =>
        new(Guid.NewGuid(), null, "official", name, null, name, "model/vrma", 10, 1.5, "ready", Now, Now,
            groundingOffset,
            marketplace ? Guid.NewGuid() : null,
            marketplace ? Guid.NewGuid() : null,
            marketplace ? Guid.NewGuid() : null);

    private static DesktopMotionSetItem Item(string target, DesktopMotion motion, int sortOrder, bool available = true) =>
        new(Guid.NewGuid(), Guid.Empty, motion.Id, target, null, sortOrder, motion, available);

    /// <summary>
    /// Revision 4 is checked later to show that the applied set carries the source revision.
    /// </summary>
    private static DesktopMotionSetDetails Set(params DesktopMotionSetItem[] items) =>
        new(Guid.NewGuid(), null, "official", "set", null, null, "ready", 0, items, Now, Now, Revision: 4);

    [Fact]
    public void Apply_BuildsCatalogAssignmentsWithTheOffsetOnBaseStatesOnly()
    {
        var set = Set(
            Item("standing.spot.angry", Motion("angry", groundingOffset: 0.5), sortOrder: 2),
            Item("Standing.Base.Waiting", Motion("idle", groundingOffset: 3.0), sortOrder: 1),
            Item("nowhere.base.waiting", Motion("lost"), sortOrder: 3));

        // The path callback maps each motion id to a cache path, which ends up in Asset.Path.
        var result = MotionSetApplier.Apply(set, null, MotionSetApplyMode.ReplaceAll, Now, id => "/cache/" + id);

        // Targets come out lowercased and ordered by sortOrder (1 before 2). The item with the
        // unknown posture is dropped and reported as a warning.
        Assert.Equal(["standing.base.waiting", "standing.spot.angry"], result.Assignments.Select(a => a.Target));
        var waiting = result.Assignments[0];
        Assert.Equal(MotionPlaybackRequestKind.BaseState, waiting.Kind);
        Assert.Equal(MotionAssetRef.CatalogSource, waiting.Asset.Source);
        Assert.Equal("idle", waiting.Asset.Id);
        Assert.Equal("/cache/" + waiting.Asset.MotionId, waiting.Asset.Path);
        // The 3.0 offset on the base state is stored as 2.0, while the spot's 0.5 offset yields no
        // policy override at all.
        Assert.Equal(2.0, waiting.PolicyOverride!.GroundingOffsetMeters);
        Assert.Null(result.Assignments[1].PolicyOverride);
        Assert.Equal(["unknown motion set target skipped: nowhere.base.waiting"], result.Warnings);
        Assert.Equal(4, result.AppliedSet.Revision);
        Assert.False(string.IsNullOrEmpty(result.AppliedSet.MotionAssignmentFingerprint));
    }

    [Fact]
    public void Apply_FillEmptyOnlyKeepsOccupiedSlots()
    {
        var current = new MotionAssignmentSpec(
            "STANDING.SPOT.ANGRY",
            MotionPlaybackRequestKind.Spot,
            new MotionAssetRef(MotionAssetRef.BundledSource, Path: "angry.vrma"));
        var set = Set(
            Item("standing.spot.angry", Motion("angry"), sortOrder: 1),
            Item("standing.spot.surprised", Motion("surprised"), sortOrder: 2));

        // FillEmptyOnly matches the existing target despite its upper case and keeps that exact
        // instance, adding only the unfilled surprised slot. ReplaceAll takes both slots from the
        // set.
        var filled = MotionSetApplier.Apply(set, [current], MotionSetApplyMode.FillEmptyOnly, Now);
        var replaced = MotionSetApplier.Apply(set, [current], MotionSetApplyMode.ReplaceAll, Now);

        Assert.Equal(["STANDING.SPOT.ANGRY", "standing.spot.surprised"], filled.Assignments.Select(a => a.Target));
        Assert.Same(current, filled.Assignments[0]);
        Assert.Equal(["standing.spot.angry", "standing.spot.surprised"], replaced.Assignments.Select(a => a.Target));
    }

    [Fact]
    public void Apply_RejectsTheWholeSetWhenAnItemIsUnavailable()
    {
        var set = Set(
            Item("standing.spot.angry", Motion("angry"), sortOrder: 1),
            Item("standing.spot.surprised", Motion("surprised"), sortOrder: 2, available: false));

        var error = Assert.Throws<MotionSetUnavailableItemsException>(() =>
            MotionSetApplier.Apply(set, null, MotionSetApplyMode.ReplaceAll, Now));

        // One unavailable item among two is enough to throw, and the exception reports how many
        // items were unavailable.
        Assert.Equal(1, error.UnavailableItemCount);
    }

    [Fact]
    public void AssignmentFactory_UsesTheMarketplaceReferenceOnlyWithAllThreeIds()
    {
        var motion = Motion("wave", marketplace: true);

        // The reference uses the marketplace source only when all three marketplace ids are
        // present, with ItemId set and MotionId null. Clearing MarketplaceItemId falls back to a
        // catalog reference keyed by the motion id.
        var marketplace = MotionCatalogAssignmentFactory.Create("standing.spot.angry", MotionPlaybackRequestKind.Spot, motion);
        var partial = MotionCatalogAssignmentFactory.Create(
            "standing.spot.angry", MotionPlaybackRequestKind.Spot, motion with { MarketplaceItemId = null });

        Assert.Equal(MotionAssetRef.MarketplaceSource, marketplace.Asset.Source);
        Assert.Equal("wave", marketplace.Asset.Id);
        Assert.Equal(motion.MarketplaceItemId, marketplace.Asset.ItemId);
        Assert.Null(marketplace.Asset.MotionId);
        Assert.Equal(MotionAssetRef.CatalogSource, partial.Asset.Source);
        Assert.Equal(motion.Id, partial.Asset.MotionId);
    }

    [Fact]
    public void AssetIdentity_KeysEachSourceByItsOwnRule()
    {
        var motionId = Guid.NewGuid();

        // Catalog sources key by the motion id in N format, and source names match regardless of
        // case. A blank source is expected to behave like character, and character paths compare
        // equal across separator and letter case. A marketplace reference with only a product id,
        // or a source with no path, yields null.
        var catalog = MotionAssetIdentity.Create(new MotionAssetRef("Catalog", Path: "a.vrma", MotionId: motionId));
        var character = MotionAssetIdentity.Create(new MotionAssetRef(" ", Path: @"Motions\Wave.VRMA"));
        var sameFile = MotionAssetIdentity.Create(new MotionAssetRef("character", Path: "motions/wave.vrma"));
        var marketplace = MotionAssetIdentity.Create(new MotionAssetRef("marketplace", ProductId: Guid.NewGuid()));

        Assert.Equal(MotionAssetIdentityKeyKind.MotionId, catalog!.KeyKind);
        Assert.Equal(motionId.ToString("N"), catalog.Key);
        Assert.Equal(MotionAssetIdentityKeyKind.Path, character!.KeyKind);
        Assert.Equal(sameFile, character);
        Assert.Null(marketplace);
        Assert.Null(MotionAssetIdentity.Create(new MotionAssetRef("userUpload")));
    }

    [Fact]
    public void GroundingProfileResolver_CalibratesBaseAssignmentsOnly()
    {
        var resolver = new MotionGroundingProfileResolver();
        var offset = new MotionPlaybackPolicyOverride(GroundingOffsetMeters: -0.5);
        var asset = new MotionAssetRef(MotionAssetRef.CharacterSource, Path: "idle.vrma");

        // The same offset calibrates a base-state assignment to -0.5, while a spot assignment gets
        // the shared Uncalibrated instance itself.
        var baseProfile = resolver.Resolve(new MotionAssignmentSpec("standing.base.waiting", MotionPlaybackRequestKind.BaseState, asset, offset));
        var spotProfile = resolver.Resolve(new MotionAssignmentSpec("standing.spot.angry", MotionPlaybackRequestKind.Spot, asset, offset));

        Assert.True(baseProfile.IsCalibrated);
        Assert.Equal(-0.5, baseProfile.ResolvedOffsetMeters);
        Assert.Same(MotionGroundingProfile.Uncalibrated, spotProfile);
    }
}
