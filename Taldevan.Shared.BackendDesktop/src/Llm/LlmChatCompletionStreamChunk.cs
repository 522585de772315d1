/*
 * One chunk of a streamed chat completion, with every field optional. Type starts as an empty
 * string, the other strings and Usage start as null, and HistoryId starts as Guid.Empty.
 */
namespace Taldevan.Shared.BackendDesktop.Llm;

public sealed record LlmChatCompletionStreamChunk
{
    public string Type { get; init; } = string.Empty;
    public string Delta { get; init; }
    public string Content { get; init; }
    public string FinishReason { get; init; }
    public string Provider { get; init; }
    public string Model { get; init; }
    public Guid HistoryId { get; init; }
    public LlmChatUsage Usage { get; init; }
    public string Error { get; init; }
    public string Message { get; init; }
}
