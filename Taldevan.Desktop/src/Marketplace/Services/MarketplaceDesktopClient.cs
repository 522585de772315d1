/*
 * Typed HTTP client for the marketplace library API. Each public method checks its arguments
 * locally and builds a Bearer-authenticated request with CreateApiRequest. It sends the request
 * through SendAsync, which turns a non-success status into MarketplaceDesktopApiException and
 * strictly parses a JSON body. The parsed result then goes through a MarketplaceDesktopContract
 * check inside ValidateResponse, which maps null-related failures to
 * MarketplaceDesktopContractException. The injected TimeProvider supplies "now" both for the
 * read-URL contract check and for retry-delay calculation. The client owns its HttpClient and
 * disposes it once.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.Marketplace.Models;
using Taldevan.Desktop.Features.Updates.Services;

namespace Taldevan.Desktop.Features.Marketplace.Services;

public sealed class MarketplaceDesktopClient : IMarketplaceDesktopClient
{
    /// <summary>
    /// These are Web defaults (camelCase) with case-sensitive matching. An unknown property or a
    /// missing required constructor parameter makes deserialization throw JsonException, which
    /// SendAsync reports as a contract exception. Metadata properties may appear anywhere in an
    /// object.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        AllowOutOfOrderMetadataProperties = true,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true
    };

    private readonly HttpClient _httpClient;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Makes Dispose idempotent.
    /// </summary>
    private bool _disposed;

    public MarketplaceDesktopClient(Uri backendBaseUri)
        : this(backendBaseUri, handler: null)
    {
    }

    public MarketplaceDesktopClient(
        Uri backendBaseUri,
        HttpMessageHandler? handler,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(backendBaseUri);
        _httpClient = DesktopBackendHttpClient.Create(backendBaseUri, handler);
        // Authenticated asset bytes must use exactly the same authority as the token call.
        _httpClient.BaseAddress = TaldevanAuthOptions.NormalizeBackendBaseUri(backendBaseUri);
        // Because SendAsync buffers the whole response, this limit covers both the headers and
        // reading the body.
        _httpClient.Timeout = TimeSpan.FromSeconds(30);
        // Callers may supply a clock; otherwise the system clock is used.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<MarketplaceDesktopLibraryProductListResponse> ListProductsAsync(
        string accessToken,
        string? cursor = null,
        int limit = 50,
        CancellationToken cancellationToken = default)
    {
        // limit must be 1 through 100, otherwise the method throws before any request is built.
        if (limit is < 1 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(limit), "limitは1から100の範囲で指定してください。");
        }

        // A null cursor passes this check. A whitespace-only cursor also passes but is left out of
        // the query below.
        if (cursor?.Length > 2048)
        {
            throw new ArgumentException("cursorが長すぎます。", nameof(cursor));
        }

        List<string> queryParts = new()
        {
            $"limit={limit.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
        };
        if (!string.IsNullOrWhiteSpace(cursor))
        {
            // The cursor is escaped and placed before limit. For example, cursor "a b" with limit
            // 50 gives "cursor=a%20b&limit=50".
            queryParts.Insert(0, $"cursor={Uri.EscapeDataString(cursor)}");
        }

        using HttpRequestMessage request = CreateApiRequest(
            HttpMethod.Get,
            $"api/marketplace/library/products?{string.Join("&", queryParts)}",
            accessToken);
        MarketplaceDesktopLibraryProductListResponse response = await SendAsync<MarketplaceDesktopLibraryProductListResponse>(
            request,
            "購入済みアイテムの取得に失敗しました。",
            cancellationToken).ConfigureAwait(false);
        // The contract check runs only after deserialization has succeeded.
        ValidateResponse(() => MarketplaceDesktopContract.Validate(response));
        return response;
    }

    public async Task<MarketplaceLibraryDetailsResponse> GetDetailsAsync(
        string accessToken,
        Guid productId,
        CancellationToken cancellationToken = default)
    {
        RequireId(productId, nameof(productId));
        using HttpRequestMessage request = CreateApiRequest(
            HttpMethod.Get,
            $"api/marketplace/library/{productId:D}",
            accessToken);
        MarketplaceLibraryDetailsResponse response = await SendAsync<MarketplaceLibraryDetailsResponse>(
            request,
            "アイテム詳細の取得に失敗しました。",
            cancellationToken).ConfigureAwait(false);
        // The requested productId is also handed to the contract check.
        ValidateResponse(() => MarketplaceDesktopContract.Validate(response, productId));
        return response;
    }

    public async Task<MarketplaceDesktopProductReleasesResponse> ListReleasesAsync(
        string accessToken,
        Guid productId,
        CancellationToken cancellationToken = default)
    {
        RequireId(productId, nameof(productId));
        using HttpRequestMessage request = CreateApiRequest(
            HttpMethod.Get,
            $"api/marketplace/library/products/{productId:D}/releases",
            accessToken);
        MarketplaceDesktopProductReleasesResponse response = await SendAsync<MarketplaceDesktopProductReleasesResponse>(
            request,
            "バージョン一覧の取得に失敗しました。",
            cancellationToken).ConfigureAwait(false);
        ValidateResponse(() => MarketplaceDesktopContract.Validate(response, productId));
        return response;
    }

    public async Task<MarketplaceDesktopReleaseManifestResponse> GetManifestAsync(
        string accessToken,
        Guid productId,
        Guid releaseId,
        CancellationToken cancellationToken = default)
    {
        RequireId(productId, nameof(productId));
        RequireId(releaseId, nameof(releaseId));
        using HttpRequestMessage request = CreateApiRequest(
            HttpMethod.Get,
            $"api/marketplace/library/products/{productId:D}/releases/{releaseId:D}/manifest",
            accessToken);
        MarketplaceDesktopReleaseManifestResponse response = await SendAsync<MarketplaceDesktopReleaseManifestResponse>(
            request,
            "ダウンロード情報の取得に失敗しました。",
            cancellationToken).ConfigureAwait(false);
        ValidateResponse(() => MarketplaceDesktopContract.Validate(response, productId, releaseId));
        return response;
    }

    public async Task<MarketplaceDesktopReadUrlResponse> CreateReadUrlAsync(
        string accessToken,
        Guid releaseId,
        Guid itemId,
        string expectedManifestSha256Hex,
        string expectedItemChecksumSha256Hex,
        CancellationToken cancellationToken = default)
    {
        RequireId(releaseId, nameof(releaseId));
        RequireId(itemId, nameof(itemId));
        // Both hashes must pass MarketplaceDesktopContract.IsSha256 before any request is made.
        RequireSha256(expectedManifestSha256Hex, nameof(expectedManifestSha256Hex));
        RequireSha256(expectedItemChecksumSha256Hex, nameof(expectedItemChecksumSha256Hex));
        using HttpRequestMessage request = CreateApiRequest(
            HttpMethod.Post,
            $"api/marketplace/library/releases/{releaseId:D}/items/{itemId:D}/read-url",
            accessToken);
        // The request body is serialized with the same strict options used for responses.
        request.Content = JsonContent.Create(new MarketplaceDesktopReadUrlRequest(
            expectedManifestSha256Hex,
            expectedItemChecksumSha256Hex), options: JsonOptions);
        MarketplaceDesktopReadUrlResponse response = await SendAsync<MarketplaceDesktopReadUrlResponse>(
            request,
            "ダウンロードURLの取得に失敗しました。",
            cancellationToken).ConfigureAwait(false);
        // The response is checked against the requested IDs, the expected item checksum and the
        // current time from _timeProvider. The manifest hash is not part of this check.
        ValidateResponse(() => MarketplaceDesktopContract.Validate(
            response,
            releaseId,
            itemId,
            expectedItemChecksumSha256Hex,
            _timeProvider.GetUtcNow()));
        return response;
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

    private async Task<T> SendAsync<T>(
        HttpRequestMessage request,
        string failureMessage,
        CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // ThrowApiExceptionAsync always throws, so an error status never reaches the parsing
        // below.
        if (!response.IsSuccessStatusCode)
        {
            await ThrowApiExceptionAsync(response, failureMessage, cancellationToken).ConfigureAwait(false);
        }

        // A successful response that is not JSON, for example text/html, fails here without its
        // body being read.
        if (!IsJsonContent(response.Content.Headers.ContentType))
        {
            throw new MarketplaceDesktopContractException("Marketplace APIの応答形式が不正です。");
        }

        try
        {
            T? value = await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false);
            // A JSON literal null deserializes to null and is reported as an empty response.
            return value ?? throw new MarketplaceDesktopContractException("Marketplace APIの応答が空です。");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            throw new MarketplaceDesktopContractException("Marketplace APIの応答を安全に読み取れませんでした。", ex);
        }
    }

    private async Task ThrowApiExceptionAsync(
        HttpResponseMessage response,
        string failureMessage,
        CancellationToken cancellationToken)
    {
        MarketplaceErrorResponse? payload = null;
        // The error body is used only if it is JSON, parses, and has both Error and Message.
        // Otherwise payload stays null and the exception carries only the status and headers.
        if (IsJsonContent(response.Content.Headers.ContentType))
        {
            try
            {
                payload = await response.Content
                    .ReadFromJsonAsync<MarketplaceErrorResponse>(JsonOptions, cancellationToken)
                    .ConfigureAwait(false);
                if (payload is not null && (string.IsNullOrWhiteSpace(payload.Error) || string.IsNullOrWhiteSpace(payload.Message)))
                {
                    payload = null;
                }
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
                payload = null;
            }
        }

        // When no usable payload supplies Retryable, only 429 and 503 are treated as retryable.
        TimeSpan? retryAfter = ResolveRetryAfter(response.Headers.RetryAfter, payload?.ResetAt);
        throw new MarketplaceDesktopApiException(
            failureMessage,
            response.StatusCode,
            payload?.Error,
            payload?.Message,
            payload?.Retryable ?? response.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable,
            retryAfter,
            payload?.TraceId);
    }

    private TimeSpan? ResolveRetryAfter(RetryConditionHeaderValue? retryAfter, DateTimeOffset? resetAt)
    {
        // A Retry-After delta takes precedence and a negative value is clamped to zero.
        if (retryAfter?.Delta is { } delta)
        {
            return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;
        }

        // Otherwise the header date is used, then the payload's ResetAt. For example, a reset 90
        // seconds ahead gives 90s, a time already past gives zero, and no information gives null.
        DateTimeOffset? when = retryAfter?.Date ?? resetAt;
        if (when is null)
        {
            return null;
        }

        TimeSpan value = when.Value - _timeProvider.GetUtcNow();
        return value < TimeSpan.Zero ? TimeSpan.Zero : value;
    }

    private static HttpRequestMessage CreateApiRequest(HttpMethod method, string path, string accessToken)
    {
        // A blank token throws an authentication exception before any network call. The path is
        // relative to the client's BaseAddress.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new MarketplaceDesktopAuthenticationException("ログインしてからマーケットを開いてください。");
        }

        return new HttpRequestMessage(method, path)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) }
        };
    }

    private static void RequireId(Guid value, string name)
    {
        if (value == Guid.Empty)
        {
            throw new ArgumentException("IDを指定してください。", name);
        }
    }

    private static void RequireSha256(string value, string name)
    {
        if (!MarketplaceDesktopContract.IsSha256(value))
        {
            throw new ArgumentException("SHA-256は小文字64桁の16進数で指定してください。", name);
        }
    }

    /// <summary>
    /// Matches application/json and any +json type such as application/problem+json, ignoring case.
    /// A missing Content-Type header yields false.
    /// </summary>
    private static bool IsJsonContent(MediaTypeHeaderValue? contentType)
    {
        string? mediaType = contentType?.MediaType;
        return string.Equals(mediaType, "application/json", StringComparison.OrdinalIgnoreCase) ||
            mediaType?.EndsWith("+json", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Contract exceptions pass through unchanged. A null reference or argument-null failure from
    /// the check becomes a contract exception, and any other exception propagates as is.
    /// </summary>
    private static void ValidateResponse(Action validation)
    {
        try
        {
            validation();
        }
        catch (MarketplaceDesktopContractException)
        {
            throw;
        }
        catch (Exception ex) when (ex is NullReferenceException or ArgumentNullException)
        {
            throw new MarketplaceDesktopContractException("Marketplace APIの応答にnullを許可しない項目があります。", ex);
        }
    }
}

public sealed class MarketplaceDesktopAuthenticationException(string message)
    : InvalidOperationException(message);

public sealed class MarketplaceDesktopContractException
    : InvalidOperationException
{
    public MarketplaceDesktopContractException(string message)
        : base(message)
    {
    }

    public MarketplaceDesktopContractException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public sealed class MarketplaceDesktopApiException : InvalidOperationException
{
    public MarketplaceDesktopApiException(
        string message,
        HttpStatusCode statusCode,
        string? errorCode,
        string? detail,
        bool retryable,
        TimeSpan? retryAfter,
        string? traceId)
        : base(string.IsNullOrWhiteSpace(detail) ? message : $"{message} {detail}")
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
        Detail = detail;
        Retryable = retryable;
        RetryAfter = retryAfter;
        TraceId = traceId;
    }

    public HttpStatusCode StatusCode { get; }
    public string? ErrorCode { get; }
    public string? Detail { get; }
    public bool Retryable { get; }
    public TimeSpan? RetryAfter { get; }
    public string? TraceId { get; }
}
