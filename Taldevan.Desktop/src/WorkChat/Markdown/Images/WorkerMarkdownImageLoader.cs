/*
 * Produces a validated image from a markdown image source. It resolves the source, then returns a
 * cached remote image, downloads and validates remote bytes, or reads and validates a local file
 * along with its workspace root. Only remote results go through the shared memory cache. The cache
 * epoch is captured before any work, so a Clear during the load keeps the result from being
 * stored.
 */
namespace Taldevan.Desktop.Features.WorkChat.Markdown.Images;

internal sealed class WorkerMarkdownImageLoader(
    WorkerMarkdownImageSourceResolver sourceResolver,
    WorkerMarkdownRemoteImageDownloader remoteDownloader,
    WorkerMarkdownImageMemoryCache memoryCache) : IWorkerMarkdownImageLoader
{
    private readonly WorkerMarkdownImageSourceResolver _sourceResolver = sourceResolver;
    private readonly WorkerMarkdownRemoteImageDownloader _remoteDownloader = remoteDownloader;
    private readonly WorkerMarkdownImageMemoryCache _memoryCache = memoryCache;

    public WorkerMarkdownImageSourceResolution Resolve(string? source, string workspaceRoot)
        => _sourceResolver.Resolve(source, workspaceRoot);

    public async Task<WorkerMarkdownLoadedImage> LoadAsync(
        string? source,
        string workspaceRoot,
        CancellationToken cancellationToken)
    {
        var cacheEpoch = _memoryCache.CaptureEpoch();
        // Resolve on the thread pool so the caller's thread is not blocked.
        var resolution = await Task.Run(
            () => _sourceResolver.Resolve(source, workspaceRoot),
            cancellationToken).ConfigureAwait(false);
        // A resolution without a source is expected to carry a Failure, which becomes the thrown
        // exception.
        if (resolution.Source is not { } resolved)
            throw new WorkerMarkdownImageLoadException(resolution.Failure!, null);
        cancellationToken.ThrowIfCancellationRequested();

        // Cache only complete validated remote payloads; local files are always read again.
        if (resolved.Kind == WorkerMarkdownImageSourceKind.Remote
            && _memoryCache.TryGet(resolved.CacheKey, out var cached))
        {
            return cached;
        }

        WorkerMarkdownLoadedImage image;
        if (resolved.Kind == WorkerMarkdownImageSourceKind.Remote)
        {
            var downloaded = await _remoteDownloader
                .DownloadAsync(resolved.RemoteUri!, cancellationToken)
                .ConfigureAwait(false);
            // Validation is given the server's declared media type, while local files are
            // validated from their bytes alone.
            var validated = WorkerMarkdownImageValidator.Validate(downloaded.EncodedBytes, downloaded.DeclaredMediaType);
            image = new WorkerMarkdownLoadedImage(
                downloaded.EncodedBytes,
                validated);
        }
        else
        {
            var bytes = await WorkerMarkdownLocalImageReader.ReadAsync(
                resolved.LocalPath!,
                resolved.LocalWorkspaceRoot!,
                cancellationToken).ConfigureAwait(false);
            var validated = WorkerMarkdownImageValidator.Validate(bytes, null);
            image = new WorkerMarkdownLoadedImage(bytes, validated);
        }

        // A load cancelled after the bytes arrived is neither returned nor cached.
        cancellationToken.ThrowIfCancellationRequested();
        if (resolved.Kind == WorkerMarkdownImageSourceKind.Remote)
        {
            // A clear after the epoch was captured wins: do not retain this stale value.
            _memoryCache.SetIfCurrentEpoch(resolved.CacheKey, image, cacheEpoch);
        }
        return image;
    }
}
