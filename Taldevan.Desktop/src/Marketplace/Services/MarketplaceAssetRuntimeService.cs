/*
 * Resolves a Marketplace release for an account, restoring it on demand, and turns its installed
 * items into usage leases or renderer registrations. Each public method first calls
 * EnsureInstalledReleaseAsync, which prefers the locally installed release and otherwise downloads
 * it again with an access token from the optional provider. The resolved release is checked
 * against the requested release id and item before a usage lease is taken from the download
 * service. For VRM and motion items that usage lease is then paired with a stream registration on
 * the shared renderer session, and the returned lease object owns both.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.Marketplace.Services;

internal sealed class MarketplaceAssetRuntimeService : IMarketplaceAssetRuntimeService
{
    private IMarketplaceDownloadService _downloads;
    private CharacterRendererSession _renderer;
    /// <summary>
    /// Optional; when null, a release that is not installed locally cannot be restored, and
    /// EnsureInstalledReleaseAsync throws instead.
    /// </summary>
    private Func<CancellationToken, Task<string>>? _accessTokenProvider;

    public MarketplaceAssetRuntimeService(
        IMarketplaceDownloadService downloads,
        CharacterRendererSession renderer,
        Func<CancellationToken, Task<string>>? accessTokenProvider = null)
    {
        _downloads = downloads;
        _renderer = renderer;
        _accessTokenProvider = accessTokenProvider;
    }

    /// <summary>
    /// Returns only the usage lease, without registering anything with the renderer; the caller
    /// owns it and disposes it to end the use. Throws MarketplaceDownloadException when the
    /// resolved release does not list itemId among its assets, whatever the item's kind.
    /// </summary>
    public async Task<IDisposable> AcquireUsageAsync(
        Guid accountId,
        Guid productId,
        Guid releaseId,
        Guid itemId,
        CancellationToken cancellationToken)
    {
        var release = await EnsureInstalledReleaseAsync(
            accountId,
            productId,
            releaseId,
            cancellationToken).ConfigureAwait(false);
        if (release.ReleaseId != releaseId ||
            !release.Assets.Any(asset => asset.ItemId == itemId))
        {
            throw new MarketplaceDownloadException("このバージョンを再ダウンロードしてください。");
        }

        return await _downloads.AcquireInstalledAssetUsageAsync(
            accountId,
            productId,
            releaseId,
            itemId,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<MarketplaceVrmRendererLease> RegisterVrmAsync(
        Guid accountId,
        Guid productId,
        Guid releaseId,
        Guid itemId,
        CancellationToken cancellationToken)
    {
        var release = await EnsureInstalledReleaseAsync(
            accountId,
            productId,
            releaseId,
            cancellationToken).ConfigureAwait(false);
        if (release.ReleaseId != releaseId)
        {
            throw new MarketplaceDownloadException("このバージョンのVRMを再ダウンロードしてください。");
        }

        // Matches the item id together with the ordinal kind "vrmModel", so an item of another
        // kind with the same id is rejected; SingleOrDefault throws if more than one asset
        // matches.
        var installedAsset = release.Assets.SingleOrDefault(value =>
            value.ItemId == itemId &&
            string.Equals(value.Kind, "vrmModel", StringComparison.Ordinal));
        if (installedAsset is null)
        {
            throw new MarketplaceDownloadException("ダウンロード済みのVRMを確認できませんでした。");
        }

        var identity = new MarketplaceAssetIdentity(accountId, productId, release.ReleaseId, itemId);
        // The usage lease is taken before the renderer registration and is disposed in the catch
        // block if registration or lease construction throws, so a failure does not leave it held;
        // on success the returned lease owns it.
        var usageLease = await _downloads.AcquireInstalledAssetUsageAsync(
            accountId,
            productId,
            releaseId,
            itemId,
            cancellationToken).ConfigureAwait(false);
        try
        {
            // The renderer receives a callback rather than an open stream, so the file is opened
            // through the download service each time the renderer calls it with its own token. The
            // name uses the hyphen-free 32-hex-digit form of the item id plus ".vrm".
            var registration = _renderer.RegisterStreamAsset(
                $"{itemId:N}.vrm",
                installedAsset.ContentType,
                installedAsset.SizeBytes,
                token => _downloads.OpenAssetReadStreamAsync(
                    accountId,
                    productId,
                    releaseId,
                    itemId,
                    token));
            return new MarketplaceVrmRendererLease(_renderer, registration, usageLease, identity);
        }
        catch
        {
            usageLease.Dispose();
            throw;
        }
    }

    public async Task<MarketplaceMotionRendererLease> RegisterMotionAsync(
        Guid accountId,
        Guid productId,
        Guid releaseId,
        Guid itemId,
        CancellationToken cancellationToken)
    {
        var release = await EnsureInstalledReleaseAsync(
            accountId,
            productId,
            releaseId,
            cancellationToken).ConfigureAwait(false);
        if (release.ReleaseId != releaseId)
        {
            throw new MarketplaceDownloadException("このバージョンのモーションを再ダウンロードしてください。");
        }

        // Same lookup as for VRM but with kind "motion"; the ".vrma" name and the display name,
        // group, motion key and grounding offset are copied from this installed asset into the
        // returned lease.
        var installedAsset = release.Assets.SingleOrDefault(value =>
            value.ItemId == itemId &&
            string.Equals(value.Kind, "motion", StringComparison.Ordinal));
        if (installedAsset is null)
        {
            throw new MarketplaceDownloadException("ダウンロード済みのモーションを確認できませんでした。");
        }

        var identity = new MarketplaceAssetIdentity(accountId, productId, release.ReleaseId, itemId);
        var usageLease = await _downloads.AcquireInstalledAssetUsageAsync(
            accountId,
            productId,
            releaseId,
            itemId,
            cancellationToken).ConfigureAwait(false);
        try
        {
            var registration = _renderer.RegisterStreamAsset(
                $"{itemId:N}.vrma",
                installedAsset.ContentType,
                installedAsset.SizeBytes,
                token => _downloads.OpenAssetReadStreamAsync(
                    accountId,
                    productId,
                    releaseId,
                    itemId,
                    token));
            return new MarketplaceMotionRendererLease(
                _renderer,
                registration,
                usageLease,
                identity,
                installedAsset.DisplayName,
                installedAsset.GroupName,
                installedAsset.MotionKey,
                installedAsset.GroundingOffsetMicrometers);
        }
        catch
        {
            usageLease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns the installed release when the download service has one; otherwise fetches an access
    /// token and downloads the historical release. Throws MarketplaceDownloadException when no
    /// provider is set, when the token is null, empty or whitespace, or when the restored release
    /// carries a different id.
    /// </summary>
    private async Task<MarketplaceInstalledRelease> EnsureInstalledReleaseAsync(
        Guid accountId,
        Guid productId,
        Guid releaseId,
        CancellationToken cancellationToken)
    {
        var installed = await _downloads.GetInstalledReleaseAsync(
            accountId,
            productId,
            releaseId,
            cancellationToken).ConfigureAwait(false);
        if (installed is not null)
        {
            return installed;
        }

        var accessToken = _accessTokenProvider is null
            ? null
            : await _accessTokenProvider(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new MarketplaceDownloadException(
                "このバージョンを利用するには、ログインして再ダウンロードしてください。");
        }

        // A Progress instance with no handler is passed, so progress reports from this download
        // are not observed.
        var restored = await _downloads.DownloadHistoricalReleaseAsync(
            accountId,
            accessToken,
            productId,
            releaseId,
            new Progress<MarketplaceDownloadProgress>(),
            cancellationToken).ConfigureAwait(false);
        // Stops callers from using assets of a release other than the one they asked for.
        if (restored.ReleaseId != releaseId)
        {
            throw new MarketplaceDownloadException("このバージョンを再ダウンロードできませんでした。");
        }

        return restored;
    }
}
