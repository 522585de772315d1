namespace Taldevan.Desktop.Features.Marketplace.ViewModels;

/// <summary>商品またはバージョンごとのダウンロード状態。</summary>
public enum MarketplaceProductDownloadState
{
    NotDownloaded,
    Available,
    Downloading,
    Downloaded,
    UpdateAvailable,
    Failed,
    Cancelled,
    Unavailable,
}
