/*
 * Exposes three character-authoring POST endpoints as typed calls over one
 * DesktopBackendJsonClient, which attaches the bearer token, serializes the request as JSON and
 * deserializes the reply. Every failure the JSON client raises is built by CreateException, so
 * callers only ever see the two character AI exception types from these calls.
 */
using System.Net;
using Taldevan.Shared.BackendDesktop.Llm;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Character authoring AI through the desktop backend. An exhausted quota (402 or 429) becomes
/// DesktopCharacterAiQuotaException, any other failure DesktopCharacterAiException.
/// </summary>
public sealed class DesktopCharacterAiClient : IDesktopCharacterAiClient
{
    /// <summary>
    /// Relative paths, so the HttpClient passed in needs a BaseAddress for the requests to resolve.
    /// </summary>
    internal const string GeneratePromptPath = "api/llm/character-ai/generate-prompt";
    internal const string PreviewPath = "api/llm/character-ai/preview";
    internal const string CardImagePath = "api/llm/character-ai/card-images";

    private readonly DesktopBackendJsonClient _client;

    public DesktopCharacterAiClient(Uri backendBaseUri)
        : this(DesktopBackendJsonClient.CreateHttpClient(backendBaseUri))
    {
    }

    public DesktopCharacterAiClient(HttpClient httpClient)
    {
        _client = new DesktopBackendJsonClient(httpClient, CreateException);
    }

    public Task<CharacterAiCompletionResponse> GeneratePromptAsync(
        string accessToken,
        CharacterAiCompletionRequest request,
        CancellationToken cancellationToken)
        => _client.SendAsync<CharacterAiCompletionResponse>(
            HttpMethod.Post,
            GeneratePromptPath,
            accessToken,
            request,
            cancellationToken);

    public Task<CharacterAiCompletionResponse> PreviewAsync(
        string accessToken,
        CharacterAiCompletionRequest request,
        CancellationToken cancellationToken)
        => _client.SendAsync<CharacterAiCompletionResponse>(
            HttpMethod.Post,
            PreviewPath,
            accessToken,
            request,
            cancellationToken);

    public Task<CharacterCardImageResponse> GenerateCardImageAsync(
        string accessToken,
        CharacterCardImageRequest request,
        CancellationToken cancellationToken)
        => _client.SendAsync<CharacterCardImageResponse>(
            HttpMethod.Post,
            CardImagePath,
            accessToken,
            request,
            cancellationToken);

    /// <summary>
    /// This also runs for a success status whose JSON body reads as null: a 200 reply of "null"
    /// becomes the general exception with "(200)" in the message.
    /// </summary>
    internal static DesktopCharacterAiException CreateException(HttpStatusCode statusCode, string detail)
    {
        // A blank body is stored as a null Detail, so a 500 with an empty body yields "AI生成に失敗しました
        // (500)。" and Detail null.
        var body = string.IsNullOrWhiteSpace(detail) ? null : detail;
        return statusCode is HttpStatusCode.PaymentRequired or HttpStatusCode.TooManyRequests
            ? new DesktopCharacterAiQuotaException("AI生成の利用上限に達しました。", statusCode, body)
            : new DesktopCharacterAiException($"AI生成に失敗しました ({(int)statusCode})。", statusCode, body);
    }
}
