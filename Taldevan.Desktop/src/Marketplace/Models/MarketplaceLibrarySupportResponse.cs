/*
 * A JSON-bound record with a contact flag and an optional reference id.
 */
using System.Text.Json.Serialization;

namespace Taldevan.Desktop.Features.Marketplace.Models;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MarketplaceLibrarySupportResponse(bool CanContact, string? ReferenceId);
