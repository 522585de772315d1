/*
 * Outgoing message content, optionally with an id and images, bundled with the target it is
 * addressed to.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Models;

public sealed record WorkChatSendEnvelope(
    string? MessageId,
    string Text,
    IReadOnlyList<AgentImageAttachment>? ImageAttachments,
    DateTimeOffset CreatedAt,
    ChatConversationTarget Target);

/// <summary>
/// Names the source kind, character and conversation; WorkspacePath defaults to null.
/// </summary>
public sealed record ChatConversationTarget(
    ChatSourceKind SourceKind,
    string CharacterId,
    string ConversationId,
    string? WorkspacePath = null);
