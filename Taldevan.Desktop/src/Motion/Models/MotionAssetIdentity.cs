/*
 * Derives a normalized, source-relative identity key for a motion asset reference, and picks which
 * field serves as the key according to the source. Marketplace assets use their product, release
 * and item GUIDs. Catalog assets prefer the motion GUID, and character and user-upload assets
 * prefer the asset GUID. Otherwise a normalized path is used, then a normalized ID, and null is
 * returned when neither is usable.
 */
namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// ソースごとの一意性規約に基づくソース相対識別子。
/// source、キーの種類、正規化済みキーを別々に保持し、型違いの同名識別子を連結時に衝突させない。
/// </summary>
public sealed record MotionAssetIdentity
{
    private MotionAssetIdentity(string source, MotionAssetIdentityKeyKind keyKind, string key)
    {
        Source = source;
        KeyKind = keyKind;
        Key = key;
    }

    public string Source { get; }

    public MotionAssetIdentityKeyKind KeyKind { get; }

    public string Key { get; }

    public static MotionAssetIdentity? Create(MotionAssetRef asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // A missing or blank source counts as "character". Sources are trimmed and lowercased, so
        // " Marketplace " takes the marketplace branch.
        var source = NormalizeSource(asset.Source);

        if (string.Equals(source, NormalizeSource("marketplace"), StringComparison.Ordinal))
        {
            // All three GUIDs must be present and non-empty. The key joins them with slashes in
            // "N" format (32 hex digits, no hyphens). If any one is missing the result is null,
            // with no fallback to path or ID.
            return IsValid(asset.ProductId) && IsValid(asset.ReleaseId) && IsValid(asset.ItemId)
                ? new MotionAssetIdentity(
                    source,
                    MotionAssetIdentityKeyKind.MarketplaceItem,
                    $"{asset.ProductId!.Value:N}/{asset.ReleaseId!.Value:N}/{asset.ItemId!.Value:N}")
                : null;
        }

        if (string.Equals(source, "catalog", StringComparison.Ordinal))
        {
            // PathはidentityではなくProvider配信VRMAファイルへの参照のみを表すため、path優先を禁止する。
            return IsValid(asset.MotionId)
                ? new MotionAssetIdentity(source, MotionAssetIdentityKeyKind.MotionId, asset.MotionId!.Value.ToString("N"))
                : CreateFromPathOrId(source, asset.Path, asset.Id);
        }

        if (string.Equals(source, "character", StringComparison.Ordinal)
            || string.Equals(source, NormalizeSource("userUpload"), StringComparison.Ordinal))
        {
            return IsValid(asset.AssetId)
                ? new MotionAssetIdentity(source, MotionAssetIdentityKeyKind.AssetId, asset.AssetId!.Value.ToString("N"))
                : CreateFromPathOrId(source, asset.Path, asset.Id);
        }

        return CreateFromPathOrId(source, asset.Path, asset.Id);
    }

    /// <summary>
    /// Joins the three parts with the U+001F unit separator character.
    /// </summary>
    public override string ToString() => $"{Source}\u001F{KeyKind}\u001F{Key}";

    private static MotionAssetIdentity? CreateFromPathOrId(string source, string? path, string? id)
    {
        // A path wins over an ID. Backslashes become slashes before trimming and lowercasing, so
        // "Motions\Idle.VRMA" becomes "motions/idle.vrma".
        var normalizedPath = NormalizePath(path);
        if (!string.IsNullOrEmpty(normalizedPath))
        {
            return new MotionAssetIdentity(source, MotionAssetIdentityKeyKind.Path, normalizedPath);
        }

        var normalizedId = NormalizeText(id);
        return string.IsNullOrEmpty(normalizedId)
            ? null
            : new MotionAssetIdentity(source, MotionAssetIdentityKeyKind.Id, normalizedId);
    }

    private static bool IsValid(Guid? value) => value is { } guid && guid != Guid.Empty;

    private static string NormalizeSource(string? source)
        => NormalizeText(string.IsNullOrWhiteSpace(source) ? "character" : source);

    private static string NormalizePath(string? path)
        => NormalizeText(path?.Replace('\\', '/'));

    private static string NormalizeText(string? value)
        => value?.Trim().ToLowerInvariant() ?? string.Empty;
}
