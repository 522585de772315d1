/*
 * Turns clicks on a product card into DetailsRequested or DownloadRequested events that carry the
 * card's bound tile, so a parent view can respond; clicks are ignored unless the DataContext is a
 * MarketplaceProductTileView.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Taldevan.Desktop.Features.Marketplace.ViewModels;

namespace Taldevan.Desktop.Features.Marketplace.Views;

public partial class MarketplaceProductCardView : UserControl
{
    public event EventHandler<MarketplaceProductRequestedEventArgs>? DetailsRequested;
    public event EventHandler<MarketplaceProductRequestedEventArgs>? DownloadRequested;

    public MarketplaceProductCardView()
    {
        InitializeComponent();
    }

    private void OnDetailsClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MarketplaceProductTileView product)
        {
            return;
        }

        // Marking the click handled stops it reaching later handlers on the route that skip
        // handled events.
        e.Handled = true;
        DetailsRequested?.Invoke(this, new MarketplaceProductRequestedEventArgs(product));
    }

    private void OnDownloadClick(object? sender, RoutedEventArgs e)
    {
        // When the tile reports CanStartDownload as false, no event is raised and the click stays
        // unhandled.
        if (DataContext is not MarketplaceProductTileView product || !product.CanStartDownload)
        {
            return;
        }

        e.Handled = true;
        DownloadRequested?.Invoke(this, new MarketplaceProductRequestedEventArgs(product));
    }
}
