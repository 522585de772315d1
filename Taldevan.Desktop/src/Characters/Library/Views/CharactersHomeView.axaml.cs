/*
 * Code-behind that turns character tile requests into actions. Start and edit requests run the
 * matching async command from a CharactersHomeViewModel DataContext, passing the tile's character.
 * Delete requests are raised again as DeleteCharacterRequested with the same arguments, so a
 * subscriber handles the deletion.
 */
using Avalonia.Controls;
using Taldevan.Desktop.Features.Characters.Library.ViewModels;

namespace Taldevan.Desktop.Features.Characters.Library.Views;

public partial class CharactersHomeView : UserControl
{
    public event EventHandler<CharacterDeleteRequestedEventArgs>? DeleteCharacterRequested;

    public CharactersHomeView()
    {
        InitializeComponent();
    }

    private async void OnStartCharacterRequested(object? sender, CharacterTileRequestedEventArgs e)
    {
        // If the DataContext is unset or of another type, the request is silently dropped.
        if (DataContext is not CharactersHomeViewModel viewModel)
        {
            return;
        }

        await ExecuteCharacterCommandAsync(viewModel.StartCharacterCommand, e.Character).ConfigureAwait(true);
    }

    private async void OnEditCharacterRequested(object? sender, CharacterTileRequestedEventArgs e)
    {
        if (DataContext is not CharactersHomeViewModel viewModel)
        {
            return;
        }

        await ExecuteCharacterCommandAsync(viewModel.EditCharacterCommand, e.Character).ConfigureAwait(true);
    }

    private void OnCardDeleteRequested(object? sender, CharacterDeleteRequestedEventArgs e)
    {
        DeleteCharacterRequested?.Invoke(this, e);
    }

    private static async Task ExecuteCharacterCommandAsync(
        CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<CharacterTileView> command,
        CharacterTileView character)
    {
        // A command whose CanExecute returns false is skipped rather than run.
        if (command.CanExecute(character))
        {
            await command.ExecuteAsync(character).ConfigureAwait(true);
        }
    }
}
