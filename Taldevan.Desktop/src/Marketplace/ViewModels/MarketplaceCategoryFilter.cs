namespace Taldevan.Desktop.Features.Marketplace.ViewModels;

/// <summary>購入済み一覧のカテゴリ絞り込み。</summary>
public enum MarketplaceCategoryFilter
{
    All,
    Vrm,
    Voice,
    Motion,
}
