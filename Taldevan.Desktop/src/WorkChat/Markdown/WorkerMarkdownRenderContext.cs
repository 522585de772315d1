/*
 * Holds the state each renderer needs for one document: the workspace root and the set of image
 * nodes allowed to load. PrepareDocument walks the parsed document and admits the first eight
 * image links in Descendants order. With ten images, for example, the ninth and tenth are
 * rejected. ResetDocument sets the root and clears the set, so every image is then rejected. The
 * store ties one context to each MarkdownRenderer through a ConditionalWeakTable, creates it
 * lazily, and lets it be collected together with its renderer.
 */
using System.Collections.Generic;
using System.Linq;
using LiveMarkdown.Avalonia;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Taldevan.Desktop.Features.WorkChat.Markdown;

internal sealed class WorkerMarkdownRenderContext
{
    internal const int MaximumImagesPerDocument = 8;
    private readonly HashSet<LinkInline> _allowedImages = [];

    internal string? WorkspaceRoot { get; private set; }

    internal void ResetDocument(string? workspaceRoot)
    {
        WorkspaceRoot = workspaceRoot;
        _allowedImages.Clear();
    }

    internal void PrepareDocument(MarkdownDocument document, string workspaceRoot)
    {
        WorkspaceRoot = workspaceRoot;
        _allowedImages.Clear();
        foreach (var image in document
            .Descendants<LinkInline>()
            .Where(static link => link.IsImage)
            .Take(MaximumImagesPerDocument))
        {
            _allowedImages.Add(image);
        }
    }

    internal bool IsImageAllowed(LinkInline image) => _allowedImages.Contains(image);
}

internal static class WorkerMarkdownRenderContextStore
{
    private static readonly
        System.Runtime.CompilerServices.ConditionalWeakTable<
            MarkdownRenderer,
            WorkerMarkdownRenderContext
        > Contexts = [];

    internal static WorkerMarkdownRenderContext Get(MarkdownRenderer renderer) =>
        Contexts.GetValue(renderer, static _ => new WorkerMarkdownRenderContext());
}
