using System.Runtime.CompilerServices;
using System.Text.Json;
using Taldevan.Shared.BackendDesktop.Llm;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Character chat completions through the desktop backend (POST api/llm/chat/completions); the
/// streamed form reads server-sent events from api/llm/chat/completions/stream, one
/// LlmChatCompletionStreamChunk per "data:" line.
/// </summary>
public sealed class DesktopLlmChatClient : IDesktopLlmChatClient
{
    internal const string CompletionsPath = "api/llm/chat/completions";
    internal const string StreamPath = "api/llm/chat/completions/stream";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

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

    /// <summary>
    /// Yields each chunk as it arrives. A stream that ends without any chunk yields nothing, so the
    /// caller can fall back to CompleteAsync; an "error" chunk ends the stream as
    /// DesktopLlmChatException.
    /// </summary>
    public async IAsyncEnumerable<LlmChatCompletionStreamChunk> StreamAsync(
        string accessToken,
        LlmChatCompletionRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var response = await _client.OpenStreamAsync(
            HttpMethod.Post,
            StreamPath,
            accessToken,
            request,
            cancellationToken).ConfigureAwait(false);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var reader = new StreamReader(stream);
        while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
        {
            // Event names, comments and the blank lines between events carry no chunk.
            if (!line.StartsWith("data:", StringComparison.Ordinal))
                continue;

            var data = line["data:".Length..].Trim();
            if (data.Length == 0)
                continue;
            if (data == "[DONE]")
                yield break;

            var chunk = JsonSerializer.Deserialize<LlmChatCompletionStreamChunk>(data, JsonOptions);
            if (chunk is null)
                continue;
            if (string.Equals(chunk.Type, "error", StringComparison.Ordinal))
            {
                throw new DesktopLlmChatException($"LLM応答の取得に失敗しました: {chunk.Message ?? chunk.Error}");
            }

            yield return chunk;
        }
    }
}
