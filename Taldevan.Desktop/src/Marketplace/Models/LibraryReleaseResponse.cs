/*
 * Defines immutable records that System.Text.Json fills from marketplace library JSON: a release,
 * a product with an optional cover image and its seller, and a presentation media item. Each
 * record maps JSON properties onto its positional constructor parameters.
 */
using System.Text.Json.Serialization;

namespace Taldevan.Desktop.Features.Marketplace.Models;

/// <summary>
/// Disallow makes the serializer throw a JsonException when the JSON holds a property this record
/// does not map, instead of silently dropping it. The same holds for the two records below.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MarketplaceLibraryReleaseResponse(Guid Id, long VersionNumber, string VersionLabel, string ReleaseNotes, string Status, string DistributionStatus, DateTimeOffset PublishedAt);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MarketplaceLibraryProductResponse(Guid Id, string Slug, string Category, string Title, string TitleAtAcquisition, string ShortDescription, MarketplaceImageResponse? CoverImage, MarketplaceSellerResponse Seller);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MarketplaceLibraryPresentationMediaResponse(Guid Id, string Role, string Kind, string Url, string? ThumbnailUrl, string? UnavailableReason, string Alt, int Width, int Height, long? DurationMilliseconds, int SortOrder, bool IsCover);
