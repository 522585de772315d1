/*
 * Routes a click on a release radio button to the home view model's select-release command,
 * passing the release bound to that button, and ignores the click when either binding is missing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Taldevan.Desktop.Features.Marketplace.ViewModels;

namespace Taldevan.Desktop.Features.Marketplace.Views;

public partial class MarketplaceHomeView : UserControl
{
    
    private async void OnReleaseSelectionClick(object? sender, RoutedEventArgs e)
    {
        var v = DataContext as MarketplaceHomeViewModel;

        if (v == null || sender is not RadioButton r)
        {
            return;
        }

        if (r.DataContext is not MarketplaceProductReleaseView release)
        {
            return;
        }

        // Marking the event handled before awaiting keeps it from bubbling to parent handlers.
        e.Handled = true;
        await ExecuteAsync(v.SelectReleaseCommand, release).ConfigureAwait(true);
    }
}
