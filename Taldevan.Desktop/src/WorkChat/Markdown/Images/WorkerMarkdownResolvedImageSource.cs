/*
 * Names a resolved image by its kind and cache key, plus the local paths or remote URI the loader
 * reads.
 */
namespace Taldevan.Desktop.Features.WorkChat.Markdown.Images;

internal sealed record WorkerMarkdownResolvedImageSource(
    WorkerMarkdownImageSourceKind Kind,
    string CacheKey,
    string? LocalPath = null,
    string? LocalWorkspaceRoot = null,
    Uri? RemoteUri = null);
