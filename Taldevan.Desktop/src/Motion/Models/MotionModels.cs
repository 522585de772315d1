using System.Text.Json.Serialization;

namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// Asset-source-aware reference for a motion.
/// For marketplace-hosted motions, MotionId is the UGC motion row id and ProductId/ReleaseId/
/// ItemId point at the hosting marketplace entries when known.
/// </summary>
public sealed record MotionAssetRef(
    string Source,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Id = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Path = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? AssetId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? MotionId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? ProductId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? ReleaseId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? ItemId = null)
{
    /// <summary>
    /// These strings are the wire values of Source, so changing one breaks matching against stored
    /// or serialized refs. Source is a plain string, so values outside this list are not rejected
    /// here.
    /// </summary>
    public const string BundledSource = "bundled";
    public const string CatalogSource = "catalog";
    public const string CharacterSource = "character";
    /// <summary>
    /// The casing here is camelCase, unlike the other all-lowercase values, so it must be matched
    /// exactly.
    /// </summary>
    public const string UserUploadSource = "userUpload";
    /// <summary>
    /// For this source MotionId carries the UGC motion row id, while ProductId, ReleaseId and
    /// ItemId stay null when unknown and are then omitted from the JSON.
    /// </summary>
    public const string MarketplaceSource = "marketplace";
}

/// <summary>
/// Set/clear intent for a single target, with optional per-assignment policy override.
/// </summary>
public sealed record MotionAssignmentSpec(
    string Target,
    MotionPlaybackRequestKind Kind,
    MotionAssetRef Asset,
    MotionPlaybackPolicyOverride? PolicyOverride = null);

/// <summary>
/// Mirrors the Backend OpenAPI UgcMotionResponse. Marketplace fields may be absent for
/// non-marketplace motions.
/// </summary>
public sealed record DesktopMotion(
    Guid Id,
    Guid? OwnerUserId,
    string Scope,
    string Name,
    string? Description,
    string MotionKey,
    string ContentType,
    long SizeBytes,
    double? DurationSeconds,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    [property: JsonConverter(typeof(GroundingOffsetMetersJsonConverter))]
    double? GroundingOffsetMeters = null,
    Guid? MarketplaceProductId = null,
    Guid? MarketplaceReleaseId = null,
    Guid? MarketplaceItemId = null,
    string? MarketplaceGroupName = null);
