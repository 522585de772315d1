/*
 * Wraps the backend's voice HTTP API for the desktop client. It lists voicepackets, TTS kinds and
 * jobs, requests an upload target for a source ZIP, PUTs the ZIP to that target, creates a
 * voicepacket or a creation job that names a source object key, fetches sample audio and deletes
 * voicepackets. Every backend call takes the access token per request and uses one shared
 * HttpClient. Each response passes through EnsureSuccessAsync, which turns a failure status into a
 * DesktopVoicepacketException carrying the server's message. The upload itself carries no bearer
 * token and relies on the headers returned with the upload target.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Taldevan.Desktop.Features.Updates.Services;
using Taldevan.Desktop.Features.Voice.Models;

namespace Taldevan.Desktop.Features.Voice.Services;

public sealed class DesktopVoicepacketClient : IDisposable
{
    /// <summary>
    /// 256 × 1024 × 1024 = 268,435,456 bytes.
    /// </summary>
    public const long MaxZipBytes = 256L * 1024L * 1024L;

    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively, so the private request
    /// records go out as fileName, contentLength and so on. Null members such as checksumSha256 are
    /// still written, as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// One client serves every call. Relative API paths resolve against its BaseAddress, while an
    /// absolute upload URL is used as given.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Makes Dispose idempotent; the request methods do not consult it.
    /// </summary>
    private bool _disposed;

    public DesktopVoicepacketClient(Uri backendBaseUri)
        : this(backendBaseUri, null)
    {
    }

    /// <summary>
    /// Base address and timeout are set after the factory call, so they replace whatever the
    /// factory configured.
    /// </summary>
    public DesktopVoicepacketClient(Uri backendBaseUri, HttpMessageHandler? handler)
    {
        // AccessToken は各リクエストで Authorization ヘッダーを set するため、ここでは null で十分。
        _httpClient = DesktopBackendHttpClient.Create(backendBaseUri, handler, null);
        _httpClient.BaseAddress = NormalizeBackendBaseUri(backendBaseUri);
        // The timeout covers the whole exchange, including streaming the ZIP body in
        // UploadZipAsync. A large upload must therefore finish within five minutes.
        _httpClient.Timeout = TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// A JSON body of literal null yields an empty list rather than null, so callers can enumerate
    /// the result directly.
    /// </summary>
    public async Task<IReadOnlyList<DesktopVoicepacket>> ListAsync(
        string accessToken,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/voice/voicepackets");
        SetBearerToken(request, accessToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "ボイス一覧の取得に失敗しました", cancellationToken).ConfigureAwait(false);

        return await response.Content
            .ReadFromJsonAsync<DesktopVoicepacket[]>(JsonOptions, cancellationToken)
            .ConfigureAwait(false)
            ?? [];
    }

    public async Task<IReadOnlyList<DesktopVoiceTtsKind>> ListTtsKindsAsync(
        string accessToken,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/voice/tts-kinds");
        SetBearerToken(request, accessToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "TTS種別一覧の取得に失敗しました", cancellationToken).ConfigureAwait(false);

        return await response.Content
            .ReadFromJsonAsync<DesktopVoiceTtsKind[]>(JsonOptions, cancellationToken)
            .ConfigureAwait(false)
            ?? [];
    }

    /// <summary>
    /// Forwards to the checksum overload with null, so the request still carries a checksumSha256
    /// field whose value is null.
    /// </summary>
    public async Task<VoicepacketSourceUploadTarget> CreateUploadTargetAsync(
        string accessToken,
        string fileName,
        long contentLength,
        CancellationToken cancellationToken)
    {
        return await CreateUploadTargetAsync(accessToken, fileName, contentLength, null, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The content type is fixed to application/zip here. UploadZipAsync later sends whatever
    /// ContentType the returned target specifies.
    /// </summary>
    public async Task<VoicepacketSourceUploadTarget> CreateUploadTargetAsync(
        string accessToken,
        string fileName,
        long contentLength,
        string? checksumSha256,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/voice/voicepacket-sources/upload-target")
        {
            Content = JsonContent.Create(
                new CreateVoicepacketSourceUploadTargetRequest(fileName, "application/zip", contentLength, checksumSha256),
                options: JsonOptions)
        };
        SetBearerToken(request, accessToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "ZIPアップロード先の取得に失敗しました", cancellationToken).ConfigureAwait(false);

        // A null JSON body is treated as an error rather than returned, because UploadZipAsync
        // dereferences the target's fields.
        return await response.Content
            .ReadFromJsonAsync<VoicepacketSourceUploadTarget>(JsonOptions, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new DesktopVoicepacketException("ZIPアップロード先のレスポンスが空です。");
    }

    /// <summary>
    /// Takes the target from CreateUploadTargetAsync. It must run before CreateAsync or
    /// CreateJobAsync can reference the uploaded source.
    /// </summary>
    public async Task UploadZipAsync(
        VoicepacketSourceUploadTarget target,
        string zipPath,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(zipPath))
        {
            throw new FileNotFoundException("ZIPファイルが見つかりません。", zipPath);
        }

        var fileInfo = new FileInfo(zipPath);
        // The size check uses the target's limit, not MaxZipBytes. Example: with MaxBytes
        // 268,435,456, a 300 MB file is rejected with "256MB" in the message before any bytes are
        // sent.
        if (fileInfo.Length > target.MaxBytes)
        {
            throw new DesktopVoicepacketException(
                $"ZIPファイルは {FormatBytes(target.MaxBytes)} 以下にしてください。");
        }

        await using var stream = File.OpenRead(zipPath);
        using var content = new StreamContent(stream);
        content.Headers.ContentType = new MediaTypeHeaderValue(target.ContentType);
        // Setting the length taken from FileInfo sends a Content-Length header instead of chunked
        // transfer.
        content.Headers.ContentLength = fileInfo.Length;

        using var request = new HttpRequestMessage(HttpMethod.Put, target.UploadUrl)
        {
            Content = content
        };
        // TryAddWithoutValidation's result is ignored, so a header the request collection refuses,
        // such as a content header name, is dropped without an error.
        ApplyUploadHeaders(request, target.UploadHeaders);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(
            response,
            "ZIPファイルのアップロードに失敗しました",
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Scope is always sent as "PRIVATE"; the caller cannot choose it.
    /// </summary>
    public async Task<DesktopVoicepacket> CreateAsync(
        string accessToken,
        VoicepacketCreateRequest createRequest,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/voice/voicepackets")
        {
            Content = JsonContent.Create(
                new CreateVoicepacketApiRequest(
                    createRequest.Name,
                    "PRIVATE",
                    createRequest.TtsKind,
                    createRequest.SourceObjectKey,
                    createRequest.EnableVad,
                    createRequest.MinSec,
                    createRequest.MaxSec,
                    createRequest.MinSilenceDurMs,
                    createRequest.SpeechPadMs,
                    createRequest.RequestId),
                options: JsonOptions)
        };
        SetBearerToken(request, accessToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "ボイスの作成に失敗しました", cancellationToken).ConfigureAwait(false);

        return await response.Content
            .ReadFromJsonAsync<DesktopVoicepacket>(JsonOptions, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new DesktopVoicepacketException("ボイス作成レスポンスが空です。");
    }

    /// <summary>
    /// Unlike CreateAsync, the job payload carries EnableSplitting and omits SpeechPadMs and
    /// RequestId. Scope is likewise fixed to "PRIVATE".
    /// </summary>
    public async Task<DesktopVoicepacketJob> CreateJobAsync(
        string accessToken,
        VoicepacketJobCreateRequest createRequest,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/voice/voicepacket-jobs")
        {
            Content = JsonContent.Create(
                new CreateVoicepacketJobApiRequest(
                    createRequest.Name,
                    "PRIVATE",
                    createRequest.TtsKind,
                    createRequest.SourceObjectKey,
                    createRequest.EnableSplitting,
                    createRequest.MinSec,
                    createRequest.MaxSec,
                    createRequest.MinSilenceDurMs),
                options: JsonOptions)
        };
        SetBearerToken(request, accessToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "ボイス作成ジョブの投入に失敗しました", cancellationToken).ConfigureAwait(false);

        return await response.Content
            .ReadFromJsonAsync<DesktopVoicepacketJob>(JsonOptions, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new DesktopVoicepacketException("ボイス作成ジョブレスポンスが空です。");
    }

    public async Task<IReadOnlyList<DesktopVoicepacketJob>> ListJobsAsync(
        string accessToken,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/voice/voicepacket-jobs");
        SetBearerToken(request, accessToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "ボイス作成ジョブ一覧の取得に失敗しました", cancellationToken)
            .ConfigureAwait(false);

        return await response.Content
            .ReadFromJsonAsync<DesktopVoicepacketJob[]>(JsonOptions, cancellationToken)
            .ConfigureAwait(false)
            ?? [];
    }

    public async Task<DesktopVoicepacketJob> GetJobAsync(
        string accessToken,
        Guid jobId,
        CancellationToken cancellationToken)
    {
        // The "D" format gives 32 hex digits in hyphenated groups, e.g.
        // 3f2504e0-4f89-11d3-9a0c-0305e82c3301.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/voice/voicepacket-jobs/{jobId:D}");
        SetBearerToken(request, accessToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "ボイス作成ジョブの取得に失敗しました", cancellationToken).ConfigureAwait(false);

        return await response.Content
            .ReadFromJsonAsync<DesktopVoicepacketJob>(JsonOptions, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new DesktopVoicepacketException("ボイス作成ジョブレスポンスが空です。");
    }

    public async Task<DesktopVoicepacketJob> RetryJobAsync(
        string accessToken,
        Guid jobId,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"api/voice/voicepacket-jobs/{jobId:D}/retry");
        SetBearerToken(request, accessToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "ボイス作成ジョブの再試行に失敗しました", cancellationToken).ConfigureAwait(false);

        return await response.Content
            .ReadFromJsonAsync<DesktopVoicepacketJob>(JsonOptions, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new DesktopVoicepacketException("ボイス作成ジョブ再試行レスポンスが空です。");
    }

    /// <summary>
    /// ResponseHeadersRead lets the status be checked before the body is read, so a failure's error
    /// text is read as a string instead of being buffered as audio. A successful body is then read
    /// fully into memory.
    /// </summary>
    public async Task<byte[]> GetSampleAudioAsync(
        string accessToken,
        Guid voicepacketId,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/voice/voicepackets/{voicepacketId:D}/sample-audio");
        SetBearerToken(request, accessToken);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("audio/wav"));

        using var response = await _httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, "サンプル音声の取得に失敗しました", cancellationToken).ConfigureAwait(false);

        var wavBytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        // A success status with zero bytes is still reported as an error, so callers never receive
        // an empty WAV.
        if (wavBytes.Length == 0)
        {
            throw new DesktopVoicepacketException("サンプル音声が空です。");
        }

        return wavBytes;
    }

    /// <summary>
    /// Only the status matters here; a successful response body is never read.
    /// </summary>
    public async Task DeleteAsync(
        string accessToken,
        Guid voicepacketId,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"api/voice/voicepackets/{voicepacketId:D}");
        SetBearerToken(request, accessToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "ボイスの削除に失敗しました", cancellationToken).ConfigureAwait(false);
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

    private static Uri NormalizeBackendBaseUri(Uri uri) =>
        uri.AbsolutePath != "/"
            ? new Uri($"{uri.Scheme}://{uri.Authority}/")
            : uri;

    /// <summary>
    /// An empty or whitespace token sends no Authorization header at all, leaving the backend to
    /// decide how to answer an unauthenticated request.
    /// </summary>
    private static void SetBearerToken(HttpRequestMessage request, string accessToken)
    {
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
    }

    /// <summary>
    /// The detail is chosen in order: the JSON "message" string, else the raw body, else "status
    /// reason". Example: a 404 with an empty body and ReasonPhrase "Not Found" gives
    /// "ボイスの削除に失敗しました: 404 Not Found". The body is read only on failure.
    /// </summary>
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
        var apiMessage = TryReadApiErrorMessage(body);
        var detail = apiMessage;
        if (string.IsNullOrWhiteSpace(detail))
        {
            detail = string.IsNullOrWhiteSpace(body)
                ? $"{(int)response.StatusCode} {response.ReasonPhrase}"
                : body;
        }

        throw new DesktopVoicepacketException($"{message}: {detail}");
    }

    /// <summary>
    /// Returns the root's "message" property only when it is a JSON string. Malformed JSON returns
    /// null, so EnsureSuccessAsync falls back to showing the raw body.
    /// </summary>
    private static string? TryReadApiErrorMessage(string? responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(responseBody);
            if (document.RootElement.TryGetProperty("message", out var messageElement)
                && messageElement.ValueKind == JsonValueKind.String)
            {
                return messageElement.GetString();
            }
        }
        catch (JsonException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Divides by 1024 twice and keeps at most one decimal, e.g. 268,435,456 gives "256MB" and
    /// 1,572,864 gives "1.5MB".
    /// </summary>
    private static string FormatBytes(long bytes) =>
        $"{bytes / 1024d / 1024d:0.#}MB";

    /// <summary>
    /// A null dictionary means the target supplied no extra headers, and the PUT goes out with only
    /// its content headers.
    /// </summary>
    private static void ApplyUploadHeaders(
        HttpRequestMessage request,
        IReadOnlyDictionary<string, string>? uploadHeaders)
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
    /// Serialized with JsonOptions into the body of the upload-target POST.
    /// </summary>
    private sealed record CreateVoicepacketSourceUploadTargetRequest(
        string FileName,
        string ContentType,
        long ContentLength,
        string? ChecksumSha256);

    /// <summary>
    /// RequestId is nullable and is serialized as null when the caller leaves it unset.
    /// </summary>
    private sealed record CreateVoicepacketApiRequest(
        string Name,
        string Scope,
        string TtsKind,
        string SourceObjectKey,
        bool EnableVad,
        float MinSec,
        float MaxSec,
        int MinSilenceDurMs,
        int SpeechPadMs,
        Guid? RequestId);

    /// <summary>
    /// Mirrors the voicepacket payload with EnableSplitting in place of EnableVad, and without
    /// padding or request id.
    /// </summary>
    private sealed record CreateVoicepacketJobApiRequest(
        string Name,
        string Scope,
        string TtsKind,
        string SourceObjectKey,
        bool EnableSplitting,
        float MinSec,
        float MaxSec,
        int MinSilenceDurMs);
}
