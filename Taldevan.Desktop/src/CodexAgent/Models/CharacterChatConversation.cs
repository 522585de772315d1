/*
 * Immutable record of one character conversation in a project, bound to a worker thread and
 * tracked through a lifecycle state.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Models;

public sealed record CharacterChatConversation(
    string Id,
    string ProjectId,
    string CharacterId,
    CharacterConversationKind Kind,
    string Title,
    string WorkerProvider,
    string WorkerThreadId,
    string? WorkerModel,
    string? WorkerEffort,
    string? WorkerServiceTier,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    CharacterConversationLifecycleState LifecycleState = CharacterConversationLifecycleState.Active,
    DateTimeOffset? ArchivedAt = null)
{
    /// <summary>
    /// Each flag compares the single LifecycleState to one value, so at most one is true; omitting
    /// the lifecycle arguments gives Active with a null ArchivedAt.
    /// </summary>
    public bool IsActive => LifecycleState == CharacterConversationLifecycleState.Active;
    public bool IsArchiving => LifecycleState == CharacterConversationLifecycleState.Archiving;
    public bool IsArchived => LifecycleState == CharacterConversationLifecycleState.Archived;
}
