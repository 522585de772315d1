/*
 * Replaces how Markdown links, images and autolinks are rendered. Each node exposes its
 * presenter's Root span as its Inline, and every update swaps content inside that span. Ordinary
 * links and autolinks become a clickable button only when the link policy accepts their URL;
 * otherwise they stay plain text. Image links are sent to a reusable image view along with their
 * flattened alt text and the workspace root. The view also gets a rejection message when the
 * render context for the owning renderer did not admit that image.
 */
using System;
using System.Text;
using System.Threading;
using Avalonia.Collections;
using Avalonia.Controls.Documents;
using Taldevan.Desktop.Features.WorkChat.Markdown.Images;
using LiveMarkdown.Avalonia;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Inline = Avalonia.Controls.Documents.Inline;
using CodeInline = Markdig.Syntax.Inlines.CodeInline;

namespace Taldevan.Desktop.Features.WorkChat.Markdown;

internal sealed class WorkerMarkdownAutolinkInlineNode
    : InlineNode<AutolinkInline>
{
    /// <summary>
    /// The span and run are created once and reused on every update; ShowText detaches them and
    /// re-adds them each time.
    /// </summary>
    private readonly WorkerMarkdownLinkPresenter _presenter = new();
    private readonly Span _text = new();
    private readonly Run _run = new();

    public WorkerMarkdownAutolinkInlineNode()
    {
        _run.Classes.Add("Autolink");
        _text.Inlines.Add(_run);
    }

    public override Inline Inline => _presenter.Root;

    protected override bool UpdateCore(
        DocumentNode documentNode,
        AutolinkInline autolink,
        in ObservableStringBuilderChangedEventArgs change,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _run.Text = autolink.Url;
        // The return value is not needed: uri is null for a rejected URL, and the presenter then
        // shows the text without a button.
        WorkerMarkdownLinkPolicy.TryGetOpenableUri(autolink.Url, out var uri);
        _presenter.ShowText(_text, autolink.Url, uri);
        return true;
    }
}

internal sealed class WorkerMarkdownLinkInlineNode : InlineNode<LinkInline>
{
    /// <summary>
    /// Shown by the image view in place of the image when the context did not admit it.
    /// </summary>
    private const string ImageLimitRejection =
        "画像数の上限（1文書8枚）を超えました。";

    private readonly WorkerMarkdownLinkPresenter _presenter = new();
    private readonly InlinesNode<LinkInline> _linkContentNode = new(new Span());
    private WorkerMarkdownImageView? _imageView;

    public override Inline Inline => _presenter.Root;

    protected override bool UpdateCore(
        DocumentNode documentNode,
        LinkInline linkInline,
        in ObservableStringBuilderChangedEventArgs change,
        CancellationToken cancellationToken)
    {
        // One context exists per renderer and is created on first use, so an image whose document
        // was never prepared is treated as not allowed.
        var context = WorkerMarkdownRenderContextStore.Get(
            documentNode.Owner);
        if (!linkInline.IsImage)
        {
            return UpdateLink(documentNode, linkInline, change, cancellationToken);
        }

        // The check is by LinkInline instance, so only the exact nodes collected in
        // PrepareDocument pass.
        var imageAllowed = context.IsImageAllowed(linkInline);
        var altText = GetPlainText(linkInline);
        // The image view is kept across updates, and ShowControl returns early when it is already
        // the only child, so repeated updates do not rebuild it.
        EnsureImageView();
        _imageView!.SetInput(
            linkInline.Url,
            altText,
            context.WorkspaceRoot,
            imageAllowed ? null : ImageLimitRejection);
        return true;
    }

    private bool UpdateLink(
        DocumentNode documentNode,
        LinkInline linkInline,
        in ObservableStringBuilderChangedEventArgs change,
        CancellationToken cancellationToken)
    {
        var updated = _linkContentNode.Update(
            documentNode,
            linkInline,
            in change,
            cancellationToken);
        WorkerMarkdownLinkPolicy.TryGetOpenableUri(linkInline.Url, out var uri);
        _presenter.ShowText(
            _linkContentNode.Inline,
            GetPlainText(linkInline),
            uri);
        // Any result other than false counts as updated.
        return updated != false;
    }

    private void EnsureImageView()
    {
        _imageView ??= new WorkerMarkdownImageView();
        _presenter.ShowControl(_imageView);
    }

    /// <summary>
    /// Flattens the link's children into plain text: literals, code and entities are copied, line
    /// breaks become a space, nested containers are walked recursively, and other inline kinds are
    /// skipped. For example, "see **docs**" followed by a soft break and "here" gives "see docs
    /// here".
    /// </summary>
    private static string GetPlainText(ContainerInline container)
    {
        var result = new StringBuilder();
        AppendChildren(container, result);
        return result.ToString();
    }

    private static void AppendChildren(
        ContainerInline container,
        StringBuilder result)
    {
        for (var child = container.FirstChild; child is not null;
            child = child.NextSibling)
        {
            switch (child)
            {
                case LiteralInline literal:
                    result.Append(literal.Content.ToString());
                    break;
                case CodeInline code:
                    result.Append(code.Content);
                    break;
                case HtmlEntityInline entity:
                    result.Append(entity.Transcoded.ToString());
                    break;
                case LineBreakInline:
                    result.Append(' ');
                    break;
                case ContainerInline nested:
                    AppendChildren(nested, result);
                    break;
            }
        }
    }
}
