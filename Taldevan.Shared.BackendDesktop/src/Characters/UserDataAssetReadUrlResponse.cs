/*
 * Immutable record pairing an asset GUID with a URL and its expiry time.
 */
namespace Taldevan.Shared.BackendDesktop.Characters;

public sealed record UserDataAssetReadUrlResponse(
    Guid AssetId,
    string Url,
    DateTimeOffset ExpiresAt);
