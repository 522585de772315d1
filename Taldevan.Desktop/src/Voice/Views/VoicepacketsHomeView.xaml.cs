/*
 * Routes taps and Enter/Space presses on a voicepacket card to the view model's
 * resume-recording-session command, but only for recording-session cards. It also runs a
 * mine-filter button's command and then closes that button's flyout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Taldevan.Desktop.Features.Voice.ViewModels;

namespace Taldevan.Desktop.Features.Voice.Views;

/// <summary>
/// Code-behind for <see cref="VoicepacketsHomeView" />.
/// </summary>
public partial class VoicepacketsHomeView : UserControl
{
    private void OnVoicepacketCardTapped(object? sender, TappedEventArgs e)
    {
        // The true argument includes the source itself, so a tap on a Button or anywhere inside
        // one is skipped and the card does not also resume.
        if (e.Source is Control sourceControl
            && sourceControl.FindAncestorOfType<Button>(true) is not null)
        {
            return;
        }

        ResumeRecordingSession(sender, e);
    }

    private void OnVoicepacketCardKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Space))
        {
            return;
        }

        ResumeRecordingSession(sender, e);
    }

    private void ResumeRecordingSession(object? sender, RoutedEventArgs e)
    {
        // Only a Border whose DataContext is a recording-session card qualifies; other cards fall
        // through unhandled.
        if (sender is not Border border
            || border.DataContext is not VoicepacketCardView card
            || !card.IsRecordingSessionCard)
        {
            return;
        }

        if (DataContext is VoicepacketsHomeViewModel vm
            && vm.ResumeRecordingSessionCommand.CanExecute(card))
        {
            vm.ResumeRecordingSessionCommand.Execute(card);
            // Handled is set only when the command actually ran.
            e.Handled = true;
        }
    }

    private void OnVoicepacketMineFilterMenuItemClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button
            && button.Command is { } command
            && command.CanExecute(button.CommandParameter))
        {
            command.Execute(button.CommandParameter);
        }

        // The flyout closes and the event is consumed even if the command could not execute.
        e.Handled = true;
        VoicepacketMineFilterButton.Flyout?.Hide();
    }
}
