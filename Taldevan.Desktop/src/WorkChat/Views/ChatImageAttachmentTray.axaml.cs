/*
 * Code-behind for a tray control that lists chat image attachments. It exposes a bindable boolean
 * flag and sends each remove-button click to the composer view model's remove command, passing
 * along the attachment carried by that button.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;

namespace Taldevan.Desktop.Features.WorkChat.Views
{
    public partial class ChatImageAttachmentTray : UserControl
    {
        /// <summary>
        /// Registered with no default given, so the flag starts false.
        /// </summary>
        public static readonly global::Avalonia.StyledProperty<bool> ShowWorkerRouteProperty =
            global::Avalonia.AvaloniaProperty.Register<ChatImageAttachmentTray, bool>(nameof(ShowWorkerRoute));

        public bool ShowWorkerRoute
        {
            get => GetValue(ShowWorkerRouteProperty);
            set => SetValue(ShowWorkerRouteProperty, value);
        }

        public ChatImageAttachmentTray() =>
            InitializeComponent();

        private void OnRemoveImageClick(object? sender, RoutedEventArgs e)
        {
            // Clicks pass through unhandled unless the tray's data context is the composer and the
            // button carries an attachment view.
            if (DataContext is not ChatImageAttachmentComposerViewModel viewModel ||
                sender is not Button { CommandParameter: ChatImageAttachmentView attachment })
            {
                return;
            }

            if (viewModel.RemoveChatImageAttachmentCommand.CanExecute(attachment))
                viewModel.RemoveChatImageAttachmentCommand.Execute(attachment);

            // Marked handled even when CanExecute refused, so ancestors never see the click.
            e.Handled = true;
        }
    }
}
