namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// The stored continuation state of one conversation, covering its history through
/// CoveredThroughMessageId. Generation counts the saves, for optimistic concurrency.
/// </summary>
public sealed record ConversationCompactionRecord(
    string ConversationId,
    string StateJson,
    string CoveredThroughMessageId,
    int Generation,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
