namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Asks the desktop backend for the strongest emotion of a spoken text
/// (POST api/voice/emotion/analyze). The token provider is read on every call, so the current
/// session is used.
/// </summary>
public sealed class DesktopEmotionClient : IEmotionAnalysisClient
{
    internal const string AnalyzePath = "api/voice/emotion/analyze";

    private readonly DesktopBackendJsonClient _client;
    private readonly Func<CancellationToken, Task<string?>> _accessTokenProvider;

    public DesktopEmotionClient(Uri backendBaseUri, Func<CancellationToken, Task<string?>> accessTokenProvider)
        : this(DesktopBackendJsonClient.CreateHttpClient(backendBaseUri), accessTokenProvider)
    {
    }

    public DesktopEmotionClient(HttpClient httpClient, Func<CancellationToken, Task<string?>> accessTokenProvider)
    {
        _client = new DesktopBackendJsonClient(
            httpClient,
            static (statusCode, detail) => new HttpRequestException(
                $"Emotion analysis failed ({(int)statusCode}): {detail}",
                null,
                statusCode));
        _accessTokenProvider = accessTokenProvider ?? throw new ArgumentNullException(nameof(accessTokenProvider));
    }

    /// <summary>
    /// Blank text, or no signed-in session to ask with, finds no emotion.
    /// </summary>
    public async Task<string?> AnalyzeTopEmotionAsync(string? text, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var accessToken = await _accessTokenProvider(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(accessToken))
            return null;

        var response = await _client.SendAsync<EmotionAnalysisResponse>(
            HttpMethod.Post,
            AnalyzePath,
            accessToken,
            new EmotionAnalysisRequest(text),
            cancellationToken).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(response.TopEmotion) ? null : response.TopEmotion;
    }
}
