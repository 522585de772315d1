/*
 * Fetches the official VRM model catalogue and short-lived read URLs from the backend over one
 * shared HttpClient, and downloads thumbnail images with a size cap. The catalogue and read-URL
 * calls attach an optional bearer token and turn any non-success response into a
 * DesktopVrmModelException whose message carries the response body or the status. The thumbnail
 * download never throws for a bad URL, a failed status or an oversized body; it returns null
 * instead. The client owns its HttpClient, and Dispose releases it.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Taldevan.Desktop.Features.Vrm.Models;
using Taldevan.Desktop.Features.Updates.Services;

namespace Taldevan.Desktop.Features.Vrm.Services;

public sealed class DesktopVrmModelClient : IDisposable
{
    public DesktopVrmModelClient(Uri backendBaseUri)
        : this(backendBaseUri, handler: null)
    {
    }

    public DesktopVrmModelClient(Uri backendBaseUri, HttpMessageHandler? handler)
    {
        _httpClient = DesktopBackendHttpClient.Create(backendBaseUri, handler);
        _httpClient.BaseAddress = NormalizeBackendBaseUri(backendBaseUri);
        _httpClient.Timeout = TimeSpan.FromMinutes(5);
    }

    public async Task<IReadOnlyList<OfficialVrmModel>> ListAsync(
        string? accessToken,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/vrm-models");
        SetOptionalBearerToken(request, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "公式VRMモデル一覧の取得に失敗しました", cancellationToken)
            .ConfigureAwait(false);
        // A JSON body of null gives an empty list rather than null, so callers can enumerate the
        // result without a null check.
        return await response.Content.ReadFromJsonAsync<OfficialVrmModel[]>(JsonOptions, cancellationToken)
            .ConfigureAwait(false) ?? [];
    }

    public async Task<OfficialVrmModelReadUrl> CreateReadUrlAsync(
        string? accessToken,
        Guid modelId,
        CancellationToken cancellationToken)
    {
        // The "D" format writes the id as 36 characters with hyphens, for example
        // 00000000-0000-0000-0000-000000000000.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/vrm-models/{modelId:D}/read-url");
        SetOptionalBearerToken(request, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "公式VRMモデルの読み取りURL取得に失敗しました", cancellationToken)
            .ConfigureAwait(false);
        // A null deserialization result throws here, so callers always receive a read URL object.
        return await response.Content.ReadFromJsonAsync<OfficialVrmModelReadUrl>(JsonOptions, cancellationToken)
            .ConfigureAwait(false) ?? throw new DesktopVrmModelException("公式VRMモデル読み取りURLレスポンスが空です。");
    }

    /// <summary>
    /// Only absolute http or https addresses are fetched; anything else, including relative paths,
    /// returns null before any request is sent.
    /// </summary>
    public async Task<byte[]?> DownloadThumbnailAsync(string url, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return null;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // ResponseHeadersRead lets the declared Content-Length be checked before the body is
        // buffered.
        using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken)
            .ConfigureAwait(false);
        // When the server sends no Content-Length, this check is skipped and only the streaming
        // limit below bounds the size.
        if (!response.IsSuccessStatusCode
            || response.Content.Headers.ContentLength is > MaxThumbnailBytes)
        {
            return null;
        }

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var destination = new MemoryStream();
        var buffer = new byte[32 * 1024];
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            // The limit is checked before each write, so a body of exactly 8,388,608 bytes is
            // kept, but the chunk that would pass that total makes the method return null.
            if (destination.Length + read > MaxThumbnailBytes)
            {
                return null;
            }
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }

        // An empty body also yields null, so a non-null result always holds at least one byte.
        return destination.Length == 0 ? null : destination.ToArray();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _httpClient.Dispose();
    }

    private static Uri NormalizeBackendBaseUri(Uri uri)
        => uri.AbsolutePath == "/"
            ? uri
            : new Uri($"{uri.Scheme}://{uri.Authority}/");

    private static void SetOptionalBearerToken(HttpRequestMessage request, string? accessToken)
    {
        // A null, empty or whitespace token sends the request with no Authorization header.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
    }

    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response,
        string message,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // When the error body is blank, the detail falls back to the numeric status and reason
        // phrase, for example "404 Not Found".
        var detail = string.IsNullOrWhiteSpace(body)
            ? $"{(int)response.StatusCode} {response.ReasonPhrase}"
            : body;
        throw new DesktopVrmModelException($"{message}: {detail}");
    }

    private readonly HttpClient _httpClient;
    private bool _disposed;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// 8 MiB, that is 8,388,608 bytes.
    /// </summary>
    private const long MaxThumbnailBytes = 8L * 1024 * 1024;
}

public sealed class DesktopVrmModelException : Exception
{
    public DesktopVrmModelException(string message) : base(message)
    {
    }

    public DesktopVrmModelException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
