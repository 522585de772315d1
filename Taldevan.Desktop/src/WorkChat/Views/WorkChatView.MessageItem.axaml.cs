/*
 * Builds in code the visual tree for one chat message and for each image attached to it, with
 * every part bound by property name to the data context it receives. BuildMessageItem returns a
 * grid holding a ChatBubble whose content stacks a role label, an image list, the markdown body or
 * loading dots, and a detail caption. Styles local to the grid read classes that bindings switch
 * on from IsUser, IsWorker and IsError, setting bubble alignment, width and label colour. The
 * image list lays its items out with BuildImageAttachmentsPanel and draws each one with
 * BuildImageAttachmentContent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Taldevan.Desktop.Controls;
using Taldevan.Desktop.Features.WorkChat.Markdown;
using Taldevan.Desktop.Features.WorkChat.ViewModels;

namespace Taldevan.Desktop.Features.WorkChat.Views;

public partial class WorkChatView : UserControl
{
    /// <summary>
    /// Creates a fresh, unbound-to-instance tree each call; the bindings resolve only once a
    /// message view model becomes its data context.
    /// </summary>
    private static Control BuildMessageItem()
    {
        var root = new Grid
        {
            Margin = new Thickness(0, 0, 0, 12)
        };

        // Base bubble style: left aligned, at most 390 wide. The user style below is added later,
        // so when both match, its right alignment and 350 width take precedence.
        root.Styles.Add(new Style(x => x.OfType<ChatBubble>())
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(Layoutable.MaxWidthProperty, 390d)
            }
        });
        root.Styles.Add(new Style(x => x.OfType<ChatBubble>().Class("user"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
                new Setter(Layoutable.MaxWidthProperty, 350d)
            }
        });
        root.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("worker-role-label"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TaldevanBrushTextSoft"))
            }
        });
        // Worker and error label colours are added after the soft default so they override it; if
        // a message were both, the error style, added last, would win.
        root.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("worker-role-label").Class("worker"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TaldevanBrushMain"))
            }
        });
        root.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("worker-role-label").Class("error"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TaldevanBrushDanger"))
            }
        });

        var bubble = new ChatBubble();
        root.Children.Add(bubble);
        // Each BindClass adds the class while the bound value is true and removes it when false,
        // which is what the grid styles above select on.
        bubble.BindClass("user", new Binding("IsUser"), null);
        bubble.BindClass("worker", new Binding("IsWorker"), null);
        bubble.BindClass("progress", new Binding("IsProgress"), null);
        bubble.BindClass("error", new Binding("IsError"), null);

        var content = new StackPanel
        {
            Spacing = 4
        };
        bubble.Content = content;

        var roleLabel = new TextBlock();
        content.Children.Add(roleLabel);
        roleLabel.Bind(TextBlock.TextProperty, new Binding("Role"));
        roleLabel.Classes.Add("taldevan-chat-item-label");
        roleLabel.Classes.Add("worker-role-label");
        roleLabel.BindClass("worker", new Binding("IsWorker"), null);
        roleLabel.BindClass("error", new Binding("IsError"), null);

        var images = new ItemsControl();
        content.Children.Add(images);
        images.Bind(ItemsControl.ItemsSourceProperty, new Binding("ImageAttachments"));
        images.Bind(Visual.IsVisibleProperty, new Binding("HasImageAttachments"));
        // Swaps the default vertical stack for a wrapping row, so several images sit side by side
        // and wrap within the bubble's width.
        images.ItemsPanel = new FuncTemplate<Panel?>(() => BuildImageAttachmentsPanel());
        // The builder ignores its arguments; the controls it returns bind against each
        // WorkChatMessageImageAttachmentView item as their data context.
        images.ItemTemplate = new FuncDataTemplate<WorkChatMessageImageAttachmentView>(
            (_, _) => BuildImageAttachmentContent());

        // Markdown and loading dots share one grid cell and toggle on IsPending, so exactly one of
        // them shows and the bubble keeps its place while a reply is pending.
        var body = new Grid();
        content.Children.Add(body);

        var markdown = new WorkerMarkdownView();
        body.Children.Add(markdown);
        markdown.BindClass("progress", new Binding("IsProgress"), null);
        // The leading "!" negates IsPending, so this is the inverse of the loading dots'
        // visibility below.
        markdown.Bind(Visual.IsVisibleProperty, new Binding("!IsPending"));
        markdown.Bind(WorkerMarkdownView.MarkdownTextProperty, new Binding("Text"));
        markdown.Bind(WorkerMarkdownView.WorkspaceRootProperty, new Binding("WorkspaceRoot"));

        var loadingDots = new ChatLoadingDots();
        body.Children.Add(loadingDots);
        loadingDots.Bind(Visual.IsVisibleProperty, new Binding("IsPending"));

        var caption = new SelectableTextBlock();
        content.Children.Add(caption);
        caption.Bind(TextBlock.TextProperty, new Binding("Detail"));
        caption.Classes.Add("chat-selectable-text");
        caption.Classes.Add("taldevan-chat-micro");
        // A dynamic resource rather than a fixed brush, so the caption colour follows theme
        // resource changes.
        caption.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TaldevanBrushTextFaint"));

        return root;
    }

    private static Panel BuildImageAttachmentsPanel() => new WrapPanel { Orientation = Orientation.Horizontal };

    /// <summary>
    /// One message image: the bitmap once it is loaded, else its placeholder text, with the file
    /// name and size below.
    /// </summary>
    private static Control BuildImageAttachmentContent()
    {
        var root = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 0, 6, 6),
            MaxWidth = 180
        };

        // MaxHeight together with the panel's MaxWidth of 180 keeps large bitmaps thumbnail sized.
        var image = new Image { MaxHeight = 140 };
        root.Children.Add(image);
        image.Bind(Image.SourceProperty, new Binding("ImageSource"));
        image.Bind(Visual.IsVisibleProperty, new Binding("HasImageSource"));

        var placeholder = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        root.Children.Add(placeholder);
        placeholder.Classes.Add("taldevan-chat-micro");
        placeholder.Bind(TextBlock.TextProperty, new Binding("PlaceholderText"));
        placeholder.Bind(Visual.IsVisibleProperty, new Binding("ShowsPlaceholder"));

        var caption = new TextBlock { TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        root.Children.Add(caption);
        caption.Classes.Add("taldevan-chat-micro");
        // Joins name and size, e.g. FileName "a.png" and SizeText "12 KB" give "a.png (12 KB)";
        // long names are cut with an ellipsis at the 180 width limit.
        caption.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "{0} ({1})",
            Bindings = { new Binding("FileName"), new Binding("SizeText") }
        });
        return root;
    }
}
