/*
 * Resolves an image source against a workspace root, and loads it asynchronously with
 * cancellation.
 */
using System.Net.Http;

namespace Taldevan.Desktop.Features.WorkChat.Markdown.Images;

internal interface IWorkerMarkdownImageLoader
{
    WorkerMarkdownImageSourceResolution Resolve(string source, string workspaceRoot);

    Task<WorkerMarkdownLoadedImage> LoadAsync(
        string source,
        string workspaceRoot,
        CancellationToken cancellationToken);
}
