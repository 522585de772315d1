namespace Taldevan.Desktop.Features.Marketplace.ViewModels;

/// <summary>ダウンロード状態絞り込みの表示候補。</summary>
public sealed record MarketplaceStatusFilterOption(
    MarketplaceStatusFilter Value,
    string Label);
