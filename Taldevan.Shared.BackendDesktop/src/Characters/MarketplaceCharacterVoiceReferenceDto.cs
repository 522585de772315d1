/*
 * Immutable record of product, release and item GUIDs plus a TtsKind string.
 */
namespace Taldevan.Shared.BackendDesktop.Characters;

public sealed record MarketplaceCharacterVoiceReferenceDto(
    Guid ProductId,
    Guid ReleaseId,
    Guid ItemId,
    string TtsKind);
