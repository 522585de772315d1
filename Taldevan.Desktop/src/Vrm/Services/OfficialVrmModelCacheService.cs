/*
 * Keeps official VRM model files in a local cache folder, one file per model named by the model
 * id, and downloads a missing file through a read URL obtained from DesktopVrmModelClient. Two
 * paths exist. When the catalogue size is known, a cached file must match it exactly, and the
 * download must match it byte for byte. When it is not known, any non-empty file up to 256 MiB
 * counts as cached, and the download is bounded by the HTTP Content-Length, if one is sent, and by
 * that cap. Both paths stream into a unique temporary file and then, under a per-model gate, move
 * it over the cache file unless a usable file is already there. Progress goes to a per-call
 * callback when one is given, otherwise to the ProgressChanged event.
 */
using System.IO;
using System.Net.Http;
using Taldevan.Desktop.Async;
using Taldevan.Desktop.Features.Vrm.Models;

namespace Taldevan.Desktop.Features.Vrm.Services;

public sealed class OfficialVrmModelCacheService : IOfficialVrmModelCacheService, IDisposable
{
    /// <summary>
    /// 256 MiB, that is 268,435,456 bytes; both the catalogue and the fallback paths enforce it.
    /// </summary>
    public const long MaxVrmBytes = 256L * 1024L * 1024L;

    public OfficialVrmModelCacheService(
        DesktopVrmModelClient client,
        string? cacheRoot = null,
        HttpMessageHandler? downloadHandler = null)
    {
        _client = client;
        // A relative cacheRoot is resolved against the current working directory, so later changes
        // to that directory do not move the cache.
        _cacheRoot = string.IsNullOrWhiteSpace(cacheRoot)
            ? ResolveDefaultCacheRoot()
            : Path.GetFullPath(cacheRoot);
        // Model bytes are fetched with this separate client rather than the backend client, and
        // only the backend client sets a base address.
        _downloadClient = downloadHandler is null
            ? new HttpClient()
            : new HttpClient(downloadHandler);
        _downloadClient.Timeout = TimeSpan.FromMinutes(5);
    }

    public event Action<OfficialVrmModelDownloadProgress>? ProgressChanged;

    public string CacheRoot => _cacheRoot;

    public static string ResolveDefaultCacheRoot()
        => DaldalixDesktopProduct.ResolveLocalAppDataPath("vrm-cache");

    /// <summary>
    /// This static variant always uses the default root. It can differ from BuildCachePath when the
    /// constructor received a custom cacheRoot.
    /// </summary>
    public static string BuildDefaultCachePath(Guid modelId)
        => Path.Combine(ResolveDefaultCacheRoot(), $"{modelId:N}.vrm");

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so a model's file is "&lt;32 hex
    /// digits&gt;.vrm" directly under the cache root.
    /// </summary>
    public string BuildCachePath(Guid modelId)
        => Path.Combine(_cacheRoot, $"{modelId:N}.vrm");

    public Task<string> GetOrDownloadAsync(
        string? accessToken,
        Guid modelId,
        long expectedSizeBytes,
        CancellationToken cancellationToken)
        => GetOrDownloadCoreAsync(accessToken, modelId, expectedSizeBytes, cancellationToken, operationProgress: null);

    /// <summary>
    /// In this overload, progress goes only to the given callback and ProgressChanged is not
    /// raised, because ReportProgress prefers the callback.
    /// </summary>
    public Task<string> GetOrDownloadAsync(
        string? accessToken,
        Guid modelId,
        long expectedSizeBytes,
        CancellationToken cancellationToken,
        Action<OfficialVrmModelDownloadProgress> operationProgress)
    {
        ArgumentNullException.ThrowIfNull(operationProgress);
        return GetOrDownloadCoreAsync(
            accessToken,
            modelId,
            expectedSizeBytes,
            cancellationToken,
            operationProgress);
    }

    /// <summary>
    /// Used when the caller has no size. A non-empty cached file up to the cap is accepted first.
    /// Otherwise the full catalogue is listed to find the model's size, and the call falls back to
    /// a size-less download when the model is not listed.
    /// </summary>
    public async Task<string> GetOrDownloadAsync(
        string? accessToken,
        Guid modelId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var cachePath = BuildCachePath(modelId);
        if (HasUsableFile(cachePath, expectedSizeBytes: null))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var cachedSize = new FileInfo(cachePath).Length;
            // With no known total, the file's current length is reported as both the downloaded
            // and the total size.
            ReportProgress(new OfficialVrmModelDownloadProgress(
                modelId,
                cachedSize,
                cachedSize,
                IsCacheHit: true));
            return cachePath;
        }

        var models = await _client.ListAsync(accessToken, cancellationToken).ConfigureAwait(false);
        var model = models.FirstOrDefault(item => item.Id == modelId);
        if (model is not null)
        {
            return await GetOrDownloadCoreAsync(
                    accessToken,
                    modelId,
                    model.SizeBytes,
                    cancellationToken,
                    operationProgress: null)
                .ConfigureAwait(false);
        }

        return await GetOrDownloadWithoutCatalogMetadataAsync(accessToken, modelId, cancellationToken)
            .ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _downloadClient.Dispose();
    }

    /// <summary>
    /// The size is validated before any disk or network work, so a size of 0, a negative size or
    /// one above 256 MiB throws at once. A cached file of any other length than expectedSizeBytes
    /// is treated as missing and is downloaded again.
    /// </summary>
    private async Task<string> GetOrDownloadCoreAsync(
        string? accessToken,
        Guid modelId,
        long expectedSizeBytes,
        CancellationToken cancellationToken,
        Action<OfficialVrmModelDownloadProgress>? operationProgress)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ValidateExpectedSize(expectedSizeBytes);
        var cachePath = BuildCachePath(modelId);
        if (HasUsableFile(cachePath, expectedSizeBytes))
        {
            cancellationToken.ThrowIfCancellationRequested();
            ReportProgress(new OfficialVrmModelDownloadProgress(
                    modelId,
                    expectedSizeBytes,
                    expectedSizeBytes,
                    IsCacheHit: true),
                operationProgress);
            return cachePath;
        }

        // The read URL is requested only on a cache miss, so a cache hit makes no backend call.
        var readUrl = await _client.CreateReadUrlAsync(accessToken, modelId, cancellationToken)
            .ConfigureAwait(false);
        await DownloadAsync(
                readUrl.Url,
                cachePath,
                modelId,
                expectedSizeBytes,
                cancellationToken,
                operationProgress)
            .ConfigureAwait(false);
        // A cancellation seen here still throws, even though the file has already been moved into
        // place, so the next call finds it as a cache hit.
        cancellationToken.ThrowIfCancellationRequested();
        return cachePath;
    }

    private async Task<string> GetOrDownloadWithoutCatalogMetadataAsync(
        string? accessToken,
        Guid modelId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var cachePath = BuildCachePath(modelId);
        if (HasUsableFile(cachePath, expectedSizeBytes: null))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var cachedSize = new FileInfo(cachePath).Length;
            ReportProgress(new OfficialVrmModelDownloadProgress(
                modelId,
                cachedSize,
                cachedSize,
                IsCacheHit: true));
            return cachePath;
        }

        var readUrl = await _client.CreateReadUrlAsync(accessToken, modelId, cancellationToken)
            .ConfigureAwait(false);
        await DownloadWithoutCatalogMetadataAsync(readUrl.Url, cachePath, modelId, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        return cachePath;
    }

    private async Task DownloadAsync(
        string url,
        string destinationPath,
        Guid modelId,
        long expectedSizeBytes,
        CancellationToken cancellationToken,
        Action<OfficialVrmModelDownloadProgress>? operationProgress)
    {
        // Path.GetDirectoryName returns null for a root path, and "." keeps CreateDirectory from
        // receiving null.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? ".");
        using var response = await _downloadClient.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken)
            .ConfigureAwait(false);
        // A failed status throws HttpRequestException here, not DesktopVrmModelException.
        response.EnsureSuccessStatusCode();
        // A declared length that differs from the catalogue size fails before any byte is written.
        // When no Content-Length is sent, only the byte count below enforces the size.
        if (response.Content.Headers.ContentLength is { } declaredLength
            && declaredLength != expectedSizeBytes)
        {
            throw new DesktopVrmModelException(
                $"公式VRMモデルのサイズがカタログと一致しません(期待値: {expectedSizeBytes:N0} bytes、実際: {declaredLength:N0} bytes)。");
        }

        // Each call gets its own temporary name, for example "<id>.vrm.<32 hex digits>.tmp" beside
        // the target, so concurrent downloads of the same model never write the same file.
        var temporaryPath = $"{destinationPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            long downloaded = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken)
                             .ConfigureAwait(false))
            await using (var target = new FileStream(
                             temporaryPath,
                             FileMode.Create,
                             FileAccess.Write,
                             FileShare.None,
                             bufferSize: 81_920,
                             useAsync: true))
            {
                var buffer = new byte[81_920];
                while (true)
                {
                    var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }
                    downloaded += read;
                    // The count is checked before writing, so the temporary file never grows past
                    // the expected size.
                    if (downloaded > expectedSizeBytes || downloaded > MaxVrmBytes)
                    {
                        throw new DesktopVrmModelException("公式VRMモデルのダウンロードサイズが上限を超えました。");
                    }
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    // Progress is reported once per chunk of at most 81,920 bytes. A 1 MiB file
                    // (1,048,576 bytes) therefore produces at least 13 reports before the final
                    // one.
                    ReportProgress(new OfficialVrmModelDownloadProgress(
                        modelId,
                        downloaded,
                        expectedSizeBytes,
                        IsCacheHit: false), operationProgress);
                }
                // The file is flushed, and then closed as the using block ends, before the size
                // check and the move.
                await target.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // A body shorter than the catalogue size is rejected here; a longer one was already
            // stopped inside the loop.
            if (downloaded != expectedSizeBytes)
            {
                throw new DesktopVrmModelException(
                    $"公式VRMモデルのサイズがカタログと一致しません(期待値: {expectedSizeBytes:N0} bytes、実際: {downloaded:N0} bytes)。");
            }

            cancellationToken.ThrowIfCancellationRequested();
            // The gate is keyed by model id, so only one caller at a time commits a given model.
            // If another caller already placed a file of the exact size, this temporary file is
            // not moved and is deleted in finally. Otherwise overwrite replaces any stale file of
            // the wrong length.
            using (var lease = await _commitGates.EnterAsync(modelId, cancellationToken).ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!HasUsableFile(destinationPath, expectedSizeBytes))
                {
                    File.Move(temporaryPath, destinationPath, overwrite: true);
                }
            }
            // The final report is sent after the commit, whether this call's file was moved or an
            // equal file already existed.
            ReportProgress(new OfficialVrmModelDownloadProgress(
                modelId,
                downloaded,
                expectedSizeBytes,
                IsCacheHit: false), operationProgress);
        }
        finally
        {
            // After a successful move the temporary path no longer exists. This block therefore
            // deletes only leftovers from an exception, a cancellation or a skipped move.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Used when the catalogue gives no size. The only bounds are the 256 MiB cap and, when the
    /// server sends it, the Content-Length.
    /// </summary>
    private async Task DownloadWithoutCatalogMetadataAsync(
        string url,
        string destinationPath,
        Guid modelId,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? ".");
        using var response = await _downloadClient.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var declaredSizeBytes = response.Content.Headers.ContentLength;
        if (declaredSizeBytes is { } declaredLength)
        {
            // A Content-Length of 0 is rejected as invalid, and one above the cap is rejected
            // before the body is read.
            ValidateFallbackSize(declaredLength, "HTTP Content-Length");
        }

        var temporaryPath = $"{destinationPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            long downloaded = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken)
                             .ConfigureAwait(false))
            await using (var target = new FileStream(
                             temporaryPath,
                             FileMode.Create,
                             FileAccess.Write,
                             FileShare.None,
                             bufferSize: 81_920,
                             useAsync: true))
            {
                var buffer = new byte[81_920];
                while (true)
                {
                    var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }

                    downloaded += read;
                    if (downloaded > MaxVrmBytes)
                    {
                        throw new DesktopVrmModelException("公式VRMモデルのダウンロードサイズが上限を超えました。");
                    }
                    // Reading stops as soon as the body runs past the declared length, before the
                    // extra bytes are written.
                    if (declaredSizeBytes.HasValue && downloaded > declaredSizeBytes.Value)
                    {
                        throw new DesktopVrmModelException(
                            "公式VRMモデルの実ダウンロードサイズがHTTP Content-Lengthと一致しません。");
                    }

                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    // With no Content-Length, GetValueOrDefault reports a total of 0 for every
                    // chunk.
                    ReportProgress(new OfficialVrmModelDownloadProgress(
                        modelId,
                        downloaded,
                        declaredSizeBytes.GetValueOrDefault(),
                        IsCacheHit: false));
                }
                await target.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // This rejects an empty body (0 bytes), which the loop alone would let through.
            ValidateFallbackSize(downloaded, "実ダウンロードサイズ");
            if (declaredSizeBytes is { } expectedLength && downloaded != expectedLength)
            {
                throw new DesktopVrmModelException(
                    "公式VRMモデルの実ダウンロードサイズがHTTP Content-Lengthと一致しません。");
            }

            cancellationToken.ThrowIfCancellationRequested();
            using (var lease = await _commitGates.EnterAsync(modelId, cancellationToken).ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Here any non-empty existing file up to the cap counts as usable, so another
                // caller's finished file is kept rather than overwritten.
                if (!HasUsableFile(destinationPath, expectedSizeBytes: null))
                {
                    File.Move(temporaryPath, destinationPath, overwrite: true);
                }
            }
            ReportProgress(new OfficialVrmModelDownloadProgress(
                modelId,
                downloaded,
                downloaded,
                IsCacheHit: false));
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Both limits include the boundary: 1 and 268,435,456 bytes pass, while 0 and 268,435,457
    /// fail. sourceName is placed into the message so it says which value was wrong.
    /// </summary>
    internal static void ValidateFallbackSize(long sizeBytes, string sourceName)
    {
        if (sizeBytes <= 0)
        {
            throw new DesktopVrmModelException($"公式VRMモデルの{sourceName}が不正です。");
        }
        if (sizeBytes > MaxVrmBytes)
        {
            throw new DesktopVrmModelException($"公式VRMモデルの{sourceName}は256MB以下である必要があります。");
        }
    }

    private static void ValidateExpectedSize(long expectedSizeBytes)
    {
        if (expectedSizeBytes <= 0)
        {
            throw new DesktopVrmModelException("公式VRMモデルのサイズが不正です。");
        }
        if (expectedSizeBytes > MaxVrmBytes)
        {
            throw new DesktopVrmModelException("公式VRMモデルは256MB以下である必要があります。");
        }
    }

    /// <summary>
    /// The callback and the event are exclusive: when a callback is given, ProgressChanged is not
    /// raised. The size-less paths never pass a callback, so they always use the event.
    /// </summary>
    private void ReportProgress(
        OfficialVrmModelDownloadProgress progress,
        Action<OfficialVrmModelDownloadProgress>? operationProgress = null)
    {
        if (operationProgress is not null)
        {
            operationProgress(progress);
            return;
        }
        ProgressChanged?.Invoke(progress);
    }

    /// <summary>
    /// With an expected size, the length must match exactly; for example, a 999-byte file for an
    /// expected 1,000 returns false and leads to a new download. Without one, any length from 1 to
    /// MaxVrmBytes is accepted.
    /// </summary>
    private static bool HasUsableFile(string path, long? expectedSizeBytes)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        var length = new FileInfo(path).Length;
        return expectedSizeBytes is { } expectedLength
            ? length == expectedLength
            : length > 0 && length <= MaxVrmBytes;
    }

    private readonly DesktopVrmModelClient _client;
    private readonly string _cacheRoot;
    private readonly HttpClient _downloadClient;
    /// <summary>
    /// One gate per model id is entered around the final move, so commits for different models do
    /// not wait on each other.
    /// </summary>
    private readonly KeyedOperationGate<Guid> _commitGates = new();
    private bool _disposed;
}
