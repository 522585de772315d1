/*
 * Immutable message record linked to a conversation by ConversationId; metrics and image
 * attachments default to null.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Models;

public sealed record CharacterChatMessage(
    string Id,
    string ConversationId,
    TranscriptRole Role,
    string Text,
    DateTimeOffset CreatedAt,
    string? MetricsJson = null,
    IReadOnlyList<AgentImageAttachment>? ImageAttachments = null);
