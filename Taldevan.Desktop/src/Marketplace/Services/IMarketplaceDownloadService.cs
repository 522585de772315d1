/*
 * Defines the download progress record, the records describing an installed marketplace release
 * and its assets, and the contract for fetching a release manifest, downloading a release and
 * using or removing what was installed. Callers use the access token only for remote calls
 * (manifest and downloads). Installed-state lookups take the account and product, sometimes with a
 * release. Several interface members have default bodies: the release-specific overloads forward
 * to product-level overloads without the release id, listing returns nothing, and asset streams,
 * usage handles and deletion throw NotSupportedException unless an implementation overrides them.
 */
using System.Collections.Immutable;
using Taldevan.Desktop.Features.Marketplace.Models;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Shared.BackendDesktop.Characters;

namespace Taldevan.Desktop.Features.Marketplace.Services;

/// <summary>
/// Reports byte totals and item counts together, so a caller can show both a percentage and an item
/// tally.
/// </summary>
public sealed record MarketplaceDownloadProgress(
    Guid ProductId,
    Guid ReleaseId,
    long DownloadedBytes,
    long TotalBytes,
    int CompletedItemCount,
    int TotalItemCount)
{
    /// <summary>
    /// Integer division truncates, so 1500 of 4000 bytes gives 150000 / 4000 = 37; a total of zero
    /// or less yields 0, and the clamp holds the result at 100 when more bytes than expected have
    /// arrived.
    /// </summary>
    public int Percentage => TotalBytes > 0
        ? (int)Math.Clamp(DownloadedBytes * 100L / TotalBytes, 0, 100)
        : 0;
}

/// <summary>
/// The nullable trailing members default to null, so positional construction can omit them.
/// </summary>
public sealed record MarketplaceInstalledAsset(
    Guid ItemId,
    string Kind,
    string DisplayName,
    string ContentType,
    long SizeBytes,
    string ChecksumSha256Hex,
    string RelativePath,
    string? TtsKind = null,
    string? TtsDisplayName = null,
    string? GroupName = null,
    string? MotionKey = null,
    long? DurationMilliseconds = null,
    long? GroundingOffsetMicrometers = null);

public sealed record MarketplaceInstalledRelease(
    int SchemaVersion,
    Guid AccountId,
    Guid ProductId,
    Guid ReleaseId,
    long VersionNumber,
    string VersionLabel,
    string ManifestSha256Hex,
    DateTimeOffset InstalledAt,
    IReadOnlyList<MarketplaceInstalledAsset> Assets)
{
    /// <summary>
    /// An empty asset list sums to 0.
    /// </summary>
    public long TotalSizeBytes => Assets.Sum(asset => asset.SizeBytes);

    /// <summary>
    /// The installed "voicepacket" assets as voicepackets of the account, named with the release's
    /// version label and carrying their marketplace reference.
    /// </summary>
    public IReadOnlyList<DesktopVoicepacket> Voicepackets => Assets
        .Where(asset => string.Equals(asset.Kind, "voicepacket", StringComparison.Ordinal))
        .Select(asset => new DesktopVoicepacket(
            asset.ItemId,
            AccountId,
            "MARKET",
            $"{asset.DisplayName}（{VersionLabel}）",
            asset.TtsKind ?? string.Empty,
            asset.SizeBytes,
            string.Empty,
            string.Empty,
            null,
            null,
            null,
            null,
            null,
            null,
            string.Empty,
            InstalledAt,
            InstalledAt,
            MarketplaceReference: new MarketplaceCharacterVoiceReferenceDto(ProductId, ReleaseId, asset.ItemId, asset.TtsKind ?? string.Empty)))
        .ToArray();
}

/// <summary>
/// Implementations are disposable, so the owner must dispose the service.
/// </summary>
public interface IMarketplaceDownloadService : IDisposable
{
    Task<MarketplaceInstalledRelease?> GetInstalledReleaseAsync(
        Guid accountId,
        Guid productId,
        CancellationToken cancellationToken);

    Task<MarketplaceDesktopReleaseManifestResponse> GetManifestAsync(
        string accessToken,
        Guid productId,
        Guid releaseId,
        CancellationToken cancellationToken);

    /// <summary>
    /// By default the release id is dropped, so the result is whatever the product-only lookup
    /// returns.
    /// </summary>
    Task<MarketplaceInstalledRelease?> GetInstalledReleaseAsync(
        Guid accountId,
        Guid productId,
        Guid releaseId,
        CancellationToken cancellationToken)
    {
        return GetInstalledReleaseAsync(accountId, productId, cancellationToken);
    }

    /// <summary>
    /// By default this returns an empty list rather than failing.
    /// </summary>
    Task<IReadOnlyList<MarketplaceInstalledRelease>> ListInstalledReleasesAsync(
        Guid accountId,
        CancellationToken cancellationToken)
    {
        return Task.FromResult<IReadOnlyList<MarketplaceInstalledRelease>>([]);
    }

    Task<MarketplaceInstalledRelease> DownloadAsync(
        Guid accountId,
        string accessToken,
        Guid productId,
        Guid releaseId,
        IProgress<MarketplaceDownloadProgress> progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// By default a historical release is fetched exactly like an ordinary DownloadAsync call with
    /// the same arguments.
    /// </summary>
    Task<MarketplaceInstalledRelease> DownloadHistoricalReleaseAsync(
        Guid accountId,
        string accessToken,
        Guid productId,
        Guid releaseId,
        IProgress<MarketplaceDownloadProgress> progress,
        CancellationToken cancellationToken)
    {
        return DownloadAsync(accountId, accessToken, productId, releaseId, progress, cancellationToken);
    }

    /// <summary>
    /// Throws NotSupportedException unless overridden.
    /// </summary>
    Task<Stream> OpenAssetReadStreamAsync(
        Guid accountId,
        Guid productId,
        Guid itemId,
        CancellationToken cancellationToken)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// By default the release id is dropped and the product-level overload is used.
    /// </summary>
    Task<Stream> OpenAssetReadStreamAsync(
        Guid accountId,
        Guid productId,
        Guid releaseId,
        Guid itemId,
        CancellationToken cancellationToken)
    {
        return OpenAssetReadStreamAsync(accountId, productId, itemId, cancellationToken);
    }

    /// <summary>
    /// Throws NotSupportedException unless overridden; callers hold the returned handle while using
    /// the asset and dispose it afterwards.
    /// </summary>
    Task<IDisposable> AcquireInstalledAssetUsageAsync(
        Guid accountId,
        Guid productId,
        Guid releaseId,
        Guid itemId,
        CancellationToken cancellationToken)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Throws NotSupportedException unless overridden.
    /// </summary>
    Task DeleteInstalledReleaseAsync(
        Guid accountId,
        Guid productId,
        CancellationToken cancellationToken)
    {
        throw new NotSupportedException();
    }
}
