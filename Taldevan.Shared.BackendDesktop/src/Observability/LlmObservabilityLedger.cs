/*
 * Records the messages and token usage of an LLM call for observability.
 */
namespace Taldevan.Shared.BackendDesktop.Observability;

public sealed record LlmObservabilityMessage(
    string Role,
    string Content);

/// <summary>
/// Each count is nullable, so an unreported figure stays null instead of zero.
/// </summary>
public sealed record LlmObservabilityUsage
{
    public int? InputTokens { get; init; }

    public int? OutputTokens { get; init; }

    public int? TotalTokens { get; init; }

    public int? ReasoningTokens { get; init; }
}
