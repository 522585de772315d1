/*
 * Routes button clicks in the work-chat view to the view model. Each handler reads the item bound
 * to the clicked button's CommandParameter and awaits the matching view-model command or retry
 * method with it. Conversation and project actions go through command objects, while message
 * retries call view-model methods directly.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Taldevan.Desktop.Features.WorkChat.ViewModels;

namespace Taldevan.Desktop.Features.WorkChat.Views;

public partial class WorkChatView : UserControl
{
    private async void OnDeleteWorkChatClick(object? sender, RoutedEventArgs e)
    {
        // Does nothing when no view model is attached or the sender is not a Button whose
        // CommandParameter is a conversation item, so a project or message parameter is ignored
        // here.
        if (ViewModel is not null
            && sender is Button { CommandParameter: WorkChatConversationItemView conversation })
        {
            await ViewModel.DeleteWorkChatConversationCommand.ExecuteAsync(conversation);
        }
    }

    private async void OnSelectWorkChatConversationClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not null
            && sender is Button { CommandParameter: WorkChatConversationItemView conversation })
        {
            await ViewModel.SelectWorkChatConversationCommand.ExecuteAsync(conversation);
        }
    }

    private async void OnSelectWorkProjectClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not null
            && sender is Button { CommandParameter: WorkChatProjectSectionView project })
        {
            await ViewModel.SelectWorkProjectCommand.ExecuteAsync(project);
        }
    }

    private async void OnDeleteWorkProjectClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not null
            && sender is Button { CommandParameter: WorkChatProjectSectionView project })
        {
            await ViewModel.DeleteWorkProjectCommand.ExecuteAsync(project);
        }
    }

    private async void OnRetryWorkChatResponseClick(object? sender, RoutedEventArgs e)
    {
        // Both retry handlers accept the same message type; which retry runs depends only on which
        // handler the button is wired to.
        if (ViewModel is not null
            && sender is Button { CommandParameter: WorkChatMessageView message })
        {
            await ViewModel.RetryWorkChatResponseAsync(message);
        }
    }

    private async void OnRetryWorkChatSubmissionClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not null
            && sender is Button { CommandParameter: WorkChatMessageView message })
        {
            await ViewModel.RetryWorkChatSubmissionAsync(message);
        }
    }
}
