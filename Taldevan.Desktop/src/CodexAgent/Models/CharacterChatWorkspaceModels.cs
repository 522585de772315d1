/*
 * Immutable records describing a chat workspace: a snapshot bundles the current project, the
 * sidebar's per-project chat groups, the selected conversation with its messages, worker runs and
 * optional submissions. Optional archive lists default to null, and the resolved properties return
 * an empty list in that case, so readers need no null checks.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// Links a worker's thread and turn to a conversation through ConversationId.
/// </summary>
public sealed record WorkerRunRecord(
    string Id,
    string ConversationId,
    string WorkerProvider,
    string WorkerThreadId,
    string WorkerTurnId,
    string Status,
    string Title,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string? DetailText = null);

public sealed record CharacterChatSidebarProject(
    CharacterChatProject Project,
    IReadOnlyList<CharacterChatConversation> ProjectChats,
    IReadOnlyList<CharacterChatConversation> InstantChats,
    IReadOnlyList<CharacterChatConversation>? ArchivedChats = null)
{
    public IReadOnlyList<CharacterChatConversation> ResolvedArchivedChats =>
        ArchivedChats ?? [];
}

public sealed record CharacterChatConversationLocation(
    CharacterChatProject Project,
    CharacterChatConversation Conversation);

public sealed record CharacterChatWorkspaceSnapshot(
    CharacterChatProject Project,
    IReadOnlyList<CharacterChatSidebarProject> SidebarProjects,
    IReadOnlyList<CharacterChatConversation> ProjectChats,
    IReadOnlyList<CharacterChatConversation> InstantChats,
    CharacterChatConversation SelectedConversation,
    IReadOnlyList<CharacterChatMessage> Messages,
    IReadOnlyList<WorkerRunRecord> WorkerRuns,
    IReadOnlyList<WorkChatSubmission>? Submissions = null,
    IReadOnlyList<CharacterChatConversation>? ArchivedConversations = null)
{
    public IReadOnlyList<CharacterChatConversation> ResolvedArchivedConversations =>
        ArchivedConversations ?? [];

    /// <summary>
    /// A null SelectedConversation makes the null-conditional yield null, which is not equal to
    /// true, so the result is false rather than an exception.
    /// </summary>
    public bool IsReadOnlyArchive => SelectedConversation?.IsArchived == true;
}
