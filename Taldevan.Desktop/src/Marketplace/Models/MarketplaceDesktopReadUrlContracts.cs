/*
 * Immutable records describe marketplace JSON payloads: a read-URL request that carries expected
 * SHA-256 hex digests, the URL response with method, headers, expiry, size and checksum, and
 * records for images, sellers and prices. Every record rejects unknown JSON properties.
 */
using System.Text.Json.Serialization;

namespace Taldevan.Desktop.Features.Marketplace.Models;

/// <summary>
/// Disallow makes System.Text.Json throw a JsonException for any JSON property that maps to no
/// member, so a payload with extra fields fails instead of having them silently dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MarketplaceDesktopReadUrlRequest(
    string ExpectedManifestSha256Hex,
    string ExpectedItemChecksumSha256Hex);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MarketplaceDesktopReadUrlResponse(
    Guid ProductId,
    Guid ReleaseId,
    Guid ItemId,
    string Method,
    string Url,
    IReadOnlyDictionary<string, string> RequiredHeaders,
    DateTimeOffset ExpiresAt,
    string ContentType,
    long SizeBytes,
    string ChecksumSha256Hex);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MarketplaceImageResponse(
    Guid Id,
    string Url,
    string Alt,
    int Width,
    int Height);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MarketplaceSellerResponse(
    string DisplayName,
    string ProfileSlug);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MarketplaceMoneyResponse(
    string AssetCode,
    long Amount,
    string PriceVersion,
    bool IsFree);
