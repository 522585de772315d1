using Taldevan.Shared.BackendDesktop.Llm;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Character chat completions through the desktop backend (POST api/llm/chat/completions).
/// </summary>
public sealed class DesktopLlmChatClient : IDesktopLlmChatClient
{
    internal const string CompletionsPath = "api/llm/chat/completions";

    private readonly DesktopBackendJsonClient _client;

    public DesktopLlmChatClient(Uri backendBaseUri)
        : this(DesktopBackendJsonClient.CreateHttpClient(backendBaseUri))
    {
    }

    public DesktopLlmChatClient(HttpClient httpClient)
    {
        _client = new DesktopBackendJsonClient(
            httpClient,
            static (statusCode, detail) => new DesktopLlmChatException(
                string.IsNullOrWhiteSpace(detail)
                    ? $"LLM応答の取得に失敗しました ({(int)statusCode})。"
                    : $"LLM応答の取得に失敗しました ({(int)statusCode}): {detail}",
                statusCode));
    }

    public Task<LlmChatCompletionResponse> CompleteAsync(
        string accessToken,
        LlmChatCompletionRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        return _client.SendAsync<LlmChatCompletionResponse>(
            HttpMethod.Post,
            CompletionsPath,
            accessToken,
            request,
            cancellationToken);
    }
}
