/*
 * Wraps the backend's motion and motion-set HTTP API for the desktop app, sending every call
 * through one HttpClient rooted at the backend's host. Most methods follow the same sequence:
 * build a relative path, attach a bearer token, send, turn a failed status into a typed exception
 * through EnsureSuccessAsync, then deserialize the JSON body and treat a null body as an error or
 * an empty result. Uploading a VRMA file takes three calls in order: CreateUploadTargetAsync
 * obtains a target, UploadMotionAsync PUTs the file bytes to it, and CreateMotionAsync registers
 * the motion. Motion-set responses go through mapping helpers that fill in counts and the origin
 * when the server leaves them empty or unsupported.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Updates.Services;
using Taldevan.Shared.BackendDesktop.Motions;

namespace Taldevan.Desktop.Features.Motion.Services;

public sealed class DesktopMotionCatalogClient : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names when writing and case-insensitive matching when
    /// reading, so both request records and response DTOs map to the API's camelCase JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Equals 64 × 1024 × 1024 bytes. The size check in UploadMotionAsync compares against the
    /// server-supplied target.MaxBytes, not this constant.
    /// </summary>
    public const long MaxVrmaBytes = 67_108_864;
    private readonly HttpClient _httpClient;
    private bool _disposed;

    public DesktopMotionCatalogClient(Uri backendBaseUri)
        : this(backendBaseUri, null)
    {
    }

    /// <summary>
    /// A non-null handler is passed to the shared factory, which lets callers put an in-memory
    /// handler in place of the network.
    /// </summary>
    public DesktopMotionCatalogClient(Uri backendBaseUri, HttpMessageHandler? handler)
    {
        _httpClient = DesktopBackendHttpClient.Create(backendBaseUri, handler, null);
        // Sets the root of the backend as BaseAddress before any request is sent, because
        // HttpClient does not allow BaseAddress to change after its first request. Relative paths
        // such as "api/motions" then resolve against the host root even when the configured URI
        // carried a path.
        _httpClient.BaseAddress = NormalizeBackendBaseUri(backendBaseUri);
        // A single five-minute timeout covers every call on this client, including large file
        // uploads in UploadMotionAsync.
        _httpClient.Timeout = TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// Uses the optional token, so listing works without a login. A JSON null body yields an empty
    /// page with no cursor instead of an exception.
    /// </summary>
    public async Task<DesktopMotionListPage> ListMotionsAsync(
        string accessToken,
        string scope = "official",
        string? motionKey = null,
        string? search = null,
        string? cursor = null,
        int? limit = null,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, BuildMotionsListPath(scope, motionKey, search, cursor, limit));
        SetBearerToken(request, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "モーション一覧の取得に失敗しました", cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<DesktopMotionListPage>(JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? new DesktopMotionListPage([], null);
    }

    /// <summary>
    /// Same as the overload below, with no checksum sent.
    /// </summary>
    public async Task<MotionUploadTarget> CreateUploadTargetAsync(
        string accessToken,
        string fileName,
        string contentType,
        long contentLength,
        CancellationToken cancellationToken)
    {
        return await CreateUploadTargetAsync(
                accessToken,
                fileName,
                contentType,
                contentLength,
                null,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Requires a login: a blank token throws before anything is sent. The returned target supplies
    /// the URL, content type, headers and byte limit that UploadMotionAsync needs.
    /// </summary>
    public async Task<MotionUploadTarget> CreateUploadTargetAsync(
        string accessToken,
        string fileName,
        string contentType,
        long contentLength,
        string? checksumSha256,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/motions/upload-target")
        {
            Content = JsonContent.Create(
                new CreateMotionUploadTargetApiRequest(fileName, contentType, contentLength, checksumSha256),
                options: JsonOptions)
        };
        SetRequiredBearerToken(request, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "モーションアップロード先の取得に失敗しました", cancellationToken).ConfigureAwait(false);
        var target = await response.Content.ReadFromJsonAsync<MotionUploadTarget>(JsonOptions, cancellationToken).ConfigureAwait(false);
        return target ?? throw new DesktopMotionCatalogException("モーションアップロード先レスポンスが空です。");
    }

    /// <summary>
    /// No bearer token is attached here, so the only extra headers are the ones the target
    /// supplies. The request goes to target.UploadUrl; when that URL is absolute it bypasses
    /// BaseAddress.
    /// </summary>
    public async Task UploadMotionAsync(MotionUploadTarget target, string vrmaPath, CancellationToken cancellationToken)
    {
        if (!File.Exists(vrmaPath))
        {
            throw new FileNotFoundException("アップロードするVRMAファイルが見つかりません。", vrmaPath);
        }
        var fileInfo = new FileInfo(vrmaPath);
        // Rejects an oversized file before it is opened. For example, with a MaxBytes of
        // 10,485,760, an 11 MB file throws with the limit formatted as "10MB".
        if (fileInfo.Length > target.MaxBytes)
        {
            throw new DesktopMotionCatalogException($"VRMAファイルは {FormatBytes(target.MaxBytes)} 以下にしてください。");
        }

        await using var stream = File.OpenRead(vrmaPath);
        using var content = new StreamContent(stream);
        content.Headers.ContentType = new MediaTypeHeaderValue(target.ContentType);
        // Setting the length from FileInfo sends a fixed Content-Length header instead of chunked
        // transfer, which direct-to-storage upload URLs commonly require. If the file changes size
        // between the check and the read, the declared length no longer matches the body.
        content.Headers.ContentLength = fileInfo.Length;
        using var request = new HttpRequestMessage(HttpMethod.Put, target.UploadUrl) { Content = content };
        ApplyUploadHeaders(request, target.UploadHeaders);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "VRMAファイルのアップロードに失敗しました", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Call this only after the file upload has succeeded. createRequest is serialized as-is with
    /// no null check here, unlike the motion-set create and update methods.
    /// </summary>
    public async Task<DesktopMotion> CreateMotionAsync(string accessToken, MotionCreateRequest createRequest, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/motions")
        {
            Content = JsonContent.Create(createRequest, options: JsonOptions)
        };
        SetRequiredBearerToken(request, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "モーションの登録に失敗しました", cancellationToken).ConfigureAwait(false);
        var motion = await response.Content.ReadFromJsonAsync<DesktopMotion>(JsonOptions, cancellationToken).ConfigureAwait(false);
        return motion ?? throw new DesktopMotionCatalogException("モーション登録レスポンスが空です。");
    }

    /// <summary>
    /// Fetching the read URL, like listing, sends the token only when one is present.
    /// </summary>
    public async Task<MotionReadUrl> CreateReadUrlAsync(string accessToken, Guid motionId, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/motions/{motionId:D}/read-url");
        SetBearerToken(request, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "モーション読み取りURLの取得に失敗しました", cancellationToken).ConfigureAwait(false);
        var readUrl = await response.Content.ReadFromJsonAsync<MotionReadUrl>(JsonOptions, cancellationToken).ConfigureAwait(false);
        return readUrl ?? throw new DesktopMotionCatalogException("モーション読み取りURLレスポンスが空です。");
    }

    /// <summary>
    /// Uses PATCH, whereas motion sets are updated with PUT in UpdateMotionSetAsync.
    /// </summary>
    public async Task<DesktopMotion> UpdateMotionAsync(
        string accessToken,
        Guid motionId,
        MotionUpdateRequest updateRequest,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Patch, $"api/motions/{motionId:D}")
        {
            Content = JsonContent.Create(updateRequest, options: JsonOptions)
        };
        SetRequiredBearerToken(request, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "モーションの更新に失敗しました", cancellationToken).ConfigureAwait(false);
        var motion = await response.Content.ReadFromJsonAsync<DesktopMotion>(JsonOptions, cancellationToken).ConfigureAwait(false);
        return motion ?? throw new DesktopMotionCatalogException("モーション更新レスポンスが空です。");
    }

    public async Task DeleteMotionAsync(string accessToken, Guid motionId, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"api/motions/{motionId:D}");
        SetRequiredBearerToken(request, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "モーションの削除に失敗しました", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A null JSON body becomes an empty list. Each summary is mapped through ToDesktopMotionSet,
    /// so origin values are normalized.
    /// </summary>
    public async Task<IReadOnlyList<DesktopMotionSet>> ListMotionSetsAsync(
        string accessToken,
        string scope = "official",
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, BuildMotionSetsListPath(scope));
        SetBearerToken(request, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "モーションセット一覧の取得に失敗しました", cancellationToken).ConfigureAwait(false);
        var list = await response.Content.ReadFromJsonAsync<MotionSetSummaryResponse[]>(JsonOptions, cancellationToken).ConfigureAwait(false) ?? [];
        return list.Select(ToDesktopMotionSet).ToArray();
    }

    /// <summary>
    /// The response is passed through ToDesktopMotionSetDetails, which can replace zero counts with
    /// values computed from the items.
    /// </summary>
    public async Task<DesktopMotionSetDetails> GetMotionSetAsync(
        string accessToken,
        Guid motionSetId,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/motion-sets/{motionSetId:D}");
        SetBearerToken(request, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "モーションセット詳細の取得に失敗しました", cancellationToken).ConfigureAwait(false);
        var dto = await response.Content.ReadFromJsonAsync<MotionSetDetailsResponse>(JsonOptions, cancellationToken).ConfigureAwait(false);
        return ToDesktopMotionSetDetails(dto ?? throw new DesktopMotionCatalogException("モーションセット詳細レスポンスが空です。"));
    }

    public async Task<DesktopMotionSetDetails> CreateMotionSetAsync(
        string accessToken,
        CreateMotionSetRequest createRequest,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(createRequest);
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/motion-sets")
        {
            Content = JsonContent.Create(createRequest, options: JsonOptions)
        };
        SetRequiredBearerToken(request, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "モーションセットの作成に失敗しました", cancellationToken).ConfigureAwait(false);
        var dto = await response.Content.ReadFromJsonAsync<MotionSetDetailsResponse>(JsonOptions, cancellationToken).ConfigureAwait(false);
        return ToDesktopMotionSetDetails(dto ?? throw new DesktopMotionCatalogException("モーションセット作成レスポンスが空です。"));
    }

    /// <summary>
    /// The server can reply 409 with code motion_set_revision_conflict, which EnsureSuccessAsync
    /// raises as DesktopMotionSetRevisionConflictException so callers can reload and retry.
    /// </summary>
    public async Task<DesktopMotionSetDetails> UpdateMotionSetAsync(
        string accessToken,
        Guid motionSetId,
        UpdateMotionSetRequest updateRequest,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(updateRequest);
        using var request = new HttpRequestMessage(HttpMethod.Put, $"api/motion-sets/{motionSetId:D}")
        {
            Content = JsonContent.Create(updateRequest, options: JsonOptions)
        };
        SetRequiredBearerToken(request, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "モーションセットの更新に失敗しました", cancellationToken).ConfigureAwait(false);
        var dto = await response.Content.ReadFromJsonAsync<MotionSetDetailsResponse>(JsonOptions, cancellationToken).ConfigureAwait(false);
        return ToDesktopMotionSetDetails(dto ?? throw new DesktopMotionCatalogException("モーションセット更新レスポンスが空です。"));
    }

    public async Task DeleteMotionSetAsync(
        string accessToken,
        Guid motionSetId,
        long expectedRevision,
        CancellationToken cancellationToken)
    {
        // The revision is formatted with the invariant culture so the query value is always plain
        // ASCII digits. A stale value makes the server's 409 surface as a revision conflict.
        var uri = $"api/motion-sets/{motionSetId:D}?expectedRevision={expectedRevision.ToString(CultureInfo.InvariantCulture)}";
        using var request = new HttpRequestMessage(HttpMethod.Delete, uri);
        SetRequiredBearerToken(request, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "モーションセットの削除に失敗しました", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Safe to call more than once: the flag makes later calls return without disposing the
    /// HttpClient again.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _httpClient.Dispose();
    }

    /// <summary>
    /// Parameters are added in a fixed order, and blank strings are dropped by AddQuery. For
    /// example, scope "official" with limit 20 gives "api/motions?scope=official&amp;limit=20".
    /// </summary>
    private static string BuildMotionsListPath(
        string scope,
        string? motionKey,
        string? search,
        string? cursor,
        int? limit)
    {
        var query = new List<string>();
        AddQuery(query, "scope", scope);
        AddQuery(query, "motionKey", motionKey);
        AddQuery(query, "search", search);
        AddQuery(query, "cursor", cursor);
        // limit is skipped only when null, so 0 or a negative value is still sent to the server.
        if (limit is not null)
        {
            AddQuery(query, "limit", limit.Value.ToString(CultureInfo.InvariantCulture));
        }

        return BuildPath("api/motions", query);
    }

    private static string BuildMotionSetsListPath(string scope)
    {
        var query = new List<string>();
        AddQuery(query, "scope", scope);
        return BuildPath("api/motion-sets", query);
    }

    private static string BuildPath(string path, IReadOnlyList<string> query)
    {
        // An empty query list returns the bare path, so no trailing "?" is produced, for instance
        // when scope is blank.
        return query.Count == 0 ? path : $"{path}?{string.Join("&", query)}";
    }

    /// <summary>
    /// Null, empty or whitespace values are skipped. Both key and value are percent-encoded, so a
    /// search such as "a&amp;b c" becomes "search=a%26b%20c" and cannot split the query string.
    /// </summary>
    private static void AddQuery(List<string> query, string key, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }
        query.Add(Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value));
    }

    private static Uri NormalizeBackendBaseUri(Uri uri)
    {
        return uri.AbsolutePath == "/"
            ? uri
            : new Uri(uri.Scheme + "://" + uri.Authority + "/");
    }

    /// <summary>
    /// Leaves the Authorization header off entirely when the token is blank, so the request is sent
    /// anonymously.
    /// </summary>
    private static void SetBearerToken(HttpRequestMessage request, string accessToken)
    {
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
    }

    /// <summary>
    /// Used by every mutating call: a blank token throws a catalog exception before the request is
    /// built into a send.
    /// </summary>
    private static void SetRequiredBearerToken(HttpRequestMessage request, string accessToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new DesktopMotionCatalogException("ログインしてからモーション操作を行ってください。");
        }
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    /// <summary>
    /// Reads the body only on failure. The detail comes from the parsed error, or falls back to the
    /// status code and reason, such as "404 Not Found". Status codes without a dedicated branch,
    /// including 5xx, end in the base DesktopMotionCatalogException.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string message, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var errorResponse = ParseApiError(responseBody);
        var detail = errorResponse.Detail;
        if (string.IsNullOrWhiteSpace(detail))
        {
            detail = $"{(int)response.StatusCode} {response.ReasonPhrase}";
        }
        // This branch must come before the generic 409 check. If the order were reversed, revision
        // conflicts would surface as plain conflict exceptions.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict &&
            string.Equals(errorResponse.Code, "motion_set_revision_conflict", StringComparison.Ordinal))
        {
            throw new DesktopMotionSetRevisionConflictException(message, detail);
        }
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            throw new DesktopMotionCatalogConflictException(message, errorResponse.Code, detail);
        }
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            throw new DesktopMotionCatalogAuthenticationException(message, errorResponse.Code, detail);
        }
        if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            throw new DesktopMotionCatalogAccessDeniedException(message, errorResponse.Code, detail);
        }
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            throw new DesktopMotionCatalogNotFoundException(message, errorResponse.Code, detail);
        }
        // Both 400 and 422 map to the validation exception, which is the only one here that also
        // carries the status code.
        if (response.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.UnprocessableEntity)
        {
            throw new DesktopMotionCatalogValidationException(message, response.StatusCode, errorResponse.Code, detail);
        }
        throw new DesktopMotionCatalogException(message, response.StatusCode, detail, errorResponse.Code);
    }

    private static DesktopMotionSet ToDesktopMotionSet(MotionSetSummaryResponse response) =>
        new(
            response.Id,
            response.OwnerUserId,
            response.Visibility,
            response.Name,
            response.Description,
            response.ThumbnailUrl,
            response.Status,
            response.SortOrder,
            response.CreatedAt,
            response.UpdatedAt,
            NormalizeOrigin(response.Origin, response.OwnerUserId),
            response.Revision,
            response.ItemCount,
            response.CoveredStateCount,
            response.UnavailableItemCount);

    /// <summary>
    /// A missing item array is treated as empty. The unavailable count takes the larger of the
    /// server's figure and the number of items mapped as unavailable, so a server count of 1 with 3
    /// unavailable items yields 3.
    /// </summary>
    private static DesktopMotionSetDetails ToDesktopMotionSetDetails(MotionSetDetailsResponse response)
    {
        var items = (response.Items ?? []).Select(ToDesktopMotionSetItem).ToArray();
        var unavailableCount = Math.Max(response.UnavailableItemCount, items.Count(item => !item.IsAvailable));
        return new DesktopMotionSetDetails(
            response.Id,
            response.OwnerUserId,
            response.Visibility,
            response.Name,
            response.Description,
            response.ThumbnailUrl,
            response.Status,
            response.SortOrder,
            items,
            response.CreatedAt,
            response.UpdatedAt,
            NormalizeOrigin(response.Origin, response.OwnerUserId),
            response.Revision,
            response.ItemCount > 0 ? response.ItemCount : items.Length,
            response.CoveredStateCount > 0 ? response.CoveredStateCount : CountCoveredStates(items),
            unavailableCount);
    }

    private static DesktopMotionSetItem ToDesktopMotionSetItem(MotionSetItemResponse response)
    {
        // An item whose motion was removed or is hidden can arrive with a null Motion. That item
        // keeps its target key and reason but has no DesktopMotion.
        var motion = response.Motion is null ? null : ToDesktopMotion(response.Motion);
        // An item counts as available if the server says so, or if its motion is present and no
        // unavailable reason is given. A null motion with IsAvailable false stays unavailable.
        var isAvailable = response.IsAvailable || (motion is not null && string.IsNullOrWhiteSpace(response.UnavailableReason));
        return new DesktopMotionSetItem(
            response.Id,
            response.MotionSetId,
            response.MotionId,
            response.TargetMotionKey,
            response.FadeSeconds,
            response.SortOrder,
            motion,
            isAvailable,
            response.UnavailableReason);
    }

    private static DesktopMotion ToDesktopMotion(MotionSetMotionResponse response) =>
        new(
            response.Id,
            response.OwnerUserId,
            response.Visibility,
            response.Name,
            response.Description,
            response.MotionKey,
            response.ContentType,
            response.SizeBytes,
            response.DurationSeconds,
            response.Status,
            response.CreatedAt,
            response.UpdatedAt,
            response.GroundingOffsetMeters);

    /// <summary>
    /// Counts distinct target keys that AssignableMotionStateKeys accepts, compared
    /// case-sensitively. Items with supported keys A, A and B plus one unsupported key give 2.
    /// </summary>
    private static int CountCoveredStates(IEnumerable<DesktopMotionSetItem> items) =>
        items
            .Where(item => AssignableMotionStateKeys.IsSupported(item.TargetMotionKey))
            .Select(item => item.TargetMotionKey)
            .Distinct(StringComparer.Ordinal)
            .Count();

    /// <summary>
    /// An origin that MotionSetOriginValues does not recognize, including null, is replaced by a
    /// value derived from whether an owner user id exists.
    /// </summary>
    private static string NormalizeOrigin(string? origin, Guid? ownerUserId) =>
        MotionSetOriginValues.IsSupported(origin)
            ? origin!
            : MotionSetOriginValues.FromOwnerUserId(ownerUserId);

    /// <summary>
    /// Returns both fields null for a blank body, which lets EnsureSuccessAsync fall back to the
    /// status line. A body that is not valid JSON becomes the detail with no code.
    /// </summary>
    private static ParsedApiError ParseApiError(string responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return new ParsedApiError(null, null);
        }

        try
        {
            using var document = JsonDocument.Parse(responseBody);
            var root = document.RootElement;
            // The code is read from "error" first, then "code". The detail is read from "message",
            // then "detail", then "title". When none of these is a string, including a JSON array
            // root, the whole raw body becomes the detail.
            var code = ReadString(root, "error") ?? ReadString(root, "code");
            var detail = ReadString(root, "message") ?? ReadString(root, "detail") ?? ReadString(root, "title");
            return new ParsedApiError(code, detail ?? responseBody);
        }
        catch (JsonException)
        {
            return new ParsedApiError(null, responseBody);
        }
    }

    /// <summary>
    /// Returns null unless the element is an object and the property exists and is a JSON string.
    /// Numbers, booleans and nested objects therefore never become codes or details.
    /// </summary>
    private static string? ReadString(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    /// <summary>
    /// Values of at least 1 MiB are shown in MB and smaller ones in KB, with at most one decimal
    /// place. For example, 1,572,864 bytes shows as "1.5MB" and 512 bytes as "0.5KB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        return bytes >= 1024 * 1024
            ? $"{bytes / 1024d / 1024d:0.#}MB"
            : $"{bytes / 1024d:0.#}KB";
    }

    private static void ApplyUploadHeaders(HttpRequestMessage request, IReadOnlyDictionary<string, string>? uploadHeaders)
    {
        if (uploadHeaders is null)
        {
            return;
        }

        foreach (var header in uploadHeaders)
        {
            // Adding without validation keeps values such as storage signature headers exactly as
            // the server sent them. A header that belongs on the content, such as Content-Type,
            // cannot be added to the request headers, so TryAdd returns false and the header is
            // skipped.
            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
    }

    /// <summary>
    /// Serialized with the shared Web options, so its properties go out as fileName, contentType,
    /// contentLength and checksumSha256. A null checksum is written as JSON null.
    /// </summary>
    private sealed record CreateMotionUploadTargetApiRequest(
        string FileName,
        string ContentType,
        long ContentLength,
        string? ChecksumSha256);

    /// <summary>
    /// Either field can be null. Code is null whenever the body is blank, is not JSON, or has no
    /// string "error" or "code" property.
    /// </summary>
    private sealed record ParsedApiError(string? Code, string? Detail);
}
