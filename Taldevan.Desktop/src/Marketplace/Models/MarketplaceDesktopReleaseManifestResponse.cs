/*
 * Models a release manifest read from JSON. System.Text.Json turns each entry in Items into a VRM,
 * voice or motion record, chosen by its "kind" property. Each item record passes the shared fields
 * to the abstract base and adds only its own extras.
 */
using System.Text.Json.Serialization;

namespace Taldevan.Desktop.Features.Marketplace.Models;

/// <summary>
/// An item whose "kind" is missing or matches none of these three values cannot be read into a
/// concrete record, because the base record is abstract.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(MarketplaceDesktopVrmManifestItemResponse), "vrmModel")]
[JsonDerivedType(typeof(MarketplaceDesktopVoiceManifestItemResponse), "voicepacket")]
[JsonDerivedType(typeof(MarketplaceDesktopMotionManifestItemResponse), "motion")]
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public abstract record MarketplaceDesktopManifestItemResponse(
    Guid Id,
    string DisplayName,
    string ContentType,
    long SizeBytes,
    string ChecksumSha256Hex,
    int SortOrder);

public sealed record MarketplaceDesktopVrmManifestItemResponse(
    Guid Id,
    string DisplayName,
    string ContentType,
    long SizeBytes,
    string ChecksumSha256Hex,
    int SortOrder)
    : MarketplaceDesktopManifestItemResponse(
        Id,
        DisplayName,
        ContentType,
        SizeBytes,
        ChecksumSha256Hex,
        SortOrder);

public sealed record MarketplaceDesktopVoiceManifestItemResponse(
    Guid Id,
    string DisplayName,
    string TtsKind,
    string TtsDisplayName,
    string ContentType,
    long SizeBytes,
    string ChecksumSha256Hex,
    int SortOrder)
    : MarketplaceDesktopManifestItemResponse(
        Id,
        DisplayName,
        ContentType,
        SizeBytes,
        ChecksumSha256Hex,
        SortOrder);

/// <summary>
/// GroundingOffsetMicrometers is the only nullable field, so a JSON null is accepted for it. A null
/// for DurationMilliseconds would fail to convert to long.
/// </summary>
public sealed record MarketplaceDesktopMotionManifestItemResponse(
    Guid Id,
    string DisplayName,
    string GroupName,
    string MotionKey,
    long DurationMilliseconds,
    long? GroundingOffsetMicrometers,
    string ContentType,
    long SizeBytes,
    string ChecksumSha256Hex,
    int SortOrder)
    : MarketplaceDesktopManifestItemResponse(
        Id,
        DisplayName,
        ContentType,
        SizeBytes,
        ChecksumSha256Hex,
        SortOrder);

/// <summary>
/// Any manifest property that matches no constructor parameter makes deserialization throw instead
/// of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MarketplaceDesktopReleaseManifestResponse(
    int SchemaVersion,
    Guid ProductId,
    MarketplaceDesktopReleaseSummaryResponse Release,
    string ManifestSha256Hex,
    IReadOnlyList<MarketplaceDesktopManifestItemResponse> Items);
