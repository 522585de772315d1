/*
 * Performs one HTTPS GET against an IP address the caller has already chosen, and wraps DNS lookup
 * behind an interface. The pinned transport builds a fresh SocketsHttpHandler for each call. Its
 * connect callback dials the given address on port 443, while the URI's host still drives the
 * request and TLS. The returned response wraps the body stream together with a callback that
 * disposes the HTTP response, request and client. The caller must therefore dispose the wrapper
 * once the body has been read.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Taldevan.Desktop.Features.WorkChat.Markdown.Images;

internal sealed class WorkerMarkdownDnsResolver : IWorkerMarkdownDnsResolver
{
    public Task<IPAddress[]> ResolveAsync(string host, CancellationToken cancellationToken)
    {
        return Dns.GetHostAddressesAsync(host, cancellationToken);
    }
}

internal sealed class WorkerMarkdownRemoteResponse : IAsyncDisposable
{
    private readonly Func<ValueTask> _dispose;

    public WorkerMarkdownRemoteResponse(
        HttpStatusCode statusCode,
        Uri? redirectLocation,
        string? mediaType,
        long? contentLength,
        Stream content,
        Func<ValueTask>? dispose = null)
    {
        StatusCode = statusCode;
        RedirectLocation = redirectLocation;
        MediaType = mediaType;
        ContentLength = contentLength;
        Content = content;
        // A missing callback becomes a no-op, so DisposeAsync can always invoke it.
        _dispose = dispose ?? (() => ValueTask.CompletedTask);
    }

    public HttpStatusCode StatusCode { get; }
    public Uri? RedirectLocation { get; }
    public string? MediaType { get; }
    public long? ContentLength { get; }
    public Stream Content { get; }

    /// <summary>
    /// The finally block still runs the release callback if disposing the stream throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await Content.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            await _dispose().ConfigureAwait(false);
        }
    }
}

internal sealed class WorkerMarkdownPinnedHttpsTransport : IWorkerMarkdownRemoteTransport
{
    public async Task<WorkerMarkdownRemoteResponse> GetAsync(
        Uri uri, IPAddress pinnedAddress, TimeSpan connectTimeout, CancellationToken cancellationToken)
    {
        // Redirects, decompression, credentials, cookies and the proxy are all turned off. A 3xx
        // response comes back as-is, with RedirectLocation for the caller to act on, and the body
        // bytes arrive undecoded.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = connectTimeout,
            Credentials = null,
            PreAuthenticate = false,
            UseCookies = false,
            UseProxy = false,
            SslOptions = CreateSslOptions(),
            ConnectCallback = async (_, token) =>
            {
                // The socket ignores the address the URI's host would resolve to and always
                // connects to pinnedAddress on port 443.
                var socket = new Socket(pinnedAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
                {
                    NoDelay = true
                };
                try
                {
                    await socket.ConnectAsync(new IPEndPoint(pinnedAddress, 443), token).ConfigureAwait(false);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    // The socket is disposed here only on failure; on success the NetworkStream
                    // owns it.
                    socket.Dispose();
                    throw;
                }
            }
        };
        // There is no overall timeout, so past connectTimeout only cancellationToken bounds the
        // exchange.
        var client = new HttpClient(handler, disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };
        // Requires HTTP/1.1 exactly, with no fallback to another version.
        var request = new HttpRequestMessage(HttpMethod.Get, uri)
        {
            Version = HttpVersion.Version11,
            VersionPolicy = HttpVersionPolicy.RequestVersionExact
        };
        try
        {
            // Returns once the headers arrive, leaving the body unread on the connection until the
            // caller consumes Content.
            var response = await client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            var content = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // From here the wrapper owns the response, request and client, and they are released
            // only through its DisposeAsync.
            return new WorkerMarkdownRemoteResponse(
                response.StatusCode, response.Headers.Location,
                response.Content.Headers.ContentType?.MediaType,
                response.Content.Headers.ContentLength, content,
                () =>
                {
                    response.Dispose();
                    request.Dispose();
                    client.Dispose();
                    return ValueTask.CompletedTask;
                });
        }
        catch
        {
            // Nothing reaches the caller on failure, so the request and client are released here;
            // disposing the client also disposes the handler.
            request.Dispose();
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Limits TLS to 1.2 and 1.3 and turns off revocation checks and certificate downloads during
    /// chain building.
    /// </summary>
    internal static SslClientAuthenticationOptions CreateSslOptions()
    {
        return new SslClientAuthenticationOptions
        {
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            CertificateChainPolicy = new X509ChainPolicy
            {
                RevocationMode = X509RevocationMode.NoCheck,
                DisableCertificateDownloads = true
            }
        };
    }
}
