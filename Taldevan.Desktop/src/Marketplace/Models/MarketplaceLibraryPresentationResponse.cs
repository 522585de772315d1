/*
 * Immutable records that System.Text.Json fills from a marketplace library presentation payload:
 * the top-level record nests a seller, lists of media and contents, and a description with a list
 * of image media Guids. Each record declared here rejects JSON properties it does not declare.
 */
using System.Text.Json.Serialization;

namespace Taldevan.Desktop.Features.Marketplace.Models;

/// <summary>
/// With Disallow, deserialization throws a JsonException when the payload carries a property that
/// matches none of these constructor parameters.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MarketplaceLibraryPresentationResponse(
    Guid ListingRevisionId,
    Guid ReleaseId,
    string Title,
    string? ShortDescription,
    MarketplaceSellerResponse Seller,
    IReadOnlyList<MarketplaceLibraryPresentationMediaResponse> Media,
    IReadOnlyList<MarketplaceLibraryPresentationContentResponse> Contents,
    MarketplaceLibraryPresentationDescriptionResponse Description);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MarketplaceLibraryPresentationContentResponse(
    Guid Id,
    string Kind,
    string DisplayName,
    string? GroupName,
    string TtsKind,
    string? TtsDisplayName,
    string? SampleAudioUrl,
    string? SampleUnavailableReason,
    int SortOrder);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MarketplaceLibraryPresentationDescriptionResponse(
    string Format,
    string Body,
    IReadOnlyList<Guid> ImageMediaIds);
