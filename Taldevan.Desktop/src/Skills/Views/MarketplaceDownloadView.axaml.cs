using Avalonia.Controls;

namespace Taldevan.Desktop.Features.Skills.Views;

/// <summary>ダウンロード中のアイテムの進み具合を表示する。</summary>
public partial class MarketplaceDownloadView : UserControl
{
    public MarketplaceDownloadView()
    {
        InitializeComponent();
    }
}
