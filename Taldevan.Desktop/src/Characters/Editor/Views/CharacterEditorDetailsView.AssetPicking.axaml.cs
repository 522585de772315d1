/*
 * Handles the details editor's clicks for choosing a character VRM and adding motions, and shows a
 * modal alert dialog. Both VRM handlers close the change button's flyout and stop when there is no
 * view model. They ask for confirmation first when the view model says a change needs it. One then
 * opens the view model's official picker; the other picks a file and passes its path on. Motion
 * handlers take the motion group from the clicked button's DataContext.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

namespace Taldevan.Desktop.Features.Characters.Editor.Views;

public partial class CharacterEditorDetailsView : UserControl
{
    /// <summary>
    /// Static and shared, but FuncTemplate builds a new WrapPanel each time it is applied, so
    /// panels are not shared between controls.
    /// </summary>
    private static readonly FuncTemplate<Panel?> WrapItemsPanelTemplate =
        new(() => new WrapPanel { ItemSpacing = 4, LineSpacing = 4 });

    private async void ChooseCharacterVrm_Click(object? sender, RoutedEventArgs e)
    {
        CharacterVrmChangeButton.Flyout?.Hide();
        // Kept in a local so the same instance is used across the awaits below.
        var viewModel = ViewModel;
        if (viewModel is null) return;
        if (viewModel.RequiresVrmChangeConfirmation())
        {
            // ConfigureAwait(true) resumes on the UI thread, so later control and view model calls
            // stay on it.
            var confirmed = await viewModel.RequestVrmChangeConfirmationAsync().ConfigureAwait(true);
            if (!confirmed) return;
        }
        await viewModel.OpenCharacterOfficialVrmPickerAsync().ConfigureAwait(true);
    }

    private async void ChooseCharacterCustomVrm_Click(object? sender, RoutedEventArgs e)
    {
        CharacterVrmChangeButton.Flyout?.Hide();
        var viewModel = ViewModel;
        if (viewModel is null) return;
        if (viewModel.RequiresVrmChangeConfirmation())
        {
            var confirmed = await viewModel.RequestVrmChangeConfirmationAsync().ConfigureAwait(true);
            if (!confirmed) return;
        }
        var path = await PickSingleFileAsync("Select character VRM", VrmFileType).ConfigureAwait(true);
        // When the picker returns null, the view model is not called and the current VRM is kept.
        if (path is not null) await viewModel.SetCharacterEditorVrmPathAsync(path).ConfigureAwait(true);
    }

    private async void AddCharacterMotion_Click(object? sender, RoutedEventArgs e)
    {
        // Unlike the two handlers below, this one neither marks the event handled nor hides the
        // add flyout.
        if (sender is Button { DataContext: CharacterMotionGroupView group })
            await AddMotionFilesAsync(group).ConfigureAwait(true);
    }

    private async void AddCharacterMotionFromFiles_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: CharacterMotionGroupView group })
        {
            // Marking the event handled stops the Click from bubbling to ancestor handlers.
            e.Handled = true;
            _activeMotionAddFlyout?.Hide();
            await AddMotionFilesAsync(group).ConfigureAwait(true);
        }
    }

    private async void AddCharacterMotionLibrary_Click(object? sender, RoutedEventArgs e)
    {
        // This needs both the group and a view model; if either is missing, nothing happens and
        // the event stays unhandled.
        if (sender is Button { DataContext: CharacterMotionGroupView group } &&
            ViewModel is { } viewModel)
        {
            e.Handled = true;
            _activeMotionAddFlyout?.Hide();
            await viewModel.OpenMotionLibraryPickerAsync(group).ConfigureAwait(true);
        }
    }

    private async System.Threading.Tasks.Task ShowGenerationAlertAsync(UserAlertView alert)
    {
        // If the view is not hosted in a Window, no dialog is shown.
        if (TopLevel.GetTopLevel(this) is not Window owner) return;

        // Width is fixed at 420, and the height follows the content.
        var dialog = new Window
        {
            Title = alert.Title,
            Width = 420,
            MinWidth = 360,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowInTaskbar = false
        };

        var okButton = new Button
        {
            Content = "OK",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            MinWidth = 92,
            Padding = new Avalonia.Thickness(18, 6)
        };
        okButton.Click += (_, _) => dialog.Close();

        dialog.Content = new Border
        {
            Padding = new Avalonia.Thickness(22),
            Child = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new TextBlock
                    {
                        // The title is shown in the title bar and again as the heading.
                        Text = alert.Title,
                        FontSize = 18,
                        FontWeight = FontWeight.SemiBold,
                        TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        Text = alert.Message,
                        Opacity = .86,
                        TextWrapping = TextWrapping.Wrap
                    },
                    okButton
                }
            }
        };

        // This runs before ShowDialog, and its result is not checked.
        LocalPushToTalkWindowInputRouter.TryAttachOwnedWindow(owner, dialog);
        // Completes only once the dialog closes, whether through OK or the window's own close.
        await dialog.ShowDialog(owner).ConfigureAwait(true);
    }
}
