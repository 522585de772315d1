/*
 * Event data that carries one product tile view, set once in the constructor and read-only
 * afterward.
 */
using Taldevan.Desktop.Features.Marketplace.ViewModels;

namespace Taldevan.Desktop.Features.Marketplace.Views;

public sealed class MarketplaceProductRequestedEventArgs : System.EventArgs
{
    public MarketplaceProductRequestedEventArgs(MarketplaceProductTileView product)
    {
        Product = product;
    }

    /// <summary>
    /// No null check is made, so handlers get whatever tile the raiser passed.
    /// </summary>
    public MarketplaceProductTileView Product { get; }
}
