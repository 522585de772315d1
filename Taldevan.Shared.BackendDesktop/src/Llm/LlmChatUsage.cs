/*
 * Token counts for a chat call. Each count is nullable, so a figure that was never set stays null
 * rather than zero.
 */
namespace Taldevan.Shared.BackendDesktop.Llm;

public sealed record LlmChatUsage
{
    public int? InputTokens { get; init; }
    public int? OutputTokens { get; init; }
    public int? TotalTokens { get; init; }
    public int? ReasoningTokens { get; init; }
}
