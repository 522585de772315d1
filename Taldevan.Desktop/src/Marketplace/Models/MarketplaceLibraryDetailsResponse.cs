/*
 * Groups one acquisition's details: its ids and time, the product, the acquired, current and
 * latest releases, state strings, the price listed at acquisition, presentations then and now, the
 * full release list and support data. HasUpdate is taken as sent, not worked out from the releases
 * here.
 */
namespace Taldevan.Desktop.Features.Marketplace.Models;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// An unexpected JSON property on this object makes deserialization throw; ChargedAmount is a bare
/// long, kept apart from the listed price object.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MarketplaceLibraryDetailsResponse(
    global::System.Guid AcquisitionId,
    string DisplayOrderId,
    MarketplaceLibraryProductResponse Product,
    string AcquisitionKind,
    global::System.DateTimeOffset AcquiredAt,
    MarketplaceLibraryReleaseResponse AcquiredRelease,
    MarketplaceLibraryReleaseResponse CurrentRelease,
    MarketplaceLibraryReleaseResponse LatestAvailableRelease,
    bool HasUpdate,
    string ProductState,
    string AccessStatus,
    global::System.Guid AcquiredListingRevisionId,
    MarketplaceMoneyResponse ListedPriceAtAcquisition,
    long ChargedAmount,
    MarketplaceLibraryPresentationResponse PresentationAtAcquisition,
    MarketplaceLibraryPresentationResponse CurrentPresentation,
    IReadOnlyList<MarketplaceLibraryReleaseResponse> Releases,
    MarketplaceLibrarySupportResponse Support);
