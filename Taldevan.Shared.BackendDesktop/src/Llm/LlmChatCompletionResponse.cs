/*
 * Carries the text a provider returned for a chat completion, with its finish reason, usage and a
 * Guid history identifier.
 */
namespace Taldevan.Shared.BackendDesktop.Llm;

public sealed record LlmChatCompletionResponse
{
    public string Provider { get; init; } = string.Empty;

    public string Model { get; init; } = string.Empty;

    public string Content { get; init; } = string.Empty;

    public string? FinishReason { get; init; }

    public Guid HistoryId { get; init; }

    public LlmChatUsage Usage { get; init; }
}
