/*
 * Defines how the desktop agent asks for chat completions, either whole through CompleteAsync or
 * as a stream of chunks through StreamAsync; implementers only need to supply CompleteAsync.
 */
using System.Runtime.CompilerServices;
using Taldevan.Shared.BackendDesktop.Llm;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public interface IDesktopLlmChatClient
{
    Task<LlmChatCompletionResponse> CompleteAsync(
        string accessToken,
        LlmChatCompletionRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// This default serves clients that cannot stream. It awaits the whole completion, then yields
    /// exactly one chunk of type "completed" that carries every response field, so callers never
    /// receive partial text.
    /// </summary>
    async IAsyncEnumerable<LlmChatCompletionStreamChunk> StreamAsync(
        string accessToken,
        LlmChatCompletionRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var response = await CompleteAsync(accessToken, request, cancellationToken).ConfigureAwait(false);
        yield return new LlmChatCompletionStreamChunk
        {
            Type = "completed",
            Content = response.Content,
            FinishReason = response.FinishReason,
            Provider = response.Provider,
            Model = response.Model,
            HistoryId = response.HistoryId,
            Usage = response.Usage
        };
    }
}
