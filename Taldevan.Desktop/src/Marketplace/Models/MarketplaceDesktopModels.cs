/*
 * Immutable records that System.Text.Json fills from marketplace desktop responses: a library list
 * wraps product entries, each product entry carries three release summaries, and a per-product
 * release list adds optional latest-release ids.
 */
using System.Text.Json.Serialization;

namespace Taldevan.Desktop.Features.Marketplace.Models;

/// <summary>
/// Disallow makes deserialization throw a JsonException when the payload has a property matching no
/// member, so any added server field breaks parsing until a parameter is added here.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MarketplaceDesktopReleaseSummaryResponse(
    Guid Id,
    Int64 VersionNumber,
    string VersionLabel,
    string ReleaseNotes,
    string Status,
    string DistributionStatus,
    bool CanDownload,
    DateTimeOffset PublishedAt);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MarketplaceDesktopLibraryProductResponse(
    Guid ProductId,
    string Category,
    string Title,
    string CoverImageUrl,
    string AccessStatus,
    Guid AcquiredReleaseId,
    MarketplaceDesktopReleaseSummaryResponse CurrentRelease,
    MarketplaceDesktopReleaseSummaryResponse LatestApprovedRelease,
    MarketplaceDesktopReleaseSummaryResponse LatestAvailableRelease,
    bool HasUpdate);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MarketplaceDesktopLibraryProductListResponse(
    IReadOnlyList<MarketplaceDesktopLibraryProductResponse> Items,
    string? NextCursor);

/// <summary>
/// Unlike the library entry, the latest release ids here are nullable.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MarketplaceDesktopProductReleasesResponse(
    Guid ProductId,
    Guid? LatestApprovedReleaseId,
    Guid? LatestAvailableReleaseId,
    IReadOnlyList<MarketplaceDesktopReleaseSummaryResponse> Releases);
