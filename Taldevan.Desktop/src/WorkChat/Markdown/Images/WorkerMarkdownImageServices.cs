/*
 * Wires one process-wide image loader to a single memory cache, so ClearMemoryCache empties the
 * same cache the loader reads and fills.
 */
namespace Taldevan.Desktop.Features.WorkChat.Markdown.Images;

internal static class WorkerMarkdownImageServices
{
    private static readonly WorkerMarkdownImageMemoryCache MemoryCache = new();

    public static IWorkerMarkdownImageLoader Loader { get; } = new WorkerMarkdownImageLoader(
        new WorkerMarkdownImageSourceResolver(),
        new WorkerMarkdownRemoteImageDownloader(),
        MemoryCache);

    public static void ClearMemoryCache() => MemoryCache.Clear();
}
