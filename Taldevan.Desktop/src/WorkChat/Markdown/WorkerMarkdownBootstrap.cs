/*
 * Sets up, once per process, the LiveMarkdown renderer to drop raw HTML and to use this project's
 * link and autolink nodes in place of the library's own, and builds one shared Markdig pipeline
 * with advanced extensions, the code-block span fixer and HTML disabled. Reading Pipeline calls
 * Initialize first, so either entry point is enough. The lock and flag stop the pipeline event
 * handler and the node registrations from being added more than once.
 */
using Avalonia.Controls.Documents;
using LiveMarkdown.Avalonia;
using Markdig;

namespace Taldevan.Desktop.Features.WorkChat.Markdown;

internal static class WorkerMarkdownBootstrap
{
    private static readonly object InitializationSync = new();
    private static bool _initialized;
    private static MarkdownPipeline _pipeline = null!;

    internal static MarkdownPipeline Pipeline
    {
        get
        {
            Initialize();
            return _pipeline;
        }
    }

    internal static void Initialize()
    {
        lock (InitializationSync)
        {
            if (_initialized)
            {
                return;
            }

            // Raw HTML is disabled both in the renderer's own pipeline, through this hook, and in
            // the shared pipeline built below.
            LiveMarkdown.Avalonia.MarkdownRenderer.ConfigurePipeline +=
                DisableRawHtml;
            LiveMarkdown.Avalonia.MarkdownNode.Edit(static builder =>
                builder
                    .Unregister<LiveMarkdown.Avalonia.LinkInlineNode>()
                    .Unregister<LiveMarkdown.Avalonia.AutolinkInlineNode>()
                    .Register<WorkerMarkdownLinkInlineNode>()
                    .Register<WorkerMarkdownAutolinkInlineNode>());
            _pipeline = new MarkdownPipelineBuilder()
                .UseAdvancedExtensions()
                .UseCodeBlockSpanFixer()
                .DisableHtml()
                .Build();
            // The flag is set only after every step has succeeded, so a call that throws earlier
            // leaves it false.
            _initialized = true;
        }
    }

    private static void DisableRawHtml(MarkdownPipelineBuilder builder)
    {
        builder.DisableHtml();
    }
}
