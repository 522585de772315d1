/*
 * Immutable records that carry chat data between layers: envelopes for sending normal and work
 * chat messages, a tracked work chat submission that can turn itself into a send envelope, a
 * snapshot of a character's normal chat, and the outcomes of submitting and archiving work chats.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Models;

public sealed record NormalChatSendEnvelope(
    string MessageId,
    ChatConversationTarget Target,
    string Text,
    IReadOnlyList<AgentImageAttachment> Attachments,
    DateTimeOffset CreatedAt);

public sealed record WorkChatSubmission(
    string MessageId,
    string? ProjectId,
    string? CharacterId,
    string? ConversationId,
    string Text,
    IReadOnlyList<AgentImageAttachment> ImageAttachments,
    WorkChatSubmissionState State,
    string? ErrorMessage,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Builds the envelope from the message fields plus a work chat target; ProjectId, State,
    /// ErrorMessage and UpdatedAt are not carried over, so the envelope holds only what is sent.
    /// </summary>
    public WorkChatSendEnvelope ToEnvelope()
        => new(MessageId, Text, ImageAttachments, CreatedAt, new ChatConversationTarget(
            ChatSourceKind.WorkChat,
            CharacterId,
            ConversationId,
            null));
}

public sealed record NormalChatSnapshot(
    string CharacterId,
    CharacterChatConversation ActiveConversation,
#pragma warning disable TALDEVAN0007
    IReadOnlyList<CharacterChatMessage> DisplayMessages,
    IReadOnlyList<CharacterChatMessage> ContextMessages)
#pragma warning restore TALDEVAN0007
{
    /// <summary>
    /// The id of the newest context message, the boundary of the current context window; null
    /// when the context is empty.
    /// </summary>
    public string? CurrentContextMaxMessageId => ContextMessages.Count > 0 ? ContextMessages[^1].Id : null;
}

/// <summary>
/// IsPersisted defaults to false, so a result counts as unsaved unless the caller sets it.
/// </summary>
public sealed record WorkChatSubmissionResult(
    WorkChatSubmissionState State,
    string MessageId,
    string? ConversationId = null,
    string? ErrorMessage = null,
    bool IsPersisted = false);

public sealed record WorkChatArchiveResult(
    string ConversationId,
    CharacterConversationLifecycleState LifecycleState,
    bool ImagesPurged,
    string? ErrorMessage = null);
