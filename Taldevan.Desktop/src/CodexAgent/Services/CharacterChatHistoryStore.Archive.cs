using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class CharacterChatHistoryStore
{
    /// <summary>
    /// Archives a work chat: it moves to Archiving with an image purge recorded, then the purge
    /// runs and the conversation ends Archived. A purge that fails leaves it Archiving with the
    /// error, so a later pass can finish it; an already archived conversation reports success.
    /// </summary>
    public async Task<WorkChatArchiveResult> ArchiveConversationAsync(
        string conversationId,
        string characterId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            throw new ArgumentException("ConversationId is required.", nameof(conversationId));
        }

        var normalizedCharacterId = NormalizeCharacterId(characterId);
        await using (var connection = await OpenAsync(cancellationToken).ConfigureAwait(false))
        await using (var transaction = connection.BeginTransaction())
        {
            var lifecycle = await LoadConversationLifecycleAsync(
                    connection,
                    transaction,
                    conversationId,
                    normalizedCharacterId,
                    cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException("WorkChat conversation was not found: " + conversationId);
            if (lifecycle == CharacterConversationLifecycleState.Active)
            {
                var now = FormatTime(DateTimeOffset.UtcNow);
                await ExecuteAsync(
                        connection,
                        transaction,
                        """
                        INSERT INTO image_purge_operations (id, conversation_id, completion_action, state, created_at, updated_at)
                        VALUES ($id, $conversation_id, $completion_action, $pending, $now, $now)
                        ON CONFLICT(conversation_id) DO NOTHING;

                        UPDATE conversations
                        SET lifecycle_state = $archiving
                        WHERE id = $conversation_id AND lifecycle_state = $active;
                        """,
                        cancellationToken,
                        ("$id", CreateId("purge")),
                        ("$conversation_id", conversationId),
                        ("$completion_action", PurgeCompletionAction.Archive.ToString()),
                        ("$pending", PurgeOperationState.Pending.ToString()),
                        ("$now", now),
                        ("$active", CharacterConversationLifecycleState.Active.ToString()),
                        ("$archiving", CharacterConversationLifecycleState.Archiving.ToString()))
                    .ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        return await CompleteArchiveConversationAsync(conversationId, cancellationToken).ConfigureAwait(false);
    }
}
