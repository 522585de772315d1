/*
 * Wraps the backend's character and user-data asset endpoints over one HttpClient that this
 * instance owns: every backend call attaches a bearer token, sends a path relative to the host
 * root, and passes the response through EnsureSuccessAsync before reading JSON. Asset uploads take
 * two steps: CreateUploadTargetAsync sends the file's name, size, content type and SHA-256 to the
 * backend and receives a target, and UploadAssetAsync then PUTs the file bytes to that target's
 * URL with the target's own headers instead of the bearer token. Failures surface as
 * DesktopCharacterException carrying a Japanese user-facing message plus the server's detail.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Taldevan.Desktop.Features.Updates.Services;
using Taldevan.Shared.BackendDesktop.Characters;

namespace Taldevan.Desktop.Features.Characters.Services;

public sealed class DesktopCharacterClient : IDisposable
{
    public const long MaxPreviewBytes = 10_485_760L;
    public const long MaxVrmBytes = 268_435_456L;
    public const long MaxMotionBytes = 67_108_864L;
    public const string IdempotencyKeyHeaderName = "Idempotency-Key";

    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reads) are shared by every request body and
    /// response in this class.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private bool _disposed;

    public DesktopCharacterClient(Uri backendBaseUri)
        : this(backendBaseUri, null)
    {
    }

    /// <summary>
    /// The handler is handed to the shared factory, so tests can supply one to intercept requests.
    /// </summary>
    public DesktopCharacterClient(Uri backendBaseUri, HttpMessageHandler? handler)
    {
        _httpClient = DesktopBackendHttpClient.Create(backendBaseUri, handler, null);
        _httpClient.BaseAddress = NormalizeBackendBaseUri(backendBaseUri);
        // One timeout covers every call, including streamed asset uploads of large files.
        _httpClient.Timeout = TimeSpan.FromMinutes(5);
    }

    public async Task<IReadOnlyList<CharacterResponse>> ListAsync(string accessToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/characters");
        SetBearerToken(request, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "キャラクター一覧の取得に失敗しました", cancellationToken).ConfigureAwait(false);
        // A body of JSON null yields an empty list instead of null.
        return await response.Content.ReadFromJsonAsync<CharacterResponse[]>(JsonOptions, cancellationToken).ConfigureAwait(false) ?? [];
    }

    public async Task<CharacterResponse> GetAsync(string accessToken, Guid characterId, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/characters/{characterId:D}");
        SetBearerToken(request, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "キャラクター詳細の取得に失敗しました", cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<CharacterResponse>(JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new DesktopCharacterException("キャラクター詳細のレスポンスが空です。");
    }

    /// <summary>
    /// Unlike GetAsync, a 404 returns null so callers can treat a missing character as absent; any
    /// other non-success status still throws.
    /// </summary>
    public async Task<CharacterResponse?> TryGetAsync(string accessToken, Guid characterId, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/characters/{characterId:D}");
        SetBearerToken(request, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        await EnsureSuccessAsync(response, "キャラクター詳細の取得に失敗しました", cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<CharacterResponse>(JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new DesktopCharacterException("キャラクター詳細のレスポンスが空です。");
    }

    public Task<CharacterResponse> CreateAsync(
        string accessToken,
        CharacterUpsertRequest createRequest,
        CancellationToken cancellationToken)
        => CreateAsync(accessToken, createRequest, null, cancellationToken);

    /// <summary>
    /// When createOperationId is given, it is sent as the Idempotency-Key in "D" form (hyphenated,
    /// no braces), so a retry with the same id carries the same key; the overload without an id
    /// sends no such header.
    /// </summary>
    public async Task<CharacterResponse> CreateAsync(
        string accessToken,
        CharacterUpsertRequest createRequest,
        Guid? createOperationId,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/characters")
        {
            Content = JsonContent.Create(createRequest, options: JsonOptions),
        };
        SetBearerToken(request, accessToken);
        if (createOperationId.HasValue)
        {
            request.Headers.TryAddWithoutValidation(IdempotencyKeyHeaderName, createOperationId.Value.ToString("D"));
        }

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "キャラクターの作成に失敗しました", cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<CharacterResponse>(JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new DesktopCharacterException("キャラクター作成レスポンスが空です。");
    }

    public async Task<CharacterResponse> UpdateAsync(
        string accessToken,
        Guid characterId,
        CharacterUpsertRequest updateRequest,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, $"api/characters/{characterId:D}")
        {
            Content = JsonContent.Create(updateRequest, options: JsonOptions),
        };
        SetBearerToken(request, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "キャラクターの更新に失敗しました", cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<CharacterResponse>(JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new DesktopCharacterException("キャラクター更新レスポンスが空です。");
    }

    public async Task DeleteAsync(string accessToken, Guid characterId, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"api/characters/{characterId:D}");
        SetBearerToken(request, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "キャラクターの削除に失敗しました", cancellationToken).ConfigureAwait(false);
    }

    public async Task<UserDataAssetUploadTargetResponse> CreateUploadTargetAsync(
        string accessToken,
        string kind,
        string filePath,
        CancellationToken cancellationToken)
    {
        // Checked before hashing so a missing file gives FileNotFoundException rather than a
        // failure deep in the stream read.
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("アップロードするファイルが見つかりません。", filePath);
        }

        var fileInfo = new FileInfo(filePath);
        var contentType = ResolveContentType(kind, filePath);
        // The whole file is read once here only to compute the checksum; UploadAssetAsync opens it
        // again for the actual bytes.
        await using var checksumStream = File.OpenRead(filePath);
        // The SHA-256 digest is sent as standard Base64 (44 characters for 32 bytes), not hex.
        var checksumSha256 = Convert.ToBase64String(await SHA256.HashDataAsync(checksumStream, cancellationToken).ConfigureAwait(false));
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/user-data/assets/upload-target")
        {
            Content = JsonContent.Create(new CreateUserDataAssetUploadTargetRequest(
                kind,
                Path.GetFileName(filePath),
                contentType,
                fileInfo.Length,
                checksumSha256), options: JsonOptions),
        };
        SetBearerToken(request, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "キャラクターアセットのアップロード先取得に失敗しました", cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<UserDataAssetUploadTargetResponse>(JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new DesktopCharacterException("キャラクターアセットのアップロード先レスポンスが空です。");
    }

    /// <summary>
    /// No bearer token is set here: authorization for the PUT comes only from target.UploadHeaders.
    /// </summary>
    public async Task UploadAssetAsync(UserDataAssetUploadTargetResponse target, string filePath, CancellationToken cancellationToken)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("アップロードするファイルが見つかりません。", filePath);
        }

        var fileInfo = new FileInfo(filePath);
        // Size is compared against the limit the backend returned in the target, not against the
        // constants above; a file over it fails before any bytes are sent.
        if (fileInfo.Length > target.MaxBytes)
        {
            throw new DesktopCharacterException($"ファイルは {FormatBytes(target.MaxBytes)} 以下にしてください。");
        }

        await using var stream = File.OpenRead(filePath);
        using var content = new StreamContent(stream);
        content.Headers.ContentType = new MediaTypeHeaderValue(target.ContentType);
        // An explicit length makes the PUT send a Content-Length header instead of chunked
        // transfer.
        content.Headers.ContentLength = fileInfo.Length;
        using var request = new HttpRequestMessage(HttpMethod.Put, target.UploadUrl)
        {
            Content = content,
        };
        ApplyUploadHeaders(request, target.UploadHeaders);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "キャラクターアセットのアップロードに失敗しました", cancellationToken).ConfigureAwait(false);
    }

    public async Task<UserDataAssetReadUrlResponse> CreateReadUrlAsync(string accessToken, Guid assetId, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/user-data/assets/{assetId:D}/read-url");
        SetBearerToken(request, accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "キャラクターアセットの読み取りURL取得に失敗しました", cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<UserDataAssetReadUrlResponse>(JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new DesktopCharacterException("キャラクターアセット読み取りURLレスポンスが空です。");
    }

    /// <summary>
    /// Idempotent; other methods don't check the flag, so calls after disposal reach the disposed
    /// HttpClient, which throws ObjectDisposedException.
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
    /// Kind is matched case-insensitively. For a preview, only a .webp extension (any case) gives
    /// image/webp and every other extension falls back to image/png, so "face.jpg" is labeled
    /// image/png. VRM and motion files both map to model/gltf-binary, and unknown kinds map to
    /// application/octet-stream.
    /// </summary>
    private static string ResolveContentType(string kind, string filePath)
    {
        var extension = Path.GetExtension(filePath);
        return kind switch
        {
            var value when string.Equals(value, "characterPreview", StringComparison.OrdinalIgnoreCase)
                => extension.Equals(".webp", StringComparison.OrdinalIgnoreCase) ? "image/webp" : "image/png",
            var value when string.Equals(value, "characterVrm", StringComparison.OrdinalIgnoreCase)
                => "model/gltf-binary",
            var value when string.Equals(value, "characterMotion", StringComparison.OrdinalIgnoreCase)
                => "model/gltf-binary",
            _ => "application/octet-stream",
        };
    }

    /// <summary>
    /// A URI whose path is already "/" is kept as is; otherwise only scheme and authority survive,
    /// dropping any path, query and fragment.
    /// </summary>
    private static Uri NormalizeBackendBaseUri(Uri uri)
        => uri.AbsolutePath == "/"
            ? uri
            : new Uri(uri.Scheme + "://" + uri.Authority + "/");

    /// <summary>
    /// The token is checked before sending, so an empty or whitespace token throws without
    /// contacting the backend.
    /// </summary>
    private static void SetBearerToken(HttpRequestMessage request, string accessToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new DesktopCharacterException("ログインしてからキャラクター操作を行ってください。");
        }

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    /// <summary>
    /// The return value of TryAddWithoutValidation is ignored, so a header the request header
    /// collection won't accept is skipped without error.
    /// </summary>
    private static void ApplyUploadHeaders(HttpRequestMessage request, IReadOnlyDictionary<string, string>? uploadHeaders)
    {
        if (uploadHeaders is null)
        {
            return;
        }

        foreach (var header in uploadHeaders)
        {
            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
    }

    /// <summary>
    /// The response body becomes the error detail; when it is empty or whitespace, the status is
    /// used instead, e.g. "キャラクターの削除に失敗しました: 404 Not Found".
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string message, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var detail = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(detail))
        {
            detail = $"{(int)response.StatusCode} {response.ReasonPhrase}";
        }

        throw new DesktopCharacterException($"{message}: {detail}");
    }

    /// <summary>
    /// Values from 1,048,576 up print in MB with at most one decimal, e.g. 268,435,456 gives
    /// "256MB" and 1,572,864 gives "1.5MB". Smaller values print in KB, so 1,048,575 rounds to
    /// "1024KB".
    /// </summary>
    private static string FormatBytes(long bytes)
        => bytes >= 1_048_576 ? $"{bytes / 1024d / 1024d:0.#}MB" : $"{bytes / 1024d:0.#}KB";
}

/// <summary>
/// Carries a message ready to show to the user; the client throws it for HTTP failures, empty
/// responses, oversized uploads and a missing token.
/// </summary>
public sealed class DesktopCharacterException : Exception
{
    public DesktopCharacterException(string message)
        : base(message)
    {
    }

    public DesktopCharacterException(string message, Exception? innerException)
        : base(message, innerException)
    {
    }
}
