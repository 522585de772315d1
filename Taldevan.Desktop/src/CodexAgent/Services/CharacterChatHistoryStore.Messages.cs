/*
 * Handles the message-level and lifecycle operations of the SQLite-backed character chat history:
 * undoing or finishing a conversation archive, recovering interrupted image purges, idle
 * image-storage maintenance, allowing image loads only for active conversations, and writing chat
 * messages and WorkChat submissions. Write paths open a connection, begin a transaction, check the
 * conversation through EnsureWorkChatConversationAsync, write rows and commit. Image payloads are
 * saved to _imageStore before the rows that refer to them are inserted, so when a write fails the
 * transaction is rolled back and each saved attachment goes to
 * DeleteAttachmentIfUnreferencedAsync. AddMessageOnceAsync and SaveSubmissionAsync return the
 * stored row when the same id is replayed, and CompletePurgeOperationAsync moves an Archiving
 * conversation on to Archived.
 */
using System.Data;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Taldevan.Desktop;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class CharacterChatHistoryStore
{
    /// <summary>
    /// Tries to move an Archiving conversation back to Active inside one transaction, so the
    /// lifecycle read, the purge-progress check and the reverting writes all see the same state. A
    /// conversation that is already Archived or Active is reported as it stands. Once image purging
    /// has begun the abort is refused: the conversation stays Archiving and a message is returned
    /// instead of an exception.
    /// </summary>
    public async Task<WorkChatArchiveResult> AbortArchiveConversationAsync(
        string conversationId,
        string characterId,
        CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // requireActive is false because the conversation is expected to be Archiving here, not
        // Active.
        await EnsureWorkChatConversationAsync(
                connection,
                transaction,
                conversationId,
                expectedProjectId: null,
                NormalizeCharacterId(characterId),
                requireActive: false,
                cancellationToken)
            .ConfigureAwait(false);
        var lifecycle = await LoadConversationLifecycleAsync(
                connection,
                transaction,
                conversationId,
                NormalizeCharacterId(characterId),
                cancellationToken)
            .ConfigureAwait(false);
        // A null lifecycle means no conversation row matched this id for the normalized character.
        if (lifecycle is null)
        {
            throw new InvalidOperationException("WorkChat conversation was not found: " + conversationId);
        }

        // Nothing to undo, so the call is a no-op; the third field is true only for Archived, the
        // same meaning CompleteArchiveConversationAsync gives it.
        if (lifecycle is CharacterConversationLifecycleState.Archived or CharacterConversationLifecycleState.Active)
        {
            var currentState = lifecycle.Value;
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new WorkChatArchiveResult(
                conversationId,
                currentState,
                currentState == CharacterConversationLifecycleState.Archived,
                null);
        }

        // The purge operation row for the conversation decides whether the archive can still be
        // undone.
        var operation = await LoadPurgeOperationAsync(connection, transaction, conversationId, cancellationToken)
            .ConfigureAwait(false);
        var hasStagedPurge = false;
        if (operation is not null)
        {
            // Staged files are one sign that the purge has started; if there are none, the code
            // checks whether history still references managed attachments while the image store
            // holds no images for the conversation. For example, references present and
            // HasConversationImagesAsync false means the files are already gone, which counts as
            // staged too.
            hasStagedPurge = await _imageStore.HasStagedPurgeAsync(operation.Id, cancellationToken)
                .ConfigureAwait(false);
            if (!hasStagedPurge)
            {
                var hasManagedReferences = await HasManagedAttachmentReferencesAsync(
                        connection,
                        transaction,
                        conversationId,
                        cancellationToken)
                    .ConfigureAwait(false);
                hasStagedPurge = hasManagedReferences
                    && !await _imageStore.HasConversationImagesAsync(conversationId, cancellationToken)
                        .ConfigureAwait(false);
            }
        }

        // Progress is any difference from a fresh archive operation: another completion action, a
        // state other than Pending, a recorded trash storage key, or staged or removed files. With
        // no operation row at all this is false and the abort goes ahead.
        var hasPurgeProgress = operation is not null
            && (operation.CompletionAction != PurgeCompletionAction.Archive
                || operation.State != PurgeOperationState.Pending
                || !string.IsNullOrWhiteSpace(operation.TrashStorageKey)
                || hasStagedPurge);

        if (hasPurgeProgress)
        {
            // Nothing was written; the commit only ends the read transaction before the refusal is
            // returned.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new WorkChatArchiveResult(
                conversationId,
                CharacterConversationLifecycleState.Archiving,
                false,
                "画像削除の開始後はアーカイブを取り消せません。");
        }

        // The delete matches only a still-untouched pending archive operation, and the update
        // changes only a row that is still Archiving for this character and clears archived_at. If
        // the state changed in the meantime, both statements affect no rows.
        await ExecuteAsync(
                connection,
                transaction,
                """
                DELETE FROM image_purge_operations
                WHERE conversation_id = $conversation_id
                  AND completion_action = $completion_action
                  AND state = $pending
                  AND trash_storage_key IS NULL;

                UPDATE conversations
                SET lifecycle_state = $active,
                    archived_at = NULL
                WHERE id = $conversation_id
                  AND character_id = $character_id
                  AND lifecycle_state = $archiving;
                """,
                cancellationToken,
                ("$conversation_id", conversationId),
                ("$character_id", NormalizeCharacterId(characterId)),
                ("$completion_action", PurgeCompletionAction.Archive.ToString()),
                ("$pending", PurgeOperationState.Pending.ToString()),
                ("$active", CharacterConversationLifecycleState.Active.ToString()),
                ("$archiving", CharacterConversationLifecycleState.Archiving.ToString()))
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new WorkChatArchiveResult(
            conversationId,
            CharacterConversationLifecycleState.Active,
            false,
            null);
    }

    /// <summary>
    /// Finishes an archive. The lifecycle is checked on a short-lived connection with no
    /// transaction, and the purge itself runs only when the conversation is Archiving. An already
    /// Archived conversation reports ImagesPurged true, while any other state returns an error
    /// message without purging.
    /// </summary>
    public async Task<WorkChatArchiveResult> CompleteArchiveConversationAsync(
        string conversationId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            throw new ArgumentException("ConversationId is required.", nameof(conversationId));
        }

        // The braces scope this connection so it is disposed before CompletePurgeOperationAsync
        // runs.
        await using (var lifecycleConnection = await OpenAsync(cancellationToken).ConfigureAwait(false))
        {
            await EnsureWorkChatConversationAsync(
                    lifecycleConnection,
                    transaction: null,
                    conversationId,
                    expectedProjectId: null,
                    expectedCharacterId: null,
                    requireActive: false,
                    cancellationToken)
                .ConfigureAwait(false);
            var currentState = await LoadConversationLifecycleAsync(
                    lifecycleConnection,
                    transaction: null,
                    conversationId,
                    expectedCharacterId: null,
                    cancellationToken)
                .ConfigureAwait(false);
            if (currentState is null)
            {
                throw new InvalidOperationException("WorkChat conversation was not found: " + conversationId);
            }

            if (currentState == CharacterConversationLifecycleState.Archived)
            {
                return new WorkChatArchiveResult(
                    conversationId,
                    currentState.Value,
                    ImagesPurged: true,
                    ErrorMessage: null);
            }

            if (currentState != CharacterConversationLifecycleState.Archiving)
            {
                return new WorkChatArchiveResult(
                    conversationId,
                    currentState.Value,
                    ImagesPurged: false,
                    ErrorMessage: "会話はアーカイブ待機状態ではありません。");
            }
        }

        // A completed purge is reported as Archived. Otherwise the conversation stays Archiving
        // and the purge's error message is passed on, which leaves the archive open for another
        // completion attempt.
        var result = await CompletePurgeOperationAsync(conversationId, cancellationToken).ConfigureAwait(false);
        return new WorkChatArchiveResult(
            conversationId,
            result.Completed
                ? CharacterConversationLifecycleState.Archived
                : CharacterConversationLifecycleState.Archiving,
            result.Completed,
            result.ErrorMessage);
    }

    /// <summary>
    /// Startup-style recovery. Orphaned temporary files are cleared first, then every conversation
    /// id in image_purge_operations is read, oldest first, into a list, and the reader is closed
    /// before any purge runs. Each purge is retried in turn, and the return value counts those that
    /// completed.
    /// </summary>
    public async Task<int> RecoverPendingImagePurgesAsync(CancellationToken cancellationToken)
    {
        await _imageStore.RecoverOrphanedTemporaryFilesAsync(cancellationToken).ConfigureAwait(false);
        var conversationIds = new List<string>();
        await using (var connection = await OpenAsync(cancellationToken).ConfigureAwait(false))
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT conversation_id FROM image_purge_operations ORDER BY created_at ASC";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                conversationIds.Add(reader.GetString(0));
            }
        }

        var recovered = 0;
        foreach (var conversationId in conversationIds)
        {
            // Cancellation is checked between conversations; a purge that already finished stays
            // committed.
            cancellationToken.ThrowIfCancellationRequested();
            var result = await CompletePurgeOperationAsync(conversationId, cancellationToken).ConfigureAwait(false);
            if (result.Completed)
            {
                recovered++;
            }
        }

        // Finalizing the legacy attachment migration is best effort here: a SqliteException is
        // swallowed so the recovery count is still returned, while other exceptions propagate.
        try
        {
            await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            await TryFinalizeLegacyAttachmentMigrationAsync(connection, cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException)
        {
        }

        return recovered;
    }

    /// <summary>
    /// One bounded maintenance step for idle time: at most 32 legacy attachments are migrated per
    /// call, then finalization and any pending vacuum are attempted. The result says whether work
    /// remains, so a caller can schedule further idle passes until it returns false.
    /// </summary>
    public async Task<bool> RunIdleImageStorageMaintenanceAsync(CancellationToken cancellationToken)
    {
        await _imageStore.RecoverOrphanedTemporaryFilesAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await MigrateLegacyAttachmentBatchAsync(connection, maximumCount: 32, cancellationToken)
            .ConfigureAwait(false);
        await TryFinalizeLegacyAttachmentMigrationAsync(connection, cancellationToken).ConfigureAwait(false);
        await TryRunPendingLegacyVacuumAsync(connection, cancellationToken).ConfigureAwait(false);
        return await HasPendingImageStorageMaintenanceAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same pending check as the end of RunIdleImageStorageMaintenanceAsync, without doing any
    /// maintenance work.
    /// </summary>
    public async Task<bool> HasPendingIdleImageStorageMaintenanceAsync(CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        return await HasPendingImageStorageMaintenanceAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads an image payload only when the attachment is neither purged nor keyless, its storage
    /// key and id pair is registered in submission or message attachment metadata, and the owning
    /// conversation is Active.
    /// </summary>
    public async Task<AgentImageAttachment> MaterializeAttachmentAsync(
        AgentImageAttachment attachment,
        bool includeDataUri,
        CancellationToken cancellationToken)
    {
        if (attachment.IsPurged || string.IsNullOrWhiteSpace(attachment.StorageKey))
        {
            throw new InvalidOperationException("The archived image payload is no longer available.");
        }

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // UNION ALL searches both metadata tables, and LIMIT 1 keeps the first matching lifecycle;
        // each branch joins through its parent row to the owning conversation.
        command.CommandText =
            """
            SELECT lifecycle_state
            FROM (
                SELECT c.lifecycle_state AS lifecycle_state
                FROM work_chat_submission_attachment_metadata a
                INNER JOIN work_chat_submissions s ON s.message_id = a.submission_id
                INNER JOIN conversations c ON c.id = s.conversation_id
                WHERE a.storage_key = $storage_key AND a.attachment_id = $attachment_id
                UNION ALL
                SELECT c.lifecycle_state AS lifecycle_state
                FROM work_chat_message_attachment_metadata a
                INNER JOIN messages m ON m.id = a.message_id
                INNER JOIN conversations c ON c.id = m.conversation_id
                WHERE a.storage_key = $storage_key AND a.attachment_id = $attachment_id
            )
            LIMIT 1
            """;
        command.Parameters.AddWithValue("$storage_key", attachment.StorageKey);
        command.Parameters.AddWithValue("$attachment_id", attachment.Id);
        // ExecuteScalarAsync gives null when no row matches, and the null-coalescing throw turns
        // that into the "not registered" error.
        var lifecycle = (string?)await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The image attachment is not registered in history.");
        // Archived and Archiving are both rejected, so payloads cannot be read while a purge may
        // be removing them.
        if (ParseLifecycleState(lifecycle) != CharacterConversationLifecycleState.Active)
        {
            throw new InvalidOperationException("Images cannot be loaded while a conversation is archived or archiving.");
        }

        return await _imageStore.MaterializeAsync(attachment, includeDataUri, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The overloads without a character id pass null, while the overloads with one normalize it
    /// first.
    /// </summary>
    public Task DeleteConversationAsync(string conversationId, CancellationToken cancellationToken) =>
        DeleteConversationCoreAsync(conversationId, null, cancellationToken);

    public Task DeleteConversationAsync(string conversationId, string characterId, CancellationToken cancellationToken) =>
        DeleteConversationCoreAsync(conversationId, NormalizeCharacterId(characterId), cancellationToken);

    public Task DeleteProjectAsync(string projectId, CancellationToken cancellationToken) =>
        DeleteProjectCoreAsync(projectId, null, cancellationToken);

    public Task DeleteProjectAsync(string projectId, string characterId, CancellationToken cancellationToken) =>
        DeleteProjectCoreAsync(projectId, NormalizeCharacterId(characterId), cancellationToken);

    /// <summary>
    /// Appends a message with a fresh id from CreateId, prefixed with the lowercase role name, to a
    /// conversation that must be active. Metrics are stored as serialized JSON, or null. Images are
    /// saved to the image store before the rows that reference them are inserted, and the returned
    /// message carries the stored attachments.
    /// </summary>
    public async Task<CharacterChatMessage> AddMessageAsync(
        string conversationId,
        TranscriptRole role,
        string text,
        TranscriptMetrics? metrics,
        CancellationToken cancellationToken,
        IReadOnlyList<AgentImageAttachment>? imageAttachments = null)
    {
        var now = DateTimeOffset.UtcNow;
        var message = new CharacterChatMessage(
            CreateId(role.ToString().ToLowerInvariant()),
            conversationId,
            role,
            text,
            now,
            metrics is null ? null : JsonSerializer.Serialize(metrics));
        // Holds what the image store returned for each input; these values, not the inputs, are
        // written to metadata and returned, and they drive cleanup on failure.
        var storedAttachments = new List<AgentImageAttachment>(imageAttachments?.Count ?? 0);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        try
        {
            await EnsureWorkChatConversationAsync(
                    connection,
                    transaction,
                    conversationId,
                    expectedProjectId: null,
                    expectedCharacterId: null,
                    requireActive: true,
                    cancellationToken)
                .ConfigureAwait(false);
            if (imageAttachments is not null)
            {
                foreach (var attachment in imageAttachments)
                {
                    storedAttachments.Add(await _imageStore.SaveAsync(conversationId, attachment, cancellationToken)
                        .ConfigureAwait(false));
                }
            }

            await ExecuteAsync(connection, transaction,
                """
                INSERT INTO messages (id, conversation_id, role, text, created_at, metrics_json)
                VALUES ($id, $conversation_id, $role, $text, $created_at, $metrics_json)
                """,
                cancellationToken,
                ("$id", message.Id),
                ("$conversation_id", message.ConversationId),
                ("$role", message.Role.ToString()),
                ("$text", message.Text),
                ("$created_at", FormatTime(message.CreatedAt)),
                ("$metrics_json", message.MetricsJson is null ? null : message.MetricsJson)).ConfigureAwait(false);
            // The loop index is stored as each attachment's position, keeping the input order.
            for (var index = 0; index < storedAttachments.Count; index++)
            {
                await InsertMessageAttachmentMetadataAsync(
                        connection,
                        transaction,
                        message.Id,
                        index,
                        storedAttachments[index],
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // The conversation is touched with the same timestamp as the message's created_at.
            await TouchConversationAsync(connection, transaction, conversationId, now, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return message with { ImageAttachments = storedAttachments };
        }
        catch
        {
            // CancellationToken.None lets the rollback and cleanup run even when the original
            // failure was a cancellation.
            try
            {
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (InvalidOperationException)
            {
                // The provider can roll itself back when the transaction insert fails.
            }

            // After the rollback no metadata row points at these files, so each one is handed to
            // DeleteAttachmentIfUnreferencedAsync. The bare throw then rethrows the original
            // exception.
            foreach (var attachment in storedAttachments)
            {
                await DeleteAttachmentIfUnreferencedAsync(attachment, CancellationToken.None).ConfigureAwait(false);
            }
            throw;
        }
    }

    /// <summary>
    /// Idempotent insert keyed by a caller-supplied id. A replay with the same conversation, role,
    /// text and serialized metrics returns the stored message, including its original created_at. A
    /// replay that differs in any of these throws. Unlike AddMessageAsync, no attachments are
    /// accepted.
    /// </summary>
    public async Task<CharacterChatMessage> AddMessageOnceAsync(
        string messageId,
        string conversationId,
        TranscriptRole role,
        string text,
        TranscriptMetrics? metrics,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(messageId))
        {
            throw new ArgumentException("MessageId is required.", nameof(messageId));
        }

        var metricsJson = metrics is null ? null : JsonSerializer.Serialize(metrics);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await EnsureWorkChatConversationAsync(
                connection,
                transaction,
                conversationId,
                expectedProjectId: null,
                expectedCharacterId: null,
                requireActive: true,
                cancellationToken)
            .ConfigureAwait(false);
        var existing = await LoadMessageAsync(connection, transaction, messageId, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            // Metrics are compared as serialized JSON strings with an ordinal comparison, so a
            // replay matches only if serializing it gives exactly the stored string.
            if (!string.Equals(existing.ConversationId, conversationId, StringComparison.Ordinal)
                || existing.Role != role
                || !string.Equals(existing.Text, text, StringComparison.Ordinal)
                || !string.Equals(existing.MetricsJson, metricsJson, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Character chat MessageId was reused with a different payload: " + messageId);
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return existing;
        }

        var now = DateTimeOffset.UtcNow;
        var message = new CharacterChatMessage(
            messageId,
            conversationId,
            role,
            text,
            now,
            metricsJson);
        await ExecuteAsync(connection, transaction,
            """
            INSERT INTO messages (id, conversation_id, role, text, created_at, metrics_json)
            VALUES ($id, $conversation_id, $role, $text, $created_at, $metrics_json)
            """,
            cancellationToken,
            ("$id", message.Id),
            ("$conversation_id", message.ConversationId),
            ("$role", message.Role.ToString()),
            ("$text", message.Text),
            ("$created_at", FormatTime(message.CreatedAt)),
            ("$metrics_json", message.MetricsJson is null ? null : message.MetricsJson)).ConfigureAwait(false);
        await TouchConversationAsync(connection, transaction, conversationId, now, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return message;
    }

    /// <summary>
    /// Stores a WorkChat submission in state Sending, checking the envelope first. It needs a
    /// message id and non-blank text, a WorkChat conversation with a project, and a WorkChat
    /// target. That target's character and the conversation's character must both equal the given
    /// character after normalization, its conversation id must match exactly, and its workspace
    /// path must be null or non-blank.
    /// </summary>
    public async Task<WorkChatSubmission> SaveSubmissionAsync(
        CharacterChatConversation conversation,
        string characterId,
        WorkChatSendEnvelope envelope,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(envelope.MessageId))
        {
            throw new ArgumentException("MessageId is required.", nameof(envelope));
        }
        if (string.IsNullOrWhiteSpace(envelope.Text))
        {
            throw new ArgumentException("Submission text is required.", nameof(envelope));
        }
        if (conversation.Kind == CharacterConversationKind.NormalChat || conversation.ProjectId is null)
        {
            throw new InvalidOperationException("WorkChat submissions cannot be saved to a NormalChat conversation.");
        }

        var normalizedCharacterId = NormalizeCharacterId(characterId);
        // The property pattern also fails when Target is null or has another SourceKind, so both
        // cases reach the same mismatch exception.
        if (envelope.Target is not
            {
                SourceKind: ChatSourceKind.WorkChat,
                CharacterId: var targetCharacterId,
                ConversationId: var targetConversationId,
            }
            || string.IsNullOrWhiteSpace(targetCharacterId)
            || !string.Equals(NormalizeCharacterId(targetCharacterId), normalizedCharacterId, StringComparison.Ordinal)
            || !string.Equals(NormalizeCharacterId(conversation.CharacterId), normalizedCharacterId, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(targetConversationId)
            || !string.Equals(targetConversationId, conversation.Id, StringComparison.Ordinal)
            || (envelope.Target.WorkspacePath is not null && string.IsNullOrWhiteSpace(envelope.Target.WorkspacePath)))
        {
            throw new InvalidOperationException("The WorkChat envelope target does not match the destination conversation.");
        }

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        var storedAttachments = new List<AgentImageAttachment>(envelope.ImageAttachments.Count);
        try
        {
            // requireActive is false so that a replay of an existing submission can still be
            // answered; the Active check further down applies only to new submissions.
            await EnsureWorkChatConversationAsync(
                    connection,
                    transaction,
                    conversation.Id,
                    conversation.ProjectId,
                    normalizedCharacterId,
                    requireActive: false,
                    cancellationToken)
                .ConfigureAwait(false);
            await EnsureWorkChatTargetWorkspaceAsync(
                    connection,
                    transaction,
                    conversation.ProjectId,
                    envelope.Target.WorkspacePath,
                    cancellationToken)
                .ConfigureAwait(false);
            // The replay lookup runs before the lifecycle check, so resending an already stored
            // message id returns that submission even if the conversation is no longer Active.
            var existing = await TryLoadUserSubmissionAsync(connection, transaction, envelope.MessageId, cancellationToken)
                .ConfigureAwait(false);
            if (existing is not null)
            {
                // The stored submission and this envelope go through ValidateSubmissionPayload
                // before the stored row is returned.
                ValidateSubmissionPayload(existing, conversation, conversation.ProjectId, normalizedCharacterId, envelope);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return existing;
            }

            var lifecycle = await LoadConversationLifecycleAsync(
                    connection,
                    transaction,
                    conversation.Id,
                    normalizedCharacterId,
                    cancellationToken)
                .ConfigureAwait(false);
            if (lifecycle != CharacterConversationLifecycleState.Active)
            {
                throw new InvalidOperationException(
                    "WorkChat submissions can only be saved to an active conversation.");
            }

            foreach (var attachment in envelope.ImageAttachments)
            {
                storedAttachments.Add(await _imageStore.SaveAsync(conversation.Id, attachment, cancellationToken)
                    .ConfigureAwait(false));
            }

            var now = DateTimeOffset.UtcNow;
            // created_at comes from the envelope while updated_at is the server time of this save.
            await ExecuteAsync(connection, transaction,
                """
                INSERT INTO work_chat_submissions
                    (message_id, project_id, character_id, conversation_id, text, state, error_message, created_at, updated_at)
                VALUES
                    ($message_id, $project_id, $character_id, $conversation_id, $text, $state, NULL, $created_at, $updated_at)
                """,
                cancellationToken,
                ("$message_id", envelope.MessageId),
                ("$project_id", conversation.ProjectId),
                ("$character_id", normalizedCharacterId),
                ("$conversation_id", conversation.Id),
                ("$text", envelope.Text),
                ("$state", WorkChatSubmissionState.Sending.ToString()),
                ("$created_at", FormatTime(envelope.CreatedAt)),
                ("$updated_at", FormatTime(now))).ConfigureAwait(false);
            for (var index = 0; index < storedAttachments.Count; index++)
            {
                await InsertAttachmentMetadataAsync(
                        connection,
                        transaction,
                        envelope.MessageId,
                        index,
                        storedAttachments[index],
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // The returned submission is built from the inserted values, with the stored
            // attachments and a null error message.
            return new WorkChatSubmission(
                envelope.MessageId,
                conversation.ProjectId,
                normalizedCharacterId,
                conversation.Id,
                envelope.Text,
                storedAttachments,
                WorkChatSubmissionState.Sending,
                null,
                envelope.CreatedAt,
                now);
        }
        catch
        {
            try
            {
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (InvalidOperationException)
            {
                // The provider can roll itself back when the transaction insert fails.
            }

            foreach (var attachment in storedAttachments)
            {
                await DeleteAttachmentIfUnreferencedAsync(attachment, CancellationToken.None).ConfigureAwait(false);
            }
            throw;
        }
    }

    /// <summary>
    /// A blank message id returns null without opening a connection; otherwise the submission is
    /// read with no transaction.
    /// </summary>
    public async Task<WorkChatSubmission?> LoadSubmissionAsync(string messageId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(messageId))
        {
            return null;
        }

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        return await TryLoadUserSubmissionAsync(connection, null, messageId, cancellationToken).ConfigureAwait(false);
    }
}
