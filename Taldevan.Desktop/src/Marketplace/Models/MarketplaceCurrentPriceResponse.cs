/*
 * Holds an asset code, a whole-number amount and a version string; extra JSON properties fail
 * deserialization.
 */
namespace Taldevan.Desktop.Features.Marketplace.Models;
using System.Text.Json.Serialization;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MarketplaceCurrentPriceResponse(
    string AssetCode,
    long Amount,
    string PriceVersion);
