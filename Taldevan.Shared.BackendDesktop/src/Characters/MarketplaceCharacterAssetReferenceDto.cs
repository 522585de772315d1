/*
 * Immutable record naming an item by product, release and item GUIDs.
 */
namespace Taldevan.Shared.BackendDesktop.Characters;

public sealed record MarketplaceCharacterAssetReferenceDto(
    Guid ProductId,
    Guid ReleaseId,
    Guid ItemId);
