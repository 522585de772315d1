/*
 * Downloads the files a release manifest lists, stores them encrypted under an
 * account/product/release folder, and reads the stored releases back. DownloadAsync fetches the
 * manifest and passes each item, in SortOrder, to DownloadItemAsync. That method asks the client
 * for a signed read URL, streams the response body into the store and compares the stored size and
 * SHA-256 with the manifest. Only after every item succeeds is the release.json record serialized
 * and written, while holding _commitGate, the same gate DeleteInstalledReleaseAsync holds. On the
 * read side, ReadReleaseAsync validates a record, GetInstalledReleaseAsync also requires every
 * listed file to exist, and the list methods walk the folder names.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Taldevan.Desktop.Features.Marketplace.Models;

namespace Taldevan.Desktop.Features.Marketplace.Services;

/// <summary>
/// Downloads the releases the backend grants, keeps them in the encrypted store, one folder per
/// account, product and release, and opens their files again. Every file comes from a read URL the
/// backend signs for this account, and is kept only when its size and SHA-256 match the manifest.
/// </summary>
internal sealed class MarketplaceDownloadService : IMarketplaceDownloadService
{
    /// <summary>
    /// Each record is written with this value and ReadReleaseAsync rejects any other, so changing
    /// it makes every existing install read as not installed.
    /// </summary>
    private const int CurrentSchemaVersion = 1;
    /// <summary>
    /// This record's presence is what DownloadAsync and ReadReleaseAsync take as the sign of an
    /// install attempt or a finished install.
    /// </summary>
    private const string ReleaseFileName = "release.json";
    /// <summary>
    /// Get-only members (the computed TotalSizeBytes and Voicepackets) are not kept in the record.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        IgnoreReadOnlyProperties = true
    };

    private readonly IMarketplaceDesktopClient _client;
    private readonly MarketplaceEncryptedAssetStore _store;
    private readonly bool _ownsClient;
    private readonly IMarketplaceAssetUsageRegistry _usageRegistry;
    private readonly HttpClient _downloadClient;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Serializes writing a release record with deleting a product folder, so the two never run at
    /// once.
    /// </summary>
    private readonly SemaphoreSlim _commitGate = new(1, 1);
    /// <summary>
    /// Linked into every download's token, so Dispose cancels downloads that are still running.
    /// </summary>
    private readonly CancellationTokenSource _disposeCancellation = new();
    /// <summary>
    /// An int rather than a bool so Dispose can flip it atomically with Interlocked.Exchange.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// ownsCheckoutActivityDrain is set when the service surface built the client itself: this
    /// service then ends the client's work on Dispose, after cancelling its own downloads.
    /// </summary>
    public MarketplaceDownloadService(
        IMarketplaceDesktopClient client,
        MarketplaceEncryptedAssetStore store,
        bool ownsCheckoutActivityDrain,
        IMarketplaceAssetUsageRegistry usageRegistry,
        HttpMessageHandler? downloadHandler = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(usageRegistry);
        _client = client;
        _store = store;
        _ownsClient = ownsCheckoutActivityDrain;
        _usageRegistry = usageRegistry;
        // Read URLs are absolute and signed, so they go through a client without the backend
        // address or its sign-in header.
        _downloadClient = downloadHandler is null ? new HttpClient() : new HttpClient(downloadHandler);
        // Each file request may take up to five minutes.
        _downloadClient.Timeout = TimeSpan.FromMinutes(5);
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public Task<MarketplaceDesktopReleaseManifestResponse> GetManifestAsync(
        string accessToken,
        Guid productId,
        Guid releaseId,
        CancellationToken cancellationToken)
        => _client.GetManifestAsync(accessToken, productId, releaseId, cancellationToken);

    /// <summary>
    /// The product's newest installed release by version number (the later install on a tie), or
    /// null when none is complete on disk.
    /// </summary>
    public async Task<MarketplaceInstalledRelease?> GetInstalledReleaseAsync(
        Guid accountId,
        Guid productId,
        CancellationToken cancellationToken)
    {
        var releases = await ListProductReleasesAsync(accountId, productId, cancellationToken).ConfigureAwait(false);
        return releases
            .OrderByDescending(release => release.VersionNumber)
            .ThenByDescending(release => release.InstalledAt)
            .FirstOrDefault();
    }

    /// <summary>
    /// Null when the release is not installed, its record cannot be read, or any of its files is
    /// gone, so that callers download it again.
    /// </summary>
    public async Task<MarketplaceInstalledRelease?> GetInstalledReleaseAsync(
        Guid accountId,
        Guid productId,
        Guid releaseId,
        CancellationToken cancellationToken)
    {
        var release = await ReadReleaseAsync(accountId, productId, releaseId, cancellationToken).ConfigureAwait(false);
        // All is true for an empty list, so a record with zero assets counts as installed.
        return release is not null && release.Assets.All(asset => _store.Exists(asset.RelativePath))
            ? release
            : null;
    }

    public async Task<IReadOnlyList<MarketplaceInstalledRelease>> ListInstalledReleasesAsync(
        Guid accountId,
        CancellationToken cancellationToken)
    {
        List<MarketplaceInstalledRelease> releases = [];
        // Only folder names that parse as a 32-digit "N" Guid count as products; any other folder
        // is skipped.
        foreach (var productFolder in _store.ListDirectories($"{accountId:N}"))
        {
            if (Guid.TryParseExact(productFolder, "N", out var productId))
            {
                releases.AddRange(await ListProductReleasesAsync(accountId, productId, cancellationToken).ConfigureAwait(false));
            }
        }

        return releases;
    }

    public async Task<MarketplaceInstalledRelease> DownloadAsync(
        Guid accountId,
        string accessToken,
        Guid productId,
        Guid releaseId,
        IProgress<MarketplaceDownloadProgress> progress,
        CancellationToken cancellationToken)
    {
        // Refuses new downloads once Dispose has started.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Either the caller's token or Dispose cancels the download; the linked source is disposed
        // when the method returns.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposeCancellation.Token);
        var token = linked.Token;
        // The client checks that the manifest is for this product and release and that the backend
        // lets this account download it; nothing is fetched otherwise.
        var manifest = await _client.GetManifestAsync(accessToken, productId, releaseId, token).ConfigureAwait(false);
        // Files download, report progress and are listed in the record in SortOrder; the
        // manifest's own order is not used.
        var items = manifest.Items.OrderBy(item => item.SortOrder).ToArray();
        // The total comes from the manifest sizes, which DownloadItemAsync enforces, so the final
        // progress reaches exactly this value.
        var totalBytes = items.Sum(item => item.SizeBytes);
        var releaseFolder = $"{accountId:N}/{productId:N}/{releaseId:N}";
        // Checked before anything is written, so the catch below can tell a first download from a
        // repair of an existing install.
        var wasInstalled = _store.Exists($"{releaseFolder}/{ReleaseFileName}");
        long completedBytes = 0;
        var completedItems = 0;
        List<MarketplaceInstalledAsset> assets = new(items.Length);
        // An initial zero report lets the caller show the total size and item count before the
        // first byte arrives.
        progress.Report(new MarketplaceDownloadProgress(productId, releaseId, 0, totalBytes, 0, items.Length));
        try
        {
            foreach (var item in items)
            {
                // The file name comes only from the item id, so a repeated download of the same
                // release writes to the same paths.
                var relativePath = $"{releaseFolder}/{item.Id:N}.asset";
                // Copied per item so the progress callback adds bytes to the total of the earlier
                // items. For example, with items of 100 and 50 bytes, 20 bytes into the second
                // item the report is 120 of 150.
                var itemStart = completedBytes;
                var written = await DownloadItemAsync(
                    accessToken,
                    productId,
                    manifest,
                    item,
                    relativePath,
                    new InlineProgress(bytes => progress.Report(new MarketplaceDownloadProgress(
                        productId, releaseId, itemStart + bytes, totalBytes, completedItems, items.Length))),
                    token).ConfigureAwait(false);
                // The stored size, which DownloadItemAsync has already checked against the
                // manifest size.
                completedBytes += written.SizeBytes;
                completedItems++;
                assets.Add(CreateInstalledAsset(item, written, relativePath));
                progress.Report(new MarketplaceDownloadProgress(
                    productId, releaseId, completedBytes, totalBytes, completedItems, items.Length));
            }

            var installed = new MarketplaceInstalledRelease(
                CurrentSchemaVersion,
                accountId,
                productId,
                releaseId,
                manifest.Release.VersionNumber,
                manifest.Release.VersionLabel,
                manifest.ManifestSha256Hex,
                _timeProvider.GetUtcNow(),
                assets);
            // If cancelled while waiting here, nothing is committed and the catch below decides
            // whether to clean up.
            await _commitGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // The record is written last, so a release counts as installed only once every
                // file is in place.
                using var record = new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(installed, JsonOptions));
                // The record passes long.MaxValue where each asset write passes its manifest size,
                // and it reports no progress.
                await _store.WriteAsync($"{releaseFolder}/{ReleaseFileName}", record, long.MaxValue, null, token).ConfigureAwait(false);
            }
            finally
            {
                _commitGate.Release();
            }

            return installed;
        }
        catch when (!wasInstalled && !_usageRegistry.IsReleaseInUse(accountId, productId, releaseId))
        {
            // A first download that fails leaves nothing behind; a repaired release keeps its files.
            TryDeleteFolder(releaseFolder);
            throw;
        }
    }

    /// <summary>
    /// Opens the item of the product's current installed release.
    /// </summary>
    public async Task<Stream> OpenAssetReadStreamAsync(
        Guid accountId,
        Guid productId,
        Guid itemId,
        CancellationToken cancellationToken)
    {
        // "Current" means the release GetInstalledReleaseAsync picks: the highest version number,
        // then the latest install time.
        var release = await GetInstalledReleaseAsync(accountId, productId, cancellationToken).ConfigureAwait(false)
            ?? throw new MarketplaceDownloadException("ダウンロード済みのデータが見つかりません。再ダウンロードしてください。");
        return await OpenAssetAsync(release, itemId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Stream> OpenAssetReadStreamAsync(
        Guid accountId,
        Guid productId,
        Guid releaseId,
        Guid itemId,
        CancellationToken cancellationToken)
    {
        var release = await GetInstalledReleaseAsync(accountId, productId, releaseId, cancellationToken).ConfigureAwait(false)
            ?? throw new MarketplaceDownloadException("ダウンロード済みのデータが見つかりません。再ダウンロードしてください。");
        return await OpenAssetAsync(release, itemId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IDisposable> AcquireInstalledAssetUsageAsync(
        Guid accountId,
        Guid productId,
        Guid releaseId,
        Guid itemId,
        CancellationToken cancellationToken)
    {
        var release = await GetInstalledReleaseAsync(accountId, productId, releaseId, cancellationToken).ConfigureAwait(false);
        // An empty asset list also fails here, so usage is only registered for an item that is
        // present in a complete install.
        if (release is null || release.Assets.All(asset => asset.ItemId != itemId))
        {
            throw new MarketplaceDownloadException("ダウンロード済みのデータが見つかりません。再ダウンロードしてください。");
        }

        return _usageRegistry.Acquire(new MarketplaceAssetIdentity(accountId, productId, releaseId, itemId));
    }

    /// <summary>
    /// Deletes every installed release of the product, unless a character still uses any of them.
    /// </summary>
    public async Task DeleteInstalledReleaseAsync(
        Guid accountId,
        Guid productId,
        CancellationToken cancellationToken)
    {
        // Taken before the in-use check, so the check and the delete happen with no record being
        // committed in between.
        await _commitGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_usageRegistry.IsProductInUse(accountId, productId))
            {
                throw new MarketplaceAssetInUseException();
            }

            // Removes the whole product folder, every release of it for this account, not just the
            // newest.
            _store.DeleteDirectory($"{accountId:N}/{productId:N}");
        }
        finally
        {
            _commitGate.Release();
        }
    }

    public void Dispose()
    {
        // Only the first call goes on; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Cancelling first stops running downloads through their linked tokens before the clients
        // they use are disposed.
        _disposeCancellation.Cancel();
        _downloadClient.Dispose();
        if (_ownsClient)
        {
            // The shared client is only disposed when this service was handed ownership of it.
            _client.Dispose();
        }

        _disposeCancellation.Dispose();
    }

    private async Task<MarketplaceEncryptedAssetWriteResult> DownloadItemAsync(
        string accessToken,
        Guid productId,
        MarketplaceDesktopReleaseManifestResponse manifest,
        MarketplaceDesktopManifestItemResponse item,
        string relativePath,
        IProgress<long> progress,
        CancellationToken cancellationToken)
    {
        // The request carries both the manifest hash and the item checksum, so the URL is tied to
        // this exact version of the file.
        var readUrl = await _client.CreateReadUrlAsync(
            accessToken,
            manifest.Release.Id,
            item.Id,
            manifest.ManifestSha256Hex,
            item.ChecksumSha256Hex,
            cancellationToken).ConfigureAwait(false);
        // A URL for another product, or one announcing another size, is rejected before any bytes
        // are fetched.
        if (readUrl.ProductId != productId || readUrl.SizeBytes != item.SizeBytes)
        {
            throw new MarketplaceDownloadException("ダウンロード情報が収録内容と一致しません。");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, readUrl.Url);
        foreach (var (name, value) in readUrl.RequiredHeaders)
        {
            // The required headers are copied as given, without header validation.
            request.Headers.TryAddWithoutValidation(name, value);
        }

        // ResponseHeadersRead lets the body stream into the store instead of being buffered in
        // memory first.
        using var response = await _downloadClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The message includes the numeric HTTP status.
            throw new MarketplaceDownloadException($"ファイルのダウンロードに失敗しました。（{(int)response.StatusCode}）");
        }

        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        MarketplaceEncryptedAssetWriteResult written;
        try
        {
            // The manifest size is passed as the write's limit. An InvalidDataException from the
            // write is raised again as a download exception about a size mismatch, with the
            // original as its inner exception.
            written = await _store.WriteAsync(relativePath, body, item.SizeBytes, progress, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException exception)
        {
            throw new MarketplaceDownloadException("ダウンロードしたファイルのサイズが一致しません。", exception);
        }

        if (written.SizeBytes != item.SizeBytes ||
            !string.Equals(written.ChecksumSha256Hex, item.ChecksumSha256Hex, StringComparison.Ordinal))
        {
            throw new MarketplaceDownloadException("ダウンロードしたファイルを確認できませんでした。もう一度お試しください。");
        }

        return written;
    }

    private async Task<Stream> OpenAssetAsync(
        MarketplaceInstalledRelease release,
        Guid itemId,
        CancellationToken cancellationToken)
    {
        // An item id that the release record does not list is treated as missing data.
        var asset = release.Assets.FirstOrDefault(value => value.ItemId == itemId)
            ?? throw new MarketplaceDownloadException("ダウンロード済みのデータが見つかりません。再ダウンロードしてください。");
        try
        {
            return await _store.OpenReadAsync(asset.RelativePath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is CryptographicException or InvalidDataException or IOException)
        {
            throw new MarketplaceDownloadException("ダウンロード済みのデータを読み取れませんでした。再ダウンロードしてください。", exception);
        }
    }

    private async Task<IReadOnlyList<MarketplaceInstalledRelease>> ListProductReleasesAsync(
        Guid accountId,
        Guid productId,
        CancellationToken cancellationToken)
    {
        List<MarketplaceInstalledRelease> releases = [];
        foreach (var releaseFolder in _store.ListDirectories($"{accountId:N}/{productId:N}"))
        {
            // A folder counts only if its name parses as an "N" Guid and the release in it passes
            // every check GetInstalledReleaseAsync makes.
            if (Guid.TryParseExact(releaseFolder, "N", out var releaseId) &&
                await GetInstalledReleaseAsync(accountId, productId, releaseId, cancellationToken).ConfigureAwait(false) is { } release)
            {
                releases.Add(release);
            }
        }

        return releases;
    }

    /// <summary>
    /// A record that is missing, unreadable, altered, of another schema or naming another release
    /// counts as not installed.
    /// </summary>
    private async Task<MarketplaceInstalledRelease?> ReadReleaseAsync(
        Guid accountId,
        Guid productId,
        Guid releaseId,
        CancellationToken cancellationToken)
    {
        var path = $"{accountId:N}/{productId:N}/{releaseId:N}/{ReleaseFileName}";
        // A missing record returns null without opening anything.
        if (!_store.Exists(path))
        {
            return null;
        }

        MarketplaceInstalledRelease? release;
        try
        {
            await using var stream = await _store.OpenReadAsync(path, cancellationToken).ConfigureAwait(false);
            release = await JsonSerializer.DeserializeAsync<MarketplaceInstalledRelease>(stream, JsonOptions, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is CryptographicException or InvalidDataException or IOException or JsonException)
        {
            return null;
        }

        // Comparing the ids stored in the record with the folder they came from means a record
        // copied into another account's or release's folder is not accepted. Assets is checked
        // because JSON without that property deserializes it as null.
        return release is not null &&
            release.SchemaVersion == CurrentSchemaVersion &&
            release.AccountId == accountId &&
            release.ProductId == productId &&
            release.ReleaseId == releaseId &&
            release.Assets is not null
            ? release
            : null;
    }

    /// <summary>
    /// The manifest item's runtime type selects the kind string and the extra fields. Any item that
    /// is neither voice nor motion is stored as "vrmModel".
    /// </summary>
    private static MarketplaceInstalledAsset CreateInstalledAsset(
        MarketplaceDesktopManifestItemResponse item,
        MarketplaceEncryptedAssetWriteResult written,
        string relativePath) => item switch
    {
        MarketplaceDesktopVoiceManifestItemResponse voice => new MarketplaceInstalledAsset(
            item.Id, "voicepacket", item.DisplayName, item.ContentType, written.SizeBytes, written.ChecksumSha256Hex, relativePath,
            TtsKind: voice.TtsKind,
            TtsDisplayName: voice.TtsDisplayName),
        MarketplaceDesktopMotionManifestItemResponse motion => new MarketplaceInstalledAsset(
            item.Id, "motion", item.DisplayName, item.ContentType, written.SizeBytes, written.ChecksumSha256Hex, relativePath,
            GroupName: motion.GroupName,
            MotionKey: motion.MotionKey,
            DurationMilliseconds: motion.DurationMilliseconds,
            GroundingOffsetMicrometers: motion.GroundingOffsetMicrometers),
        _ => new MarketplaceInstalledAsset(
            item.Id, "vrmModel", item.DisplayName, item.ContentType, written.SizeBytes, written.ChecksumSha256Hex, relativePath),
    };

    /// <summary>
    /// IO and access errors are swallowed here, so DownloadAsync's catch rethrows the original
    /// download error rather than a cleanup error.
    /// </summary>
    private void TryDeleteFolder(string relativePath)
    {
        try
        {
            _store.DeleteDirectory(relativePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Reports on the writing thread, so byte counts reach the caller's progress in order.
    /// </summary>
    private sealed class InlineProgress(Action<long> report) : IProgress<long>
    {
        /// <summary>
        /// Calls the callback directly, unlike Progress&lt;T&gt;, which posts to a captured
        /// synchronization context.
        /// </summary>
        public void Report(long value) => report(value);
    }
}

/// <summary>
/// Deriving from InvalidOperationException means callers that catch InvalidOperationException also
/// catch these errors.
/// </summary>
internal sealed class MarketplaceDownloadException : InvalidOperationException
{
    public MarketplaceDownloadException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

internal sealed record MarketplaceAssetIdentity(Guid AccountId, Guid ProductId, Guid ReleaseId, Guid ItemId);

/// <summary>
/// The size and SHA-256 hex the store computed while writing; DownloadItemAsync compares them with
/// the manifest item.
/// </summary>
internal sealed record MarketplaceEncryptedAssetWriteResult(
    long SizeBytes,
    string ChecksumSha256Hex);
