namespace Taldevan.Desktop.Features.Marketplace.ViewModels;

/// <summary>公開カテゴリ絞り込みの表示候補。</summary>
public sealed record MarketplaceCategoryFilterOption(
    MarketplaceCategoryFilter Value,
    string Label);
