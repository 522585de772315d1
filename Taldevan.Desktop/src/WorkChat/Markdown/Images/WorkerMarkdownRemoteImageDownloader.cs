/*
 * Downloads one remote image for a URI and returns its bytes and media type, accepting only PNG or
 * JPEG bodies up to the validator's size cap. DownloadAsync applies one overall timeout and a
 * process-wide limit of four downloads, then DownloadCoreAsync follows up to three redirects. On
 * each hop it checks the URI against the policy, resolves the host, requires every address to be
 * public, takes a per-host slot (two per host) and asks the transport to fetch from those
 * addresses. Failures become WorkerMarkdownImageLoadException with a kind and retry flag, while
 * cancellation by the caller passes through as OperationCanceledException.
 */
using System.Buffers;
using System.Net;
using System.Net.Http;

namespace Taldevan.Desktop.Features.WorkChat.Markdown.Images;

internal sealed class WorkerMarkdownRemoteImageDownloader
{
    private const int MaximumRedirects = 3;

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan AddressConnectTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Static, so the limit of four concurrent downloads is shared by every instance in the
    /// process.
    /// </summary>
    private static readonly SemaphoreSlim GlobalGate = new(initialCount: 4, maxCount: 4);
    private static readonly object HostGatesSync = new();
    /// <summary>
    /// Per-host gates keyed case-insensitively; an entry lives only while some download holds or
    /// awaits it, as tracked by HostGate.ReferenceCount.
    /// </summary>
    private static readonly Dictionary<string, HostGate> HostGates = new(StringComparer.OrdinalIgnoreCase);

    private readonly IWorkerMarkdownDnsResolver _dnsResolver;
    private readonly IWorkerMarkdownRemoteTransport _transport;
    private readonly TimeSpan _requestTimeout;
    private readonly TimeSpan _addressConnectTimeout;

    public WorkerMarkdownRemoteImageDownloader()
        : this(new WorkerMarkdownDnsResolver(), new WorkerMarkdownPinnedHttpsTransport())
    {
    }

    /// <summary>
    /// Takes the resolver, the transport and optional timeouts; a null timeout falls back to the
    /// 15-second request and 2-second per-address defaults.
    /// </summary>
    internal WorkerMarkdownRemoteImageDownloader(
        IWorkerMarkdownDnsResolver dnsResolver,
        IWorkerMarkdownRemoteTransport transport,
        TimeSpan? requestTimeout = null,
        TimeSpan? addressConnectTimeout = null)
    {
        _dnsResolver = dnsResolver;
        _transport = transport;
        _requestTimeout = requestTimeout ?? RequestTimeout;
        _addressConnectTimeout = addressConnectTimeout ?? AddressConnectTimeout;
    }

    public async Task<WorkerMarkdownDownloadedImage> DownloadAsync(Uri initialUri, CancellationToken cancellationToken)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One deadline covers waiting on the global gate, every redirect hop, DNS, connecting and
        // reading the body.
        timeoutSource.CancelAfter(_requestTimeout);
        var requestToken = timeoutSource.Token;
        try
        {
            // Waiting uses the linked token, so time spent queued behind other downloads counts
            // against the timeout.
            await GlobalGate.WaitAsync(requestToken).ConfigureAwait(false);
            try
            {
                return await DownloadCoreAsync(initialUri, requestToken).ConfigureAwait(false);
            }
            finally
            {
                GlobalGate.Release();
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new WorkerMarkdownImageLoadException(
                new WorkerMarkdownImageFailure(
                    WorkerMarkdownImageFailureKind.Timeout,
                    "外部画像の読み込みが15秒でタイムアウトしました。",
                    IsRetryable: true));
        }
        catch (WorkerMarkdownImageLoadException)
        {
            throw;
        }
        catch (HttpRequestException error) when (
            error.HttpRequestError is HttpRequestError.ConnectionError or
                HttpRequestError.NameResolutionError or
                HttpRequestError.ResponseEnded)
        {
            throw new WorkerMarkdownImageLoadException(
                new WorkerMarkdownImageFailure(
                    WorkerMarkdownImageFailureKind.Temporary,
                    "外部画像との通信に一時的に失敗しました。",
                    IsRetryable: true),
                error);
        }
        catch (HttpRequestException error)
        {
            throw new WorkerMarkdownImageLoadException(
                new WorkerMarkdownImageFailure(
                    WorkerMarkdownImageFailureKind.HttpError,
                    "外部画像との安全な接続を確立できませんでした。"),
                error);
        }
        catch (Exception error) when (error is IOException or System.Net.Sockets.SocketException)
        {
            throw new WorkerMarkdownImageLoadException(
                new WorkerMarkdownImageFailure(
                    WorkerMarkdownImageFailureKind.Temporary,
                    "外部画像との通信に一時的に失敗しました。",
                    IsRetryable: true),
                error);
        }
    }

    private async Task<WorkerMarkdownDownloadedImage> DownloadCoreAsync(Uri initialUri, CancellationToken cancellationToken)
    {
        var currentUri = initialUri;
        // redirectCount runs 0 to 3, so at most four requests are made; a redirect received on the
        // fourth request is rejected on the spot.
        for (var redirectCount = 0; redirectCount <= MaximumRedirects; redirectCount++)
        {
            // Every hop, including redirect targets, is checked again, so a redirect cannot lead
            // to a URI the policy would refuse.
            if (!WorkerMarkdownRemoteUriPolicy.TryValidate(currentUri, out var validatedUri, out var rejectionReason))
            {
                throw Rejected(rejectionReason!);
            }

            var addresses = await ResolveAddressesAsync(validatedUri.Host, cancellationToken).ConfigureAwait(false);
            // All resolved addresses must be public, not only the one used; a host resolving to
            // one public and one private address is rejected.
            if (addresses.Length == 0 ||
                addresses.Any(address => !WorkerMarkdownNetworkPolicy.IsPublicAddress(address)))
            {
                throw Rejected("外部画像の接続先に公開IP以外が含まれるため拒否しました。");
            }

            // The lease is scoped to this loop pass, so the host slot is freed before the next
            // redirect hop takes its own slot.
            await using var hostLease = await AcquireHostAsync(validatedUri.Host, cancellationToken).ConfigureAwait(false);
            WorkerMarkdownRemoteResponse? response = null;
            byte[]? imageData = null;
            string? mediaType = null;
            try
            {
                // The addresses checked above are handed to the transport, so the request goes to
                // one of them.
                response = await GetFromValidatedAddressAsync(validatedUri, addresses, cancellationToken).ConfigureAwait(false);
                if (IsRedirect(response.StatusCode))
                {
                    if (redirectCount == MaximumRedirects)
                    {
                        throw Rejected("外部画像のリダイレクト回数が上限を超えました。");
                    }

                    if (response.RedirectLocation is null)
                    {
                        throw Rejected("外部画像のリダイレクト先が不正です。");
                    }

                    currentUri = response.RedirectLocation.IsAbsoluteUri
                        ? response.RedirectLocation
                        : new Uri(validatedUri, response.RedirectLocation);
                }
                else if (!IsSuccess(response.StatusCode))
                {
                    throw ForStatusCode(response.StatusCode);
                }
                else
                {
                    // A missing media type fails both comparisons below and is rejected as
                    // InvalidFormat.
                    mediaType = response.MediaType?.Trim();
                    if (!string.Equals(mediaType, "image/png", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(mediaType, "image/jpeg", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new WorkerMarkdownImageLoadException(
                            new WorkerMarkdownImageFailure(
                                WorkerMarkdownImageFailureKind.InvalidFormat,
                                "外部画像のContent-TypeはPNG/JPEGではありません。"));
                    }

                    // A declared length over the cap fails before any body is read;
                    // ReadBoundedAsync still enforces the cap on the bytes actually received.
                    if (response.ContentLength > WorkerMarkdownImageValidator.MaximumEncodedBytes)
                    {
                        throw WorkerMarkdownImageValidator.TooLarge();
                    }

                    imageData = await ReadBoundedAsync(response.Content, cancellationToken).ConfigureAwait(false);
                    return new WorkerMarkdownDownloadedImage(imageData, mediaType);
                }
            }
            finally
            {
                // The response is disposed on every path, including before the next redirect hop
                // starts.
                if (response is not null)
                {
                    await response.DisposeAsync().ConfigureAwait(false);
                }
            }
        }

        throw Rejected("外部画像のリダイレクト回数が上限を超えました。");
    }

    private async Task<WorkerMarkdownRemoteResponse> GetFromValidatedAddressAsync(
        Uri uri,
        IReadOnlyList<IPAddress> addresses,
        CancellationToken cancellationToken)
    {
        // Addresses are tried in order; a failure on any but the last is swallowed when
        // CanTryNextAddress allows it, and the last address's failure propagates to
        // DownloadAsync's mapping. With three addresses where the first two refuse connections,
        // the third is tried and its result decides.
        for (var index = 0; index < addresses.Count; index++)
        {
            try
            {
                return await _transport.GetAsync(
                    uri,
                    addresses[index],
                    _addressConnectTimeout,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (index < addresses.Count - 1 && CanTryNextAddress(error, cancellationToken))
            {
            }
        }

        // Reached only with an empty list, which DownloadCoreAsync already rejects before calling
        // here.
        throw new InvalidOperationException("DNS returned no addresses to connect to.");
    }

    private static bool CanTryNextAddress(Exception exception, CancellationToken cancellationToken)
    {
        // Once the overall token is cancelled, no further address is tried, so the cancellation
        // propagates.
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        return exception switch
        {
            HttpRequestException error => error.HttpRequestError is HttpRequestError.ConnectionError or
                HttpRequestError.NameResolutionError or
                HttpRequestError.ResponseEnded,
            IOException or System.Net.Sockets.SocketException or OperationCanceledException => true,
            _ => false
        };
    }

    private async Task<IPAddress[]> ResolveAddressesAsync(string host, CancellationToken cancellationToken)
    {
        try
        {
            return await _dnsResolver.ResolveAsync(host, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is left for DownloadAsync to classify as a timeout or the caller's own
            // cancellation.
            throw;
        }
        catch (Exception error) when (error is System.Net.Sockets.SocketException or ArgumentException)
        {
            throw new WorkerMarkdownImageLoadException(
                new WorkerMarkdownImageFailure(
                    WorkerMarkdownImageFailureKind.Temporary,
                    "外部画像のホスト名を一時的に解決できませんでした。",
                    IsRetryable: true),
                error);
        }
    }

    private static async Task<byte[]> ReadBoundedAsync(Stream content, CancellationToken cancellationToken)
    {
        using var destination = new MemoryStream();
        // Pooled buffer; Rent may return a larger array, and the whole array is used for each
        // read.
        var buffer = ArrayPool<byte>.Shared.Rent(81920);
        try
        {
            while (true)
            {
                var read = await content.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                // Checked before writing, so the stream never holds more than the cap: with C-10
                // bytes stored and a read of 20, C+10 exceeds C and fails, while exactly C bytes
                // is accepted.
                if (destination.Length + read > WorkerMarkdownImageValidator.MaximumEncodedBytes)
                {
                    throw WorkerMarkdownImageValidator.TooLarge();
                }

                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }

            return destination.ToArray();
        }
        finally
        {
            // Returned in finally so the pooled array goes back even when the size check or a read
            // throws.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private static bool IsRedirect(HttpStatusCode statusCode)
    {
        // Only 301, 302, 303, 307 and 308 are followed; other 3xx codes such as 304 fail the
        // success check and become HttpError.
        return statusCode is HttpStatusCode.Moved or
            HttpStatusCode.Redirect or
            HttpStatusCode.RedirectMethod or
            HttpStatusCode.TemporaryRedirect or
            HttpStatusCode.PermanentRedirect;
    }

    private static bool IsSuccess(HttpStatusCode statusCode)
    {
        var value = (int)statusCode;
        return value is >= 200 and <= 299;
    }

    private static WorkerMarkdownImageLoadException ForStatusCode(HttpStatusCode statusCode)
    {
        var value = (int)statusCode;
        if (statusCode == HttpStatusCode.NotFound)
        {
            return new WorkerMarkdownImageLoadException(
                new WorkerMarkdownImageFailure(
                    WorkerMarkdownImageFailureKind.NotFound,
                    "外部画像が見つかりませんでした。"));
        }

        // 408, 429 and every code from 500 up are treated as temporary and retryable; other codes
        // such as 403 become non-retryable HttpError.
        if (statusCode == HttpStatusCode.RequestTimeout ||
            value == 429 ||
            value >= 500)
        {
            return new WorkerMarkdownImageLoadException(
                new WorkerMarkdownImageFailure(
                    WorkerMarkdownImageFailureKind.Temporary,
                    $"外部画像サーバーが一時エラーを返しました（HTTP {value}）。",
                    IsRetryable: true));
        }

        return new WorkerMarkdownImageLoadException(
            new WorkerMarkdownImageFailure(
                WorkerMarkdownImageFailureKind.HttpError,
                $"外部画像を読み込めませんでした（HTTP {value}）。"));
    }

    private static WorkerMarkdownImageLoadException Rejected(string detail)
    {
        return new WorkerMarkdownImageLoadException(
            new WorkerMarkdownImageFailure(
                WorkerMarkdownImageFailureKind.Rejected,
                detail));
    }

    private static async ValueTask<HostLease> AcquireHostAsync(string host, CancellationToken cancellationToken)
    {
        HostGate gate;
        lock (HostGatesSync)
        {
            // The reference count is raised under the lock before waiting, so the entry cannot be
            // removed and its semaphore disposed while this caller is still queued on it.
            if (!HostGates.TryGetValue(host, out gate!))
            {
                gate = new HostGate();
                HostGates.Add(host, gate);
            }

            gate.ReferenceCount++;
        }

        try
        {
            await gate.Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            return new HostLease(host, gate);
        }
        catch
        {
            // The semaphore was not acquired when the wait failed, so only the reference is
            // dropped.
            ReleaseHostReference(host, gate, releaseSemaphore: false);
            throw;
        }
    }

    private static void ReleaseHostReference(string host, HostGate gate, bool releaseSemaphore)
    {
        if (releaseSemaphore)
        {
            // Released before the lock is taken, so a waiter on this host can proceed even as the
            // count is being updated.
            gate.Semaphore.Release();
        }

        lock (HostGatesSync)
        {
            gate.ReferenceCount--;
            // Zero means no holder or waiter remains, so the entry is removed and its semaphore
            // disposed; a later download for this host creates a fresh gate.
            if (gate.ReferenceCount == 0)
            {
                HostGates.Remove(host);
                gate.Semaphore.Dispose();
            }
        }
    }

    private sealed class HostGate
    {
        /// <summary>
        /// At most two concurrent requests per host across all downloads.
        /// </summary>
        public SemaphoreSlim Semaphore { get; } = new(initialCount: 2, maxCount: 2);

        public int ReferenceCount { get; set; }
    }

    private sealed class HostLease : IAsyncDisposable
    {
        private readonly string _host;
        private readonly HostGate _gate;
        private bool _disposed;

        public HostLease(string host, HostGate gate)
        {
            _host = host;
            _gate = gate;
        }

        public ValueTask DisposeAsync()
        {
            if (!_disposed)
            {
                // The flag keeps a repeated dispose from releasing the semaphore or dropping the
                // reference twice.
                _disposed = true;
                ReleaseHostReference(_host, _gate, releaseSemaphore: true);
            }

            return ValueTask.CompletedTask;
        }
    }
}
