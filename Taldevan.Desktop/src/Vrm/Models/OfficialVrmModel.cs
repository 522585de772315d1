/*
 * Immutable record describing one official VRM model: its catalogue text, licence and thumbnail
 * links, size, sort position, status, timestamps and marketplace reference.
 */
using Taldevan.Shared.BackendDesktop.Characters;

namespace Taldevan.Desktop.Features.Vrm.Models;

public sealed record OfficialVrmModel(
    Guid Id,
    string Name,
    string Description,
    string Author,
    string LicenseName,
    string LicenseUrl,
    string ThumbnailUrl,
    long SizeBytes,
    int SortOrder,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    MarketplaceCharacterAssetReferenceDto MarketplaceReference = null!);
