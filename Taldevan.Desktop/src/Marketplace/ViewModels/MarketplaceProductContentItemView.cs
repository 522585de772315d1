namespace Taldevan.Desktop.Features.Marketplace.ViewModels;

/// <summary>商品詳細に並べる収録内容の一行。</summary>
public sealed record MarketplaceProductContentItemView(
    Guid Id,
    string Kind,
    string KindLabel,
    string DisplayName,
    string Detail,
    long? SizeBytes,
    string SizeText);
