namespace Taldevan.Desktop.Features.Marketplace.Services;

/// <summary>
/// Resolves an installed marketplace release for use at run time. Every lease it hands out must be
/// disposed by the caller.
/// </summary>
internal interface IMarketplaceAssetRuntimeService
{
    Task<IDisposable> AcquireUsageAsync(
        Guid accountId,
        Guid productId,
        Guid releaseId,
        Guid itemId,
        CancellationToken cancellationToken);

    Task<MarketplaceVrmRendererLease> RegisterVrmAsync(
        Guid accountId,
        Guid productId,
        Guid releaseId,
        Guid itemId,
        CancellationToken cancellationToken);

    Task<MarketplaceMotionRendererLease> RegisterMotionAsync(
        Guid accountId,
        Guid productId,
        Guid releaseId,
        Guid itemId,
        CancellationToken cancellationToken);
}
