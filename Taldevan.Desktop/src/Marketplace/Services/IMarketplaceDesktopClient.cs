/*
 * Backend calls for the desktop library, each taking the caller's access token. The interface is
 * IDisposable, so its owner must dispose it.
 */
using Taldevan.Desktop.Features.Marketplace.Models;

namespace Taldevan.Desktop.Features.Marketplace.Services;

/// <summary>購入済みアイテムの一覧、詳細、バージョン、収録内容、読み出しURLをバックエンドから取得する。</summary>
public interface IMarketplaceDesktopClient : IDisposable
{
    /// <summary>
    /// Paged by cursor; the default call passes no cursor and asks for up to 50 products.
    /// </summary>
    Task<MarketplaceDesktopLibraryProductListResponse> ListProductsAsync(
        string accessToken,
        string? cursor = null,
        int limit = 50,
        CancellationToken cancellationToken = default);

    Task<MarketplaceLibraryDetailsResponse> GetDetailsAsync(
        string accessToken,
        Guid productId,
        CancellationToken cancellationToken = default);

    Task<MarketplaceDesktopProductReleasesResponse> ListReleasesAsync(
        string accessToken,
        Guid productId,
        CancellationToken cancellationToken = default);

    Task<MarketplaceDesktopReleaseManifestResponse> GetManifestAsync(
        string accessToken,
        Guid productId,
        Guid releaseId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The caller passes the manifest and item SHA-256 hex values it expects along with the release
    /// and item ids.
    /// </summary>
    Task<MarketplaceDesktopReadUrlResponse> CreateReadUrlAsync(
        string accessToken,
        Guid releaseId,
        Guid itemId,
        string expectedManifestSha256Hex,
        string expectedItemChecksumSha256Hex,
        CancellationToken cancellationToken = default);
}
