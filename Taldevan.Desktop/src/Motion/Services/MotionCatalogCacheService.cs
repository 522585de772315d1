/*
 * Keeps a local cache of catalog motion files, one file named by motion id, and returns the local
 * path. GetOrDownloadAsync returns a non-empty cached file directly. Otherwise it asks the catalog
 * client for a read URL and streams the download into a uniquely named temporary file. Under a
 * per-motion gate, that file is moved into place unless another download has already committed
 * one. Dispose releases the download HttpClient.
 */
using Taldevan.Desktop.Async;
using Taldevan.Desktop.Features.Motion.Models;
using System.Net.Http;

namespace Taldevan.Desktop.Features.Motion.Services;

public sealed class MotionCatalogCacheService : IDisposable {
    private readonly DesktopMotionCatalogClient _client;
    private readonly string _cacheRoot;
    private readonly HttpClient _downloadClient;
    private readonly KeyedOperationGate<Guid> _commitGates = new();
    private bool _disposed;

    public MotionCatalogCacheService(
        DesktopMotionCatalogClient client,
        string? cacheRoot = null,
        HttpMessageHandler? downloadHandler = null) {
        _client = client;
        // A blank root uses the default local app-data folder; any other root is made absolute.
        _cacheRoot = string.IsNullOrWhiteSpace(cacheRoot)
            ? ResolveDefaultCacheRoot()
            : Path.GetFullPath(cacheRoot);
        _downloadClient = downloadHandler is null
            ? new HttpClient()
            : new HttpClient(downloadHandler);
        // The timeout covers each whole download request.
        _downloadClient.Timeout = TimeSpan.FromMinutes(5);
    }

    public string CacheRoot => _cacheRoot;

    public static string ResolveDefaultCacheRoot() {
        return DaldalixDesktopProduct.ResolveLocalAppDataPath("motion-cache");
    }

    /// <summary>
    /// Always uses the default root, so it differs from BuildCachePath on an instance built with a
    /// custom root.
    /// </summary>
    public static string BuildDefaultCachePath(Guid motionId) {
        return Path.Combine(ResolveDefaultCacheRoot(), $"{motionId:N}.vrma");
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, which makes a flat file name.
    /// </summary>
    public string BuildCachePath(Guid motionId) {
        return Path.Combine(_cacheRoot, $"{motionId:N}.vrma");
    }

    public async Task<string> GetOrDownloadAsync(
        string accessToken,
        Guid motionId,
        CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        var destinationPath = BuildCachePath(motionId);
        // A zero-length file counts as missing and is downloaded again.
        if (HasUsableFile(destinationPath)) {
            cancellationToken.ThrowIfCancellationRequested();
            return destinationPath;
        }

        var readUrl = await _client
            .CreateReadUrlAsync(accessToken, motionId, cancellationToken)
            .ConfigureAwait(false);
        await DownloadAsync(
                readUrl.Url,
                destinationPath,
                motionId,
                cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        return destinationPath;
    }

    public void Dispose() {
        // Repeated calls do nothing.
        if (_disposed) {
            return;
        }

        _disposed = true;
        _downloadClient.Dispose();
    }

    private async Task DownloadAsync(
        string url,
        string destinationPath,
        Guid motionId,
        CancellationToken cancellationToken) {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? ".");
        using var response = await _downloadClient
            .GetAsync(url, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // A fresh GUID per call keeps concurrent downloads of the same motion from writing to the
        // same temporary file.
        var temporaryPath = $"{destinationPath}.{Guid.NewGuid():N}.tmp";
        try {
            await using (var source = await response.Content
                             .ReadAsStreamAsync(cancellationToken)
                             .ConfigureAwait(false)) {
                await using var target = File.Create(temporaryPath);
                await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Commits for one motionId are serialized, so the check and the move below happen as
            // one step.
            using var destinationGate = await _commitGates
                .EnterAsync(motionId, cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // If another download committed first, the move is skipped and the finally block
            // deletes this copy.
            if (!HasUsableFile(destinationPath)) {
                File.Move(temporaryPath, destinationPath, overwrite: true);
            }
        } finally {
            // After a successful move the temporary file no longer exists; it remains only after a
            // failure, a cancellation or a skipped commit.
            if (File.Exists(temporaryPath)) {
                File.Delete(temporaryPath);
            }
        }
    }

    private static bool HasUsableFile(string path) {
        return File.Exists(path) && new FileInfo(path).Length > 0;
    }
}
