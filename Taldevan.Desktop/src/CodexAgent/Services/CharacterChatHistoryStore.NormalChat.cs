using Taldevan.Desktop.Features.CodexAgent.Models;
using Microsoft.Data.Sqlite;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class CharacterChatHistoryStore
{
    /// <summary>
    /// The character's active NormalChat conversation; a new one is created and made active when
    /// the character has none, or when the active one is no longer Active.
    /// </summary>
    private static async Task<CharacterChatConversation> GetOrCreateActiveNormalConversationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string characterId,
        CancellationToken cancellationToken)
    {
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = $"""
                SELECT {ConversationColumns}
                FROM conversations
                WHERE id = (
                    SELECT conversation_id
                    FROM normal_chat_active_contexts
                    WHERE character_id = $character_id
                )
                  AND kind = 'NormalChat'
                  AND lifecycle_state = 'Active'
                """;
            command.Parameters.AddWithValue("$character_id", characterId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                return ReadConversation(reader);
            }
        }

        var conversation = await CreateNormalChatConversationAsync(connection, transaction, characterId, cancellationToken)
            .ConfigureAwait(false);
        await SetActiveNormalConversationAsync(
                connection,
                transaction,
                characterId,
                conversation.Id,
                conversation.UpdatedAt,
                cancellationToken)
            .ConfigureAwait(false);
        return conversation;
    }

    private static async Task<CharacterChatConversation> CreateNormalChatConversationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string characterId,
        CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        var conversation = new CharacterChatConversation(
            CreateId("conversation"),
            null!,
            characterId,
            CharacterConversationKind.NormalChat,
            NormalizeTitle(string.Empty, CharacterConversationKind.NormalChat),
            null!,
            null!,
            null,
            null,
            null,
            now,
            now);
        await ExecuteAsync(
                connection,
                transaction,
                """
                INSERT INTO conversations (id, project_id, character_id, kind, title, created_at, updated_at, lifecycle_state)
                VALUES ($id, NULL, $character_id, $kind, $title, $created_at, $updated_at, $lifecycle_state)
                """,
                cancellationToken,
                ("$id", conversation.Id),
                ("$character_id", characterId),
                ("$kind", CharacterConversationKind.NormalChat.ToString()),
                ("$title", conversation.Title),
                ("$created_at", FormatTime(now)),
                ("$updated_at", FormatTime(now)),
                ("$lifecycle_state", CharacterConversationLifecycleState.Active.ToString()))
            .ConfigureAwait(false);
        return conversation;
    }

    private static Task SetActiveNormalConversationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string characterId,
        string conversationId,
        DateTimeOffset updatedAt,
        CancellationToken cancellationToken)
        => ExecuteAsync(
            connection,
            transaction,
            """
            INSERT INTO normal_chat_active_contexts (character_id, conversation_id, updated_at)
            VALUES ($character_id, $conversation_id, $updated_at)
            ON CONFLICT(character_id) DO UPDATE SET
                conversation_id = excluded.conversation_id,
                updated_at = excluded.updated_at
            """,
            cancellationToken,
            ("$character_id", characterId),
            ("$conversation_id", conversationId),
            ("$updated_at", FormatTime(updatedAt)));

    /// <summary>
    /// Writable means the conversation is the character's active, Active NormalChat conversation.
    /// </summary>
    private static async Task<bool> IsWritableNormalConversationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string conversationId,
        string characterId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT 1
            FROM conversations c
            INNER JOIN normal_chat_active_contexts a
                ON a.conversation_id = c.id AND a.character_id = c.character_id
            WHERE c.id = $conversation_id
              AND c.character_id = $character_id
              AND c.kind = 'NormalChat'
              AND c.lifecycle_state = 'Active'
            """;
        command.Parameters.AddWithValue("$conversation_id", conversationId);
        command.Parameters.AddWithValue("$character_id", characterId);
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not null;
    }

    /// <summary>
    /// Runs a message query that binds $conversation_id and $limit (and $character_id when it uses
    /// it) and reads its rows in the order the query gives.
    /// </summary>
    private static async Task<IReadOnlyList<CharacterChatMessage>> LoadNormalChatMessagesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        string characterId,
        string conversationId,
        int limit,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$conversation_id", conversationId);
        command.Parameters.AddWithValue("$limit", limit);
        if (sql.Contains("$character_id", StringComparison.Ordinal))
        {
            command.Parameters.AddWithValue("$character_id", characterId);
        }

        var messages = new List<CharacterChatMessage>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            messages.Add(ReadMessage(reader));
        }

        return messages;
    }

    /// <summary>
    /// The newest 80 messages for display and the newest 12 User/Assistant messages as context,
    /// each oldest first.
    /// </summary>
    private static async Task<NormalChatSnapshot> LoadNormalChatSnapshotAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string characterId,
        CharacterChatConversation conversation,
        CancellationToken cancellationToken)
    {
        var displayMessages = await LoadNormalChatMessagesAsync(
                connection,
                transaction,
                """
                SELECT id, conversation_id, role, text, created_at, metrics_json
                FROM (
                    SELECT m.id, m.conversation_id, m.role, m.text, m.created_at, m.metrics_json, m.rowid AS message_rowid
                    FROM messages m
                    WHERE m.conversation_id = $conversation_id
                    ORDER BY m.created_at DESC, m.rowid DESC
                    LIMIT $limit
                )
                ORDER BY created_at ASC, message_rowid ASC
                """,
                characterId,
                conversation.Id,
                NormalChatDisplayMessageLimit,
                cancellationToken)
            .ConfigureAwait(false);
        var contextMessages = await LoadNormalChatMessagesAsync(
                connection,
                transaction,
                """
                SELECT id, conversation_id, role, text, created_at, metrics_json
                FROM (
                    SELECT m.id, m.conversation_id, m.role, m.text, m.created_at, m.metrics_json, m.rowid AS message_rowid
                    FROM messages m
                    WHERE m.conversation_id = $conversation_id
                      AND m.role IN ('User', 'Assistant')
                    ORDER BY m.created_at DESC, m.rowid DESC
                    LIMIT $limit
                )
                ORDER BY created_at ASC, message_rowid ASC
                """,
                characterId,
                conversation.Id,
                NormalChatContextMessageLimit,
                cancellationToken)
            .ConfigureAwait(false);
        return new NormalChatSnapshot(characterId, conversation, displayMessages, contextMessages);
    }
}
