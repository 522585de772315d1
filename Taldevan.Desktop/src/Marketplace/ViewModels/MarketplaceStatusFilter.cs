namespace Taldevan.Desktop.Features.Marketplace.ViewModels;

/// <summary>購入済み一覧のダウンロード状態絞り込み。</summary>
public enum MarketplaceStatusFilter
{
    All,
    NotDownloaded,
    Downloaded,
    UpdateAvailable,
}
