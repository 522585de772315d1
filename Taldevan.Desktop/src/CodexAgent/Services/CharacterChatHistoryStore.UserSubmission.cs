/*
 * Loads one stored user chat submission by message id, reading everything through the caller's
 * connection and transaction. The submission row is read first and supplies the conversation id,
 * which the legacy-attachment migration then needs. Only after that migration are the attachment
 * metadata rows read, in ordinal order, so migrated rows appear in the result. Both steps are
 * combined into a WorkChatSubmission.
 */
using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Microsoft.Data.Sqlite;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class CharacterChatHistoryStore
{
    private enum PurgeOperationState
    {
        Pending,
        Staged,
    }

    private enum PurgeCompletionAction
    {
        Archive,
        DeleteConversation,
    }

    /// <summary>
    /// Loads a stored user submission and its attachment metadata within the given transaction;
    /// returns null when no submission exists for the message.
    /// </summary>
    public async Task<WorkChatSubmission?> TryLoadUserSubmissionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string messageId,
        CancellationToken cancellationToken)
    {
        string projectId;
        string characterId;
        string conversationId;
        string text;
        string state;
        string? lastFailureCode;
        DateTimeOffset createdAt;
        DateTimeOffset updatedAt;
        // The first command and reader sit in their own block so they are disposed before the
        // migration and the second query reuse the same connection.
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
SELECT project_id, character_id, conversation_id, text, state, error_message, created_at, updated_at
FROM work_chat_submissions
WHERE message_id = $message_id
""";
            command.Parameters.AddWithValue("$message_id", messageId);
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                // An unknown message id returns null before the migration runs, so nothing is
                // written for missing submissions.
                if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    return null;
                projectId = reader.GetString(0);
                characterId = reader.GetString(1);
                conversationId = reader.GetString(2);
                text = reader.GetString(3);
                state = reader.GetString(4);
                // Only error_message is treated as nullable here; the other columns are read with
                // GetString and are expected to hold values.
                lastFailureCode = reader.IsDBNull(5) ? null : reader.GetString(5);
                createdAt = ParseTime(reader.GetString(6));
                updatedAt = ParseTime(reader.GetString(7));
            }
        }

        // This must follow the first query, because it needs conversationId, and precede the
        // metadata query, so the read sees anything it writes within the transaction.
        await EnsureLegacyAttachmentsMigratedAsync(connection, transaction, messageId, conversationId, cancellationToken).ConfigureAwait(false);
        var attachments = new List<AgentImageAttachment>();
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
SELECT attachment_id, file_name, media_type, byte_count, storage_key, sha256, purged_at, purge_reason
FROM work_chat_submission_attachment_metadata
WHERE submission_id = $submission_id
ORDER BY ordinal ASC
""";
            // Attachment rows are keyed by submission_id, which holds the message id of the
            // submission.
            command.Parameters.AddWithValue("$submission_id", messageId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Storage key, hash, purge time and purge reason may be NULL, while file name,
                // media type and byte count are always read, so a purged attachment keeps its
                // descriptive fields.
                attachments.Add(AgentImageAttachment.FromMetadata(new ChatImageAttachmentMetadata(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetInt64(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5),
                    reader.IsDBNull(6) ? null : ParseTime(reader.GetString(6)),
                    reader.IsDBNull(7) ? null : reader.GetString(7))));
            }
        }
        // The stored state text is converted by ParseSubmissionState, and the attachment list is
        // empty when no metadata rows exist.
        return new WorkChatSubmission(
            messageId,
            projectId,
            characterId,
            conversationId,
            text,
            attachments,
            ParseSubmissionState(state),
            lastFailureCode,
            createdAt,
            updatedAt);
    }
}
