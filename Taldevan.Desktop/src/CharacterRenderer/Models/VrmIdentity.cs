/*
 * Identifies a VRM model by an optional asset ID plus a normalized path or web address, and
 * decides when two identities mean the same model. Equality and hashing use the asset ID when both
 * sides carry one, never match when only one does, and otherwise compare paths with the platform's
 * case rule. CompleteAssetAlias is how a path-only identity gains its ID.
 */
namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

/// <summary>
/// Stable identity for a VRM model. The persisted path is canonical; the optional asset ID is an
/// alias exposed by newer Taldevan-managed character payloads for the same persisted asset.
/// </summary>
public sealed class VrmIdentity : IEquatable<VrmIdentity>
{
    private static readonly StringComparer PersistentPathComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    public VrmIdentity(Guid? assetId, string persistentPath)
    {
        // Null means path-only; only Guid.Empty is rejected.
        if (assetId == Guid.Empty)
            throw new ArgumentException("VRM asset ID must not be empty.", nameof(assetId));
        if (string.IsNullOrWhiteSpace(persistentPath))
            throw new ArgumentException("Persistent VRM path must not be empty.", nameof(persistentPath));

        AssetId = assetId;

        var trimmedPath = persistentPath.Trim();
        // Absolute http or https addresses keep their URI text. Anything else, such as a drive
        // path, goes through GetFullPath, so "models/a.vrm" becomes absolute under the current
        // directory.
        NormalizedPersistentPath = Uri.TryCreate(trimmedPath, UriKind.Absolute, out var uri)
                                   && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri.ToString()
            : Path.GetFullPath(trimmedPath);
    }

    public Guid? AssetId { get; }

    public string NormalizedPersistentPath { get; }

    /// <summary>
    /// Format N writes the GUID as 32 hex digits without hyphens.
    /// </summary>
    public string CanonicalValue => AssetId is { } assetId
        ? $"asset:{assetId:N}"
        : $"path:{NormalizedPersistentPath}";

    /// <summary>
    /// Adds an asset alias after the resolver has opened the same persisted VRM path. This never
    /// changes the path identity itself.
    /// </summary>
    public VrmIdentity CompleteAssetAlias(Guid assetId)
    {
        if (assetId == Guid.Empty)
            throw new ArgumentException("VRM asset ID must not be empty.", nameof(assetId));

        if (AssetId is { } existing && existing != assetId)
            throw new InvalidOperationException("A different VRM asset alias is already assigned.");

        // Returning the same instance when the ID already matches makes repeat calls harmless.
        return AssetId.HasValue && AssetId.Value == assetId
            ? this
            : new VrmIdentity(assetId, NormalizedPersistentPath);
    }

    public bool HasSamePersistentPath(VrmIdentity other)
    {
        ArgumentNullException.ThrowIfNull(other);
        return PersistentPathComparer.Equals(NormalizedPersistentPath, other.NormalizedPersistentPath);
    }

    public bool Equals(VrmIdentity? other)
    {
        if (ReferenceEquals(this, other))
            return true;
        if (other is null)
            return false;

        if (AssetId is { } left && other.AssetId is { } right)
            return left == right;

        // Two identities for the same file differ here if only one carries an ID, while
        // HasSamePersistentPath compares the paths regardless.
        if (AssetId.HasValue != other.AssetId.HasValue)
            return false;

        return PersistentPathComparer.Equals(NormalizedPersistentPath, other.NormalizedPersistentPath);
    }

    public override bool Equals(object? obj) => Equals(obj as VrmIdentity);

    /// <summary>
    /// Equal identities share either the ID or the path, so they hash alike.
    /// </summary>
    public override int GetHashCode() => AssetId is { } assetId
        ? assetId.GetHashCode()
        : PersistentPathComparer.GetHashCode(NormalizedPersistentPath);

    public override string ToString() => CanonicalValue;
}
