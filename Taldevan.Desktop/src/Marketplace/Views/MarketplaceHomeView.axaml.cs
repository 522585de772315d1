/*
 * Code-behind that forwards product-tile details and download requests, plus a click to download
 * the selected release, to async commands on the view model. Each handler acts only when
 * DataContext is a MarketplaceHomeViewModel, and a command runs only if CanExecute accepts the
 * argument.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Taldevan.Desktop.Features.Marketplace.ViewModels;

namespace Taldevan.Desktop.Features.Marketplace.Views;

public partial class MarketplaceHomeView : UserControl
{
    public MarketplaceHomeView()
    {
        InitializeComponent();
    }

    private async void OnDetailsRequested(
        object? sender,
        MarketplaceProductRequestedEventArgs e)
    {
        if (DataContext is MarketplaceHomeViewModel viewModel)
        {
            // ConfigureAwait(true) resumes on the captured UI context after the command completes.
            await ExecuteAsync(viewModel.OpenDetailsCommand, e.Product)
                .ConfigureAwait(true);
        }
    }

    private async void OnDownloadRequested(
        object? sender,
        MarketplaceProductRequestedEventArgs e)
    {
        if (DataContext is MarketplaceHomeViewModel viewModel)
        {
            await ExecuteAsync(viewModel.DownloadCommand, e.Product)
                .ConfigureAwait(true);
        }
    }

    private async void OnSelectedReleaseDownloadClick(
        object? sender,
        RoutedEventArgs e)
    {
        // Without a view model or a selected release, the click is left unhandled and keeps
        // routing.
        if (DataContext is not MarketplaceHomeViewModel viewModel ||
            viewModel.SelectedDetails?.SelectedRelease is not { } release)
        {
            return;
        }

        // Marked handled before awaiting so ancestors do not also react to this click.
        e.Handled = true;
        await ExecuteAsync(
            viewModel.DownloadSelectedReleaseCommand,
            release).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns an already completed task when CanExecute rejects the product, so callers can always
    /// await.
    /// </summary>
    private static Task ExecuteAsync(
        CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<
            MarketplaceProductTileView> command,
        MarketplaceProductTileView product)
        => command.CanExecute(product)
            ? command.ExecuteAsync(product)
            : Task.CompletedTask;

    private static Task ExecuteAsync(
        CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<
            MarketplaceProductReleaseView> command,
        MarketplaceProductReleaseView release)
        => command.CanExecute(release)
            ? command.ExecuteAsync(release)
            : Task.CompletedTask;
}
