/*
 * Code-behind for a chat overlay window that passes keyboard shortcuts, image picking and
 * clipboard pastes from the draft box to the MainWindowViewModel in DataContext, and keeps the
 * transcript scrolled to its newest entry. A paste tries a clipboard image first and falls back to
 * an ordinary text paste, with a flag so that fallback is not caught a second time. A user close
 * only hides the window, and a real close needs CloseForShutdown first.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Media.Imaging;
using Taldevan.Desktop.Controls;
using Taldevan.Desktop.Features.Shell.ViewModels;
using System.Linq;
using System.Threading.Tasks;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Views;

public partial class ChatOverlayWindow : Window
{
    private readonly StickToBottomScrollController _transcriptScrollController;
    private bool _allowClose;
    /// <summary>
    /// True only while PasteClipboardText runs, so the pasting handler lets the TextBox's own paste
    /// through instead of intercepting it again.
    /// </summary>
    private bool _pastingClipboardText;
    private static readonly FilePickerFileType ChatImageFileType = new("Images")
    {
        Patterns = ["*.png", "*.jpg", "*.jpeg"],
        AppleUniformTypeIdentifiers = ["public.png", "public.jpeg"],
        MimeTypes = ["image/png", "image/jpeg"],
    };

    public ChatOverlayWindow()
    {
        InitializeComponent();
        // Tunnel routing runs this handler before bubbling handlers, so the paste and send
        // shortcuts are claimed before the TextBox acts on them.
        ConversationDraftInput.AddHandler(KeyDownEvent, OnMessageTextBoxKeyDown, RoutingStrategies.Tunnel);
        _transcriptScrollController = new StickToBottomScrollController(TranscriptScrollViewer);
        // Rebinding on both DataContext changes and Opened keeps the scroll controller on the
        // current Transcript, and any other DataContext type hands it null.
        DataContextChanged += (_, _) => AttachTranscriptCollection();
        Opened += (_, _) =>
        {
            AttachTranscriptCollection();
            // The scroll waits for the next layout pass so the newly opened transcript shows its
            // last entry once it has been measured.
            _transcriptScrollController.ScrollToEndOnNextLayout();
        };
    }

    private void AttachTranscriptCollection()
    {
        _transcriptScrollController.SetCollection((DataContext as MainWindowViewModel)?.Transcript);
    }

    public void CloseForShutdown()
    {
        _allowClose = true;
        Close();
    }

    private async void OnSelectChatImageClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        var topLevel = GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "画像を選択",
            AllowMultiple = true,
            FileTypeFilter = [ChatImageFileType],
        }).ConfigureAwait(true);

        // Entries whose local path is empty are dropped, and a cancelled picker produces an empty
        // array that is still handed to the view model.
        var paths = files
            .Select(file => file.Path.LocalPath)
            .OfType<string>()
            .Where(path => path.Length > 0)
            .ToArray();
        await viewModel.ConversationChat.AddChatImageAttachmentsFromFilesAsync(paths).ConfigureAwait(true);
    }

    private async void OnMessageTextBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (ChatComposerKeyboard.IsPasteShortcut(e))
        {
            // Handled is set before the clipboard read; when no image was attached the TextBox is
            // asked to paste text as usual.
            e.Handled = true;
            if (!await TryPasteClipboardImageAsync().ConfigureAwait(true))
            {
                PasteClipboardText();
            }

            return;
        }

        if (!ChatComposerKeyboard.IsSendMessageShortcut(e))
        {
            return;
        }

        e.Handled = true;
        // Sending goes through the button's own command and parameter and checks CanExecute, so
        // the shortcut follows the same rules as clicking Send.
        if (SendMessageButton.Command is { } command)
        {
            var parameter = SendMessageButton.CommandParameter;
            if (command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
        }
    }

    private async void OnMessageTextBoxPastingFromClipboard(object? sender, RoutedEventArgs e)
    {
        // This event is raised again by ConversationDraftInput.Paste during the text fallback, and
        // returning here lets that paste proceed.
        if (_pastingClipboardText)
        {
            return;
        }

        e.Handled = true;
        if (!await TryPasteClipboardImageAsync().ConfigureAwait(true))
        {
            PasteClipboardText();
        }
    }

    private void PasteClipboardText()
    {
        _pastingClipboardText = true;
        try
        {
            ConversationDraftInput.Paste();
        }
        finally
        {
            _pastingClipboardText = false;
        }
    }

    private async Task<bool> TryPasteClipboardImageAsync()
    {
        // Returning false without reading the clipboard makes the caller fall back to a text paste
        // when image attachments are not allowed.
        if (DataContext is not MainWindowViewModel viewModel ||
            !viewModel.ConversationChat.CanAttachChatImages)
        {
            return false;
        }

        var clipboard = GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            return false;
        }

        var bitmap = await clipboard.TryGetBitmapAsync().ConfigureAwait(true);
        if (bitmap is null)
        {
            return false;
        }

        // Clipboard bitmaps have no file name, so the attachment is given a fixed one.
        await viewModel.ConversationChat.AddChatImageAttachmentFromBitmapAsync(bitmap, "clipboard.png").ConfigureAwait(true);
        return true;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Unless CloseForShutdown set the flag, closing is cancelled and the window is hidden. The
        // view model does the hiding when present, so its visibility state stays in step.
        if (!_allowClose)
        {
            e.Cancel = true;
            if (DataContext is MainWindowViewModel viewModel)
            {
                _ = viewModel.SetChatOverlayVisibleAsync(false);
            }
            else
            {
                Hide();
            }

            return;
        }

        base.OnClosing(e);
    }
}
