/*
 * Tests the marketplace download path against a real loopback HTTP listener: the encrypted asset
 * store on disk, downloading a granted release with progress, blocking deletion while an asset is
 * in use, restoring files gone from disk, and refusing bytes that fail the manifest checksum or a
 * release that is not granted. Each test instance gets its own temp root, removed on dispose,
 * while one random account id is shared by all tests. The nested Backend serves the manifest, the
 * read URLs and the files, and the download service reaches those file URLs through a handler that
 * turns https into http.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Marketplace.Models;
using Taldevan.Desktop.Features.Marketplace.Services;
using Taldevan.Tests.Clients;

namespace Taldevan.Tests.Marketplace;

public sealed class MarketplaceDownloadTests : IDisposable
{
    /// <summary>
    /// Static, so every test uses the same account id; tests stay apart through their separate
    /// roots instead.
    /// </summary>
    private static readonly Guid Account = Guid.NewGuid();
    /// <summary>
    /// xUnit creates a new instance for each test, so each test writes under its own folder in the
    /// temp path.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"marketplace2-{Guid.NewGuid():N}");

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task The_store_round_trips_and_refuses_changed_or_moved_files()
    {
        var store = new MarketplaceEncryptedAssetStore(_root);
        // 150,000 random bytes need more than two chunks of 65,536, which the truncation check at
        // the end relies on.
        var content = RandomNumberGenerator.GetBytes(150_000);

        var written = await store.WriteAsync("a/b/item.asset", new MemoryStream(content), content.Length, null, default);
        await using (var read = await store.OpenReadAsync("a/b/item.asset", default))
        {
            Assert.Equal(content, ((MemoryStream)read).ToArray());
        }
        // The reported checksum is the SHA-256 of the plaintext, not of the encrypted file.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(content)), written.ChecksumSha256Hex);
        if (!OperatingSystem.IsWindows())
        {
            // On Unix the key file must be readable and writable by its owner only.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(_root, "asset-store.key")));
        }
        var path = Path.Combine(_root, "releases", "a", "b", "item.asset");
        // The first 32 plaintext bytes must not appear anywhere in the stored file, showing the
        // content is encrypted on disk.
        Assert.Equal(-1, File.ReadAllBytes(path).AsSpan().IndexOf(content.AsSpan(0, 32)));

        Directory.CreateDirectory(Path.Combine(_root, "releases", "c"));
        // A byte-for-byte copy under another relative path must fail to decrypt, so stored data is
        // bound to the path it was written under.
        File.Copy(path, Path.Combine(_root, "releases", "c", "item.asset"));
        await Assert.ThrowsAnyAsync<CryptographicException>(() => store.OpenReadAsync("c/item.asset", default));

        var original = File.ReadAllBytes(path);
        var changed = (byte[])original.Clone();
        // Flipping one bit at offset 100 must be caught when the file is opened.
        changed[100] ^= 1;
        File.WriteAllBytes(path, changed);
        await Assert.ThrowsAnyAsync<CryptographicException>(() => store.OpenReadAsync("a/b/item.asset", default));

        // Header, then two whole chunks: the last chunk is cut off.
        File.WriteAllBytes(path, original[..(12 + 2 * (4 + 65536 + 16))]);
        // A new store on the same root must read the existing key and report the missing chunk as
        // EndOfStreamException rather than as a cryptographic failure.
        await Assert.ThrowsAsync<EndOfStreamException>(() => new MarketplaceEncryptedAssetStore(_root).OpenReadAsync("a/b/item.asset", default));
    }

    [Fact]
    public async Task A_granted_release_downloads_opens_and_is_kept_while_in_use()
    {
        var vrm = RandomNumberGenerator.GetBytes(70_000);
        var voice = RandomNumberGenerator.GetBytes(300);
        using var backend = new Backend(vrm, voice);
        var registry = new MarketplaceAssetUsageRegistry();
        using var downloads = backend.CreateDownloads(_root, registry);
        var reports = new List<MarketplaceDownloadProgress>();

        var installed = await downloads.DownloadAsync(Account, "token", backend.ProductId, backend.ReleaseId, new SyncProgress(reports.Add), default);

        // The manifest lists the voice item first, yet the installed assets must come model first,
        // with the voice keeping its Kaede kind.
        Assert.Equal(["vrmModel", "voicepacket"], installed.Assets.Select(asset => asset.Kind));
        Assert.Equal("Kaede", installed.Assets[1].TtsKind);
        // The final report must show 100 percent with both items done.
        Assert.Equal(100, reports[^1].Percentage);
        Assert.Equal(2, reports[^1].CompletedItemCount);
        var current = await downloads.GetInstalledReleaseAsync(Account, backend.ProductId, default);
        Assert.Equal(backend.ReleaseId, current!.ReleaseId);
        Assert.Single(await downloads.ListInstalledReleasesAsync(Account, default));
        await using (var stream = await downloads.OpenAssetReadStreamAsync(Account, backend.ProductId, backend.ReleaseId, backend.VrmId, default))
        {
            Assert.Equal(vrm, ((MemoryStream)stream).ToArray());
        }

        // While a usage handle is held, deleting the release must throw
        // MarketplaceAssetInUseException; once the handle is disposed the delete goes through and
        // the release is gone.
        var usage = await downloads.AcquireInstalledAssetUsageAsync(Account, backend.ProductId, backend.ReleaseId, backend.VrmId, default);
        await Assert.ThrowsAsync<MarketplaceAssetInUseException>(() => downloads.DeleteInstalledReleaseAsync(Account, backend.ProductId, default));
        usage.Dispose();
        await downloads.DeleteInstalledReleaseAsync(Account, backend.ProductId, default);
        Assert.Null(await downloads.GetInstalledReleaseAsync(Account, backend.ProductId, default));
    }

    [Fact]
    public async Task The_runtime_restores_a_release_whose_files_are_gone_from_disk()
    {
        using var backend = new Backend(RandomNumberGenerator.GetBytes(500), RandomNumberGenerator.GetBytes(10));
        using var downloads = backend.CreateDownloads(_root, new MarketplaceAssetUsageRegistry());
        await downloads.DownloadAsync(Account, "token", backend.ProductId, backend.ReleaseId, new SyncProgress(_ => { }), default);
        // Deleting every stored asset file leaves the install record in place but no data for the
        // runtime to open.
        foreach (var file in Directory.GetFiles(Path.Combine(_root, "releases"), "*.asset", SearchOption.AllDirectories)) File.Delete(file);
        // The first runtime's token source returns null and the second returns a token, so only
        // the second can fetch the missing files again.
        var signedOut = new MarketplaceAssetRuntimeService(downloads, new CharacterRendererSession(), _ => Task.FromResult<string>(null!));
        var signedIn = new MarketplaceAssetRuntimeService(downloads, new CharacterRendererSession(), _ => Task.FromResult("token"));

        await Assert.ThrowsAsync<MarketplaceDownloadException>(() =>
            signedOut.AcquireUsageAsync(Account, backend.ProductId, backend.ReleaseId, backend.VrmId, default));
        using var usage = await signedIn.AcquireUsageAsync(Account, backend.ProductId, backend.ReleaseId, backend.VrmId, default);

        // Four file fetches: two by the first download and two by the signed-in restore, so the
        // signed-out attempt must have fetched none.
        Assert.Equal(4, backend.FileRequests);
        Assert.NotNull(await downloads.GetInstalledReleaseAsync(Account, backend.ProductId, backend.ReleaseId, default));
    }

    [Fact]
    public async Task Bytes_that_differ_from_the_manifest_are_not_installed()
    {
        // CorruptFiles flips the first byte of each served file, so its hash no longer matches the
        // manifest.
        using var backend = new Backend(RandomNumberGenerator.GetBytes(500), RandomNumberGenerator.GetBytes(10)) { CorruptFiles = true };
        using var downloads = backend.CreateDownloads(_root, new MarketplaceAssetUsageRegistry());

        await Assert.ThrowsAsync<MarketplaceDownloadException>(() =>
            downloads.DownloadAsync(Account, "token", backend.ProductId, backend.ReleaseId, new SyncProgress(_ => { }), default));

        // After the failure nothing is listed as installed and no asset file is left under
        // releases.
        Assert.Empty(await downloads.ListInstalledReleasesAsync(Account, default));
        Assert.Empty(Directory.GetFiles(Path.Combine(_root, "releases"), "*.asset", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task A_release_the_backend_does_not_grant_is_never_fetched()
    {
        using var backend = new Backend(RandomNumberGenerator.GetBytes(500), RandomNumberGenerator.GetBytes(10)) { Granted = false };
        using var downloads = backend.CreateDownloads(_root, new MarketplaceAssetUsageRegistry());

        var error = await Assert.ThrowsAsync<MarketplaceDesktopApiException>(() =>
            downloads.DownloadAsync(Account, "token", backend.ProductId, backend.ReleaseId, new SyncProgress(_ => { }), default));

        // The error code from the 403 body must reach the exception, and not a single file is
        // requested.
        Assert.Equal("marketplace_entitlement_required", error.ErrorCode);
        Assert.Equal(0, backend.FileRequests);
        Assert.Null(await downloads.GetInstalledReleaseAsync(Account, backend.ProductId, default));
    }

    /// <summary>
    /// Invokes the callback on the reporting thread, unlike Progress&lt;T&gt;, which posts to a
    /// captured context or the thread pool; so the list is complete when DownloadAsync returns and
    /// reports[^1] is the final report.
    /// </summary>
    private sealed class SyncProgress(Action<MarketplaceDownloadProgress> report) : IProgress<MarketplaceDownloadProgress>
    {
        public void Report(MarketplaceDownloadProgress value) => report(value);
    }

    /// <summary>
    /// The backend API and the signed file host on one loopback listener. Read URLs must be https,
    /// so the download client's handler sends them to the listener over http.
    /// </summary>
    private sealed class Backend : IDisposable
    {
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Served bytes keyed by item id; the read-url route looks items up in the manifest, the
        /// file route in this map.
        /// </summary>
        private readonly Dictionary<Guid, byte[]> _files;
        private readonly MarketplaceDesktopReleaseManifestResponse _manifest;
        private readonly int _port;

        public Backend(byte[] vrm, byte[] voice)
        {
            _files = new() { [VrmId] = vrm, [VoiceId] = voice };
            // The port is chosen before the listener starts, so the prefix and every URL handed
            // out agree on it.
            _port = LocalBackend.FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _listener.Start();
            // Both items carry their real lengths and SHA-256 hashes, so clean downloads pass
            // verification.
            _manifest = new MarketplaceDesktopReleaseManifestResponse(
                1,
                ProductId,
                new MarketplaceDesktopReleaseSummaryResponse(ReleaseId, 3, "3.0", "notes", "published", "available", true, DateTimeOffset.UtcNow),
                new string('c', 64),
                [
                    new MarketplaceDesktopVoiceManifestItemResponse(VoiceId, "Voice", "Kaede", "Kaede", "application/octet-stream", voice.Length, Hash(voice), 1),
                    new MarketplaceDesktopVrmManifestItemResponse(VrmId, "Model", "model/gltf-binary", vrm.Length, Hash(vrm), 0),
                ]);
            // Requests are served in the background for the object's lifetime; closing the
            // listener makes GetContextAsync throw, which ends the loop.
            _ = Task.Run(ServeAsync);
        }

        public Guid ProductId { get; } = Guid.NewGuid();
        public Guid ReleaseId { get; } = Guid.NewGuid();
        public Guid VrmId { get; } = Guid.NewGuid();
        public Guid VoiceId { get; } = Guid.NewGuid();
        public bool CorruptFiles { get; init; }
        public bool Granted { get; init; } = true;
        /// <summary>
        /// Counts only requests to the signed file route, the number the tests assert on.
        /// </summary>
        public int FileRequests { get; private set; }

        /// <summary>
        /// The API root is plain http and the rewriting handler is passed in, so the https file
        /// URLs from read-url still reach this listener.
        /// </summary>
        public MarketplaceDownloadService CreateDownloads(string root, IMarketplaceAssetUsageRegistry registry) => new(
            new MarketplaceDesktopClient(new Uri($"http://127.0.0.1:{_port}/")),
            new MarketplaceEncryptedAssetStore(root),
            ownsCheckoutActivityDrain: true,
            registry,
            new HttpsToLoopbackHandler());

        public void Dispose() => _listener.Close();

        private static string Hash(byte[] value) => Convert.ToHexStringLower(SHA256.HashData(value));

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                var path = context.Request.Url!.AbsolutePath;
                var response = context.Response;
                if (path.EndsWith("/manifest", StringComparison.Ordinal))
                {
                    if (Granted) Write(response, 200, _manifest);
                    else Write(response, 403, new { error = "marketplace_entitlement_required", message = "未購入です。" });
                }
                else if (path.EndsWith("/read-url", StringComparison.Ordinal))
                {
                    // The item id is taken from the second-to-last path segment, just before
                    // read-url.
                    var itemId = Guid.Parse(path.Split('/')[^2]);
                    var item = _manifest.Items.Single(value => value.Id == itemId);
                    // The signed URL uses https on the same port, and the x-signature header
                    // returned with it is what the file route checks below.
                    Write(response, 200, new MarketplaceDesktopReadUrlResponse(
                        ProductId, ReleaseId, itemId, "GET", $"https://127.0.0.1:{_port}/files/{itemId:N}",
                        new Dictionary<string, string> { ["x-signature"] = "signed" },
                        DateTimeOffset.UtcNow.AddMinutes(5), item.ContentType, item.SizeBytes, item.ChecksumSha256Hex));
                }
                else if (path.StartsWith("/files/", StringComparison.Ordinal) && context.Request.Headers["x-signature"] == "signed")
                {
                    FileRequests++;
                    // Clones the stored bytes, so corrupting the response leaves the original
                    // intact for later requests.
                    var bytes = (byte[])_files[Guid.ParseExact(path["/files/".Length..], "N")].Clone();
                    if (CorruptFiles) bytes[0] ^= 0xff;
                    response.StatusCode = 200;
                    await response.OutputStream.WriteAsync(bytes);
                    response.Close();
                }
                else
                {
                    // Unknown paths, and file requests without the x-signature header set to
                    // "signed", get 404.
                    response.StatusCode = 404;
                    response.Close();
                }
            }
        }

        private static void Write<T>(HttpListenerResponse response, int status, T body)
        {
            // Web defaults write camelCase property names.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body, Json);
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes);
            response.Close();
        }
    }

    private sealed class HttpsToLoopbackHandler() : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // UriBuilder changes only the scheme and keeps the loopback host, the listener's port
            // and the path.
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http" }.Uri;
            return base.SendAsync(request, cancellationToken);
        }
    }
}
