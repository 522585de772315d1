/*
 * Code-behind for the work chat screen: it registers code-built item templates and links two
 * scroll controllers and the worker markdown image caches to the message collections of whatever
 * `WorkChatViewModel` is the current DataContext. It re-links on DataContext change and on load,
 * and unlinks on leaving the visual tree. Folder and file pickers, drag-and-drop and clipboard
 * paste feed workspace paths and image attachments into the view model. Key presses in the draft
 * box are seen first, for paste and send. `_pastingClipboardText` is shared by the two paste paths
 * so a text paste started here is not intercepted again.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Taldevan.Desktop.Controls;
using Taldevan.Desktop.Features.WorkChat.ViewModels;

namespace Taldevan.Desktop.Features.WorkChat.Views;

public partial class WorkChatView : UserControl
{
    private readonly StickToBottomScrollController _messagesScrollController;
    private readonly StickToBottomScrollController _workerMessagesScrollController;
    /// <summary>
    /// Shared by the file picker and the drop handler; the drop handler reuses its `Patterns` as
    /// file-name suffixes.
    /// </summary>
    private static readonly FilePickerFileType ChatImageFileType = new("Images")
    {
        Patterns = ["*.png", "*.jpg", "*.jpeg"],
        AppleUniformTypeIdentifiers = ["public.png", "public.jpeg"],
        MimeTypes = ["image/png", "image/jpeg"]
    };
    /// <summary>
    /// The collection currently watched for Reset events; kept so its handler can be removed before
    /// another collection replaces it.
    /// </summary>
    private INotifyCollectionChanged? _workerMarkdownImageCacheCollection;
    /// <summary>
    /// True only while `PasteClipboardText` is running `TextBox.Paste`, so a pasting event raised
    /// by that call is let through.
    /// </summary>
    private bool _pastingClipboardText;

    public WorkChatView()
    {
        InitializeComponent();
        // Rows built in code: archived chats get their own row, other chats the history row.
        DataTemplates.Add(new FuncDataTemplate<WorkChatConversationItemView>(
            conversation => conversation.IsArchived, (_, _) => BuildArchivedConversationRow()));
        // Templates are tried in order, so this catch-all conversation template must stay after
        // the archived one with its predicate, or archived chats would get the history row.
        DataTemplates.Add(new FuncDataTemplate<WorkChatConversationItemView>((_, _) => RenderMessageHistoryRow()));
        DataTemplates.Add(new FuncDataTemplate<WorkChatWorkerMessageView>((_, _) => BuildMessageItem()));
        DataTemplates.Add(new FuncDataTemplate<WorkerConfigurationOptionView>((_, _) => BuildWorkerSettingRow()));
        // Tunnel routing lets the view see paste and send shortcuts before the text box acts on
        // them.
        WorkChatDraftInput.AddHandler(KeyDownEvent, OnMessageTextBoxKeyDown, RoutingStrategies.Tunnel);
        _messagesScrollController = new StickToBottomScrollController(MessagesScrollViewer);
        _workerMessagesScrollController = new StickToBottomScrollController(WorkerMessagesScrollViewer);
        // Both this handler and `Loaded` re-attach; a repeat with the same collection does not
        // clear the image caches, thanks to the reference check in
        // `SetWorkerMarkdownImageCacheCollection`.
        DataContextChanged += (_, _) => AttachScrollCollections();
        Loaded += (_, _) =>
        {
            AttachScrollCollections();
            _messagesScrollController.ScrollToEndOnNextLayout();
            _workerMessagesScrollController.ScrollToEndOnNextLayout();
        };
        DetachedFromVisualTree += (_, _) => DetachScrollCollections();
        DragDrop.SetAllowDrop(this, true);
        // `handledEventsToo` lets drops and drag-overs reach these handlers even when a child
        // control such as the text box already marked them handled.
        AddHandler(DragDrop.DropEvent, OnComposerDrop, RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(DragDrop.DragOverEvent, OnComposerDragOver, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private WorkChatViewModel? ViewModel => DataContext as WorkChatViewModel;

    /// <summary>
    /// With no view model, everything is detached, so no controller or cache handler keeps a
    /// reference to a previous view model's collections.
    /// </summary>
    private void AttachScrollCollections()
    {
        var viewModel = ViewModel;
        if (viewModel is null)
        {
            DetachScrollCollections();
            return;
        }

        _messagesScrollController.SetCollection(viewModel.WorkChatMessages, () => viewModel.WorkChatMessages.FirstOrDefault()?.Message.ConversationId);
        _workerMessagesScrollController.SetCollection(viewModel.WorkChatWorkerMessages, () => viewModel.WorkChatMessages.FirstOrDefault()?.Message.ConversationId);
        SetWorkerMarkdownImageCacheCollection(viewModel.WorkChatWorkerMessages);
    }

    private void DetachScrollCollections()
    {
        _messagesScrollController.SetCollection(null, null);
        _workerMessagesScrollController.SetCollection(null, null);
        SetWorkerMarkdownImageCacheCollection(null);
    }

    private void SetWorkerMarkdownImageCacheCollection(INotifyCollectionChanged? collection)
    {
        // Same instance, including null to null: nothing changes and the caches are kept.
        if (ReferenceEquals(_workerMarkdownImageCacheCollection, collection))
        {
            return;
        }

        if (_workerMarkdownImageCacheCollection is not null)
        {
            _workerMarkdownImageCacheCollection.CollectionChanged -= OnWorkerMarkdownMessagesChanged;
        }

        // Swapping to another collection, or to null on detach, discards cached and decoded images
        // from the previous message list.
        Features.WorkChat.Markdown.Images.WorkerMarkdownImageServices.ClearMemoryCache();
        Features.WorkChat.Markdown.Images.WorkerMarkdownDecodedImageBudget.Shared.Clear();
        _workerMarkdownImageCacheCollection = collection;

        if (_workerMarkdownImageCacheCollection is not null)
        {
            _workerMarkdownImageCacheCollection.CollectionChanged += OnWorkerMarkdownMessagesChanged;
        }
    }

    private static void OnWorkerMarkdownMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (!ShouldClearWorkerMarkdownImageMemory(e.Action))
        {
            return;
        }

        Features.WorkChat.Markdown.Images.WorkerMarkdownImageServices.ClearMemoryCache();
        Features.WorkChat.Markdown.Images.WorkerMarkdownDecodedImageBudget.Shared.Clear();
    }

    /// <summary>
    /// Only Reset triggers clearing, for example an ObservableCollection emptied with Clear; Add,
    /// Remove, Replace and Move leave the caches intact.
    /// </summary>
    internal static bool ShouldClearWorkerMarkdownImageMemory(NotifyCollectionChangedAction action)
    {
        return action == NotifyCollectionChangedAction.Reset;
    }

    private void OnToggleWorkProjectCollapseClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel && sender is Button { CommandParameter: WorkChatProjectSectionView section })
        {
            viewModel.ToggleWorkProjectCollapseCommand.Execute(section);
        }
    }

    private void OnToggleArchivedWorkChatsCollapseClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel && sender is Button { CommandParameter: WorkChatProjectSectionView section })
        {
            viewModel.ToggleArchivedWorkChatsCollapseCommand.Execute(section);
        }
    }

    private void OnRequestArchiveWorkChatConversationClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel && sender is Button { CommandParameter: WorkChatConversationItemView conversation })
        {
            viewModel.RequestArchiveWorkChatConversation(conversation);
        }
    }

    private async void OnSelectWorkspaceClick(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not { } topLevel)
        {
            return;
        }

        var storageProvider = topLevel.StorageProvider;
        var folders = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Codex workspace",
            AllowMultiple = false
        });
        // A cancelled picker returns no folders, so `FirstOrDefault` yields null and the method
        // returns without touching the view model.
        var path = folders.FirstOrDefault()?.Path.LocalPath;
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        // If the DataContext changed while the picker was open and is no longer a view model, the
        // chosen path is dropped.
        if (ViewModel is { } viewModel)
        {
            await viewModel.SetWorkspaceAsync(path).ConfigureAwait(false);
        }
    }

    private async void OnSelectChatImageClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } viewModel || TopLevel.GetTopLevel(this) is not { StorageProvider: { } storageProvider })
        {
            return;
        }

        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "画像を選択",
            AllowMultiple = true,
            FileTypeFilter = [ChatImageFileType]
        });

        // `OfType<string>` drops null paths and the length check drops empty ones; a cancelled
        // picker yields an empty array, which is still passed on.
        var paths = files
            .Select(file => file.Path.LocalPath)
            .OfType<string>()
            .Where(path => path.Length > 0)
            .ToArray();
        await viewModel.AddChatImageAttachmentsFromFilesAsync(paths);
    }

    private void OnComposerDragOver(object? sender, DragEventArgs e)
    {
        // Only files are accepted, and only while the composer can take images.
        e.DragEffects = ViewModel is { CanAttachChatImages: true } && e.DataTransfer.Contains(DataFormat.File)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        // Marked handled in every case, so the effect set here is the one reported back to the
        // drag source.
        e.Handled = true;
    }

    private async void OnComposerDrop(object? sender, DragEventArgs e)
    {
        if (ViewModel is not { CanAttachChatImages: true } viewModel)
        {
            return;
        }

        // Set only once the drop is accepted; when images can't be attached the event is left
        // unhandled.
        e.Handled = true;
        // The same filter as the file picker applies; the view model validates the files' content.
        var paths = (e.DataTransfer.TryGetFiles() ?? [])
            .Select(file => file.TryGetLocalPath())
            .OfType<string>()
            .Where(path => ChatImageFileType.Patterns!.Any(pattern =>
                path.EndsWith(pattern[1..], StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        if (paths.Length > 0)
        {
            await viewModel.AddChatImageAttachmentsFromFilesAsync(paths);
        }
    }

    /// <summary>
    /// This is async void, so `Handled` must be set before the first await; after it, routing has
    /// already continued to the text box.
    /// </summary>
    private async void OnMessageTextBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (ChatComposerKeyboard.IsPasteShortcut(e))
        {
            // Paste is always consumed here; when no clipboard image was attached, the text box
            // performs its normal text paste.
            e.Handled = true;
            if (!await TryPasteClipboardImageAsync())
            {
                PasteClipboardText(WorkChatDraftInput);
            }

            return;
        }

        if (!ChatComposerKeyboard.IsSendMessageShortcut(e))
        {
            return;
        }

        // The send shortcut is swallowed even when sending isn't possible, so it never reaches the
        // text box as ordinary input.
        e.Handled = true;
        if (ViewModel is not { } viewModel || !viewModel.SendWorkChatMessageCommand.CanExecute(null))
        {
            return;
        }

        viewModel.SendWorkChatMessageCommand.Execute(null);
    }

    private async void OnMessageTextBoxPastingFromClipboard(object? sender, RoutedEventArgs e)
    {
        // Lets the event raised from inside `PasteClipboardText` pass on to the text box instead
        // of being handled and pasted again.
        if (_pastingClipboardText)
        {
            return;
        }

        e.Handled = true;
        if (!await TryPasteClipboardImageAsync())
        {
            // Falls back to the draft box when the event's sender is not a TextBox.
            PasteClipboardText(sender as TextBox ?? WorkChatDraftInput);
        }
    }

    /// <summary>
    /// The `finally` resets the flag even if `Paste` throws, so later paste events are not all let
    /// through.
    /// </summary>
    private void PasteClipboardText(TextBox textBox)
    {
        _pastingClipboardText = true;
        try
        {
            textBox.Paste();
        }
        finally
        {
            _pastingClipboardText = false;
        }
    }

    /// <summary>
    /// Returns false, leaving the caller to paste text, when images can't be attached, no clipboard
    /// is available or it holds no bitmap; returns true once a bitmap was handed to the view model
    /// under the name "clipboard.png".
    /// </summary>
    private async Task<bool> TryPasteClipboardImageAsync()
    {
        if (ViewModel is not { CanAttachChatImages: true } viewModel)
        {
            return false;
        }

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            return false;
        }

        var bitmap = await clipboard.TryGetBitmapAsync();
        if (bitmap is null)
        {
            return false;
        }

        await viewModel.AddChatImageAttachmentFromBitmapAsync(bitmap, "clipboard.png");
        return true;
    }
}
