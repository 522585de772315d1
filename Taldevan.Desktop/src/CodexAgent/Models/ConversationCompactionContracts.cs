/*
 * Immutable records carry compaction data: a request names the conversation, character, boundary
 * message, provider, model and fallback messages, and a result returns continuation JSON, recent
 * messages, whether compaction ran and a token estimate. Options hold init-only numeric defaults.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Models;

public sealed record ConversationCompactionSource(
    ConversationCompactionRecord Compaction,
    IReadOnlyList<CharacterChatMessage> Messages);

public sealed record ConversationCompactionPreparationRequest(
    string ConversationId,
    string CharacterId,
    string HistoryBoundaryMessageId,
    string Provider,
    string Model,
    int FixedPromptTokenEstimate,
    IReadOnlyList<Taldevan.Shared.BackendDesktop.Observability.LlmObservabilityMessage> FallbackRecentMessages);

public sealed record ConversationCompactionPreparationResult(
    string ContinuationStateJson,
    IReadOnlyList<Taldevan.Shared.BackendDesktop.Observability.LlmObservabilityMessage> RecentMessages,
    bool Compacted,
    int EstimatedContextTokens);

/// <summary>
/// Defaults change per instance only through an object initializer or a with expression; as
/// shipped, TriggerTokens (24000) sits 8000 below TargetContextTokens (32000).
/// </summary>
public sealed record ConversationCompactionOptions
{
    public int TargetContextTokens { get; init; } = 32000;
    public int TriggerTokens { get; init; } = 24000;
    public int TargetRawTailTokens { get; init; } = 8000;
    public int MaxCompactionInputTokens { get; init; } = 16000;
    public int MaxCompactionRoundsPerTurn { get; init; } = 8;
    public int MinimumRawTailMessages { get; init; } = 6;
    public int FallbackRecentMessageCount { get; init; } = 12;
    public int MaxCompletionTokens { get; init; } = 4096;
    public bool ThrowOnFailure { get; init; } = true;
}
