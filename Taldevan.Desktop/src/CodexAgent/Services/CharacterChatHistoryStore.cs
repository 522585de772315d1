/*
 * Stores character chat history in a SQLite file. It covers per-character normal-chat
 * conversations, their messages, one compaction record per conversation, and projects keyed by
 * workspace path. Each data method opens its own connection through OpenAsync. All except
 * UpsertProjectAsync do their checks, reads and writes inside one transaction and commit it before
 * returning, even when they return early. Read-only paths use deferred transactions; paths that
 * may write use the default immediate kind, so the write lock is held from the first check.
 * Compaction saves use a generation counter that the caller must echo back, which makes concurrent
 * saves compare-and-swap.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Microsoft.Data.Sqlite;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class CharacterChatHistoryStore
{
    private const int CurrentSchemaVersion = 4;
    private const int NormalChatSchemaVersion = 3;
    private const int NormalChatDisplayMessageLimit = 80;
    /// <summary>
    /// Maximum number of User/Assistant messages that LoadNormalChatContextMessagesAsync returns,
    /// counted from the newest.
    /// </summary>
    private const int NormalChatContextMessageLimit = 12;
    public const string WorkChatAssistantMessageIdPrefix = "work-chat-assistant-";
    private readonly string _path;
    private readonly IChatImageStore _imageStore;
    /// <summary>
    /// Semaphore with a single permit, so at most one caller can hold it at a time.
    /// </summary>
    private readonly SemaphoreSlim _schemaGate = new(1, 1);
    private bool _schemaReady;

    public CharacterChatHistoryStore()
        : this(ResolveDefaultPath())
    {
    }

    /// <summary>
    /// Places the image store in the directory that contains the full database path. If
    /// GetDirectoryName yields null, as it does for a filesystem root, the image store falls back
    /// to AppContext.BaseDirectory.
    /// </summary>
    public CharacterChatHistoryStore(string path)
        : this(path, new ChatImageStore(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)) ?? AppContext.BaseDirectory))
    {
    }

    public CharacterChatHistoryStore(string path, IChatImageStore imageStore)
    {
        // Resolves a relative path against the current directory at construction time, so Path
        // always reports an absolute location and later directory changes have no effect.
        _path = System.IO.Path.GetFullPath(path);
        _imageStore = imageStore ?? throw new ArgumentNullException(nameof(imageStore));
    }

    public string Path => _path;
    public IChatImageStore ImageStore => _imageStore;

    public static string ResolveDefaultPath()
    {
        // The default database is character-chat.sqlite3 inside a CharacterChats folder under the
        // app's local data location.
        return DaldalixDesktopProduct.ResolveLocalAppDataPath("CharacterChats", "character-chat.sqlite3");
    }

    public async Task<NormalChatSnapshot> LoadNormalChatAsync(
        string characterId,
        CancellationToken cancellationToken)
    {
        var normalizedCharacterId = NormalizeCharacterId(characterId);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Uses an immediate transaction because the lookup below may insert a new conversation.
        // The lock stops two concurrent loads for the same character from both creating one.
        await using var transaction = connection.BeginTransaction();
        var conversation = await GetOrCreateActiveNormalConversationAsync(
                connection,
                transaction,
                normalizedCharacterId,
                cancellationToken)
            .ConfigureAwait(false);
        // Runs inside the same transaction, so it sees a conversation that was just created even
        // though that row is not yet committed.
        var snapshot = await LoadNormalChatSnapshotAsync(
                connection,
                transaction,
                normalizedCharacterId,
                conversation,
                cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return snapshot;
    }

    public async Task<NormalChatSnapshot> ResetNormalChatContextAsync(
        string characterId,
        CancellationToken cancellationToken)
    {
        var normalizedCharacterId = NormalizeCharacterId(characterId);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // Always starts a fresh conversation. Nothing here deletes the previous conversation or
        // its messages; it only stops being the active one.
        var activeConversation = await CreateNormalChatConversationAsync(
                connection,
                transaction,
                normalizedCharacterId,
                cancellationToken)
            .ConfigureAwait(false);
        // Passes the new conversation's own UpdatedAt so the active pointer and the conversation
        // carry the same timestamp.
        await SetActiveNormalConversationAsync(
                connection,
                transaction,
                normalizedCharacterId,
                activeConversation.Id,
                activeConversation.UpdatedAt,
                cancellationToken)
            .ConfigureAwait(false);
        var snapshot = await LoadNormalChatSnapshotAsync(
                connection,
                transaction,
                normalizedCharacterId,
                activeConversation,
                cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return snapshot;
    }

    public async Task<IReadOnlyList<CharacterChatMessage>> LoadNormalChatContextMessagesAsync(
        string characterId,
        string conversationId,
        CancellationToken cancellationToken)
    {
        var normalizedCharacterId = NormalizeCharacterId(characterId);
        // A null or whitespace conversation id is rejected before any connection is opened.
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            throw new ArgumentException("ConversationId is required.", nameof(conversationId));
        }

        var normalizedConversationId = conversationId.Trim();
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Deferred because this path only reads. The lock is not taken until the first SELECT
        // runs.
        await using var transaction = connection.BeginTransaction(deferred: true);
        // Refuses to load context for a conversation that fails the writability check for this
        // character, so one character cannot read another's conversation by id.
        if (!await IsWritableNormalConversationAsync(
                connection,
                transaction,
                normalizedConversationId,
                normalizedCharacterId,
                cancellationToken)
            .ConfigureAwait(false))
        {
            throw new InvalidOperationException(
                $"The fixed NormalChat conversation is missing or not writable: {normalizedConversationId}");
        }

        // The inner query keeps the newest rows by (created_at, rowid), and the outer query
        // re-sorts them oldest first. For example, with 30 User/Assistant messages and a limit of
        // 12, the caller gets messages 19 through 30 in chronological order. Rowid breaks ties
        // between messages that share a timestamp.
        var messages = await LoadNormalChatMessagesAsync(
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
                normalizedCharacterId,
                normalizedConversationId,
                NormalChatContextMessageLimit,
                cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return messages;
    }

    public async Task<ConversationCompactionSource> LoadConversationCompactionSourceAsync(
        string conversationId,
        string characterId,
        string? historyBoundaryMessageId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            throw new ArgumentException("ConversationId is required.", nameof(conversationId));
        }

        // A missing boundary returns an empty source with no compaction. It does not open the
        // database, so the conversation is not validated on this path.
        if (string.IsNullOrWhiteSpace(historyBoundaryMessageId))
        {
            return new ConversationCompactionSource(null, Array.Empty<CharacterChatMessage>());
        }

        var normalizedConversationId = conversationId.Trim();
        var normalizedCharacterId = NormalizeCharacterId(characterId);
        var normalizedBoundaryMessageId = historyBoundaryMessageId.Trim();
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);

        // Confirms the conversation exists, belongs to this character and is Active before any
        // history is read.
        await using (var conversationCommand = connection.CreateCommand())
        {
            conversationCommand.Transaction = transaction;
            conversationCommand.CommandText =
                """
                SELECT 1
                FROM conversations
                WHERE id = $conversation_id
                  AND character_id = $character_id
                  AND lifecycle_state = 'Active'
                """;
            conversationCommand.Parameters.AddWithValue("$conversation_id", normalizedConversationId);
            conversationCommand.Parameters.AddWithValue("$character_id", normalizedCharacterId);
            if (await conversationCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is null)
            {
                throw new InvalidOperationException(
                    $"The fixed conversation is missing or not writable: {normalizedConversationId}");
            }
        }

        var messages = new List<CharacterChatMessage>();
        await using (var conversationCommand = connection.CreateCommand())
        {
            conversationCommand.Transaction = transaction;
            // The self-join on the boundary message limits rows to the prefix of the conversation
            // that ends at the boundary, ordered by (created_at, rowid). If the boundary id does
            // not exist, sits in another conversation or has another role, the join matches
            // nothing and no rows come back.
            conversationCommand.CommandText =
                """
                SELECT m.id, m.conversation_id, m.role, m.text, m.created_at, m.metrics_json
                FROM messages m
                INNER JOIN messages boundary ON boundary.id = $boundary_message_id
                WHERE m.conversation_id = $conversation_id
                  AND boundary.conversation_id = $conversation_id
                  AND boundary.role IN ('User', 'Assistant')
                  AND m.role IN ('User', 'Assistant')
                  AND (
                      m.created_at < boundary.created_at
                      OR (m.created_at = boundary.created_at AND m.rowid <= boundary.rowid)
                  )
                ORDER BY m.created_at ASC, m.rowid ASC
                """;
            conversationCommand.Parameters.AddWithValue("$conversation_id", normalizedConversationId);
            conversationCommand.Parameters.AddWithValue("$boundary_message_id", normalizedBoundaryMessageId);
            await using var reader = await conversationCommand.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                messages.Add(ReadMessage(reader));
            }
        }

        // The boundary itself always meets the filter and sorts last among matching rows. An empty
        // result, or a last row with a different id, therefore means the boundary was not usable.
        if (messages.Count == 0 ||
            !string.Equals(
                messages[^1].Id,
                normalizedBoundaryMessageId,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"The conversation history boundary is missing or invalid: {normalizedBoundaryMessageId}");
        }

        var compaction = await LoadConversationCompactionAsync(
                connection,
                transaction,
                normalizedConversationId,
                cancellationToken)
            .ConfigureAwait(false);
        // Drops a stored compaction whose covered-through message lies outside the loaded prefix,
        // for example one that covers messages after the boundary. The caller then rebuilds from
        // raw messages instead of reusing a summary of history it does not have.
        if (compaction is not null &&
            !messages.Any(message => string.Equals(
                message.Id,
                compaction.CoveredThroughMessageId,
                StringComparison.Ordinal)))
        {
            compaction = null;
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new ConversationCompactionSource(compaction, messages);
    }

    public async Task<ConversationCompactionRecord?> TrySaveConversationCompactionAsync(
        string conversationId,
        string characterId,
        string stateJson,
        string coveredThroughMessageId,
        string sourceFingerprint,
        string provider,
        string model,
        int inputTokenEstimate,
        int? outputTokenCount,
        int expectedGeneration,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            throw new ArgumentException("ConversationId is required.", nameof(conversationId));
        }

        if (string.IsNullOrWhiteSpace(stateJson))
        {
            throw new ArgumentException("StateJson is required.", nameof(stateJson));
        }

        if (string.IsNullOrWhiteSpace(coveredThroughMessageId))
        {
            throw new ArgumentException(
                "CoveredThroughMessageId is required.",
                nameof(coveredThroughMessageId));
        }

        // Zero is valid and means that no compaction has been stored yet, which matches the
        // default used in the generation check below.
        if (expectedGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedGeneration));
        }

        var normalizedConversationId = conversationId.Trim();
        var normalizedCharacterId = NormalizeCharacterId(characterId);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();

        // Requires the covered-through message to be a User or Assistant message of this Active
        // conversation owned by the character. If it is not, the method returns null instead of
        // throwing.
        await using (var boundaryCommand = connection.CreateCommand())
        {
            boundaryCommand.Transaction = transaction;
            boundaryCommand.CommandText =
                """
                SELECT 1
                FROM conversations c
                INNER JOIN messages m ON m.conversation_id = c.id
                WHERE c.id = $conversation_id
                  AND c.character_id = $character_id
                  AND c.lifecycle_state = 'Active'
                  AND m.id = $covered_through_message_id
                  AND m.role IN ('User', 'Assistant')
                """;
            boundaryCommand.Parameters.AddWithValue("$conversation_id", normalizedConversationId);
            boundaryCommand.Parameters.AddWithValue("$character_id", normalizedCharacterId);
            boundaryCommand.Parameters.AddWithValue("$covered_through_message_id", coveredThroughMessageId.Trim());
            if (await boundaryCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is null)
            {
                // Commits the read-only transaction before the early return so the immediate lock
                // is released cleanly.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return null;
            }
        }

        var current = await LoadConversationCompactionAsync(
                connection,
                transaction,
                normalizedConversationId,
                cancellationToken)
            .ConfigureAwait(false);
        // Compare-and-swap on the generation, with a missing record counting as 0. Example: the
        // stored generation is 2 and the caller passes 2, so this save writes 3. Another caller
        // that also read 2 now sees a mismatch and gets null.
        if ((current?.Generation ?? 0) != expectedGeneration)
        {
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }

        var now = DateTimeOffset.UtcNow;
        // Keeps the first creation time across updates. The ON CONFLICT branch also leaves
        // created_at untouched, so only a first insert uses now.
        var createdAt = current?.CreatedAt ?? now;
        var generation = expectedGeneration + 1;
        // Upserts on conversation_id, so each conversation holds at most one compaction row, which
        // each successful save replaces.
        await ExecuteAsync(
                connection,
                transaction,
                """
                INSERT INTO conversation_compactions
                    (conversation_id, state_json, covered_through_message_id, source_fingerprint,
                     provider, model, input_token_estimate, output_token_count, generation, created_at, updated_at)
                VALUES
                    ($conversation_id, $state_json, $covered_through_message_id, $source_fingerprint,
                     $provider, $model, $input_token_estimate, $output_token_count, $generation, $created_at, $updated_at)
                ON CONFLICT(conversation_id) DO UPDATE SET
                    state_json = excluded.state_json,
                    covered_through_message_id = excluded.covered_through_message_id,
                    source_fingerprint = excluded.source_fingerprint,
                    provider = excluded.provider,
                    model = excluded.model,
                    input_token_estimate = excluded.input_token_estimate,
                    output_token_count = excluded.output_token_count,
                    generation = excluded.generation,
                    updated_at = excluded.updated_at
                """,
                cancellationToken,
                ("$conversation_id", normalizedConversationId),
                ("$state_json", stateJson),
                ("$covered_through_message_id", coveredThroughMessageId.Trim()),
                ("$source_fingerprint", sourceFingerprint),
                ("$provider", provider),
                ("$model", model),
                ("$input_token_estimate", inputTokenEstimate),
                ("$output_token_count", outputTokenCount),
                ("$generation", generation),
                ("$created_at", FormatTime(createdAt)),
                ("$updated_at", FormatTime(now)))
            .ConfigureAwait(false);

        // Reads the row back inside the same transaction so the caller receives exactly what is
        // stored, including the new generation and the preserved created_at.
        var saved = await LoadConversationCompactionAsync(
                connection,
                transaction,
                normalizedConversationId,
                cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return saved;
    }

    public async Task<CharacterChatMessage> SaveNormalChatMessageAsync(
        NormalChatSendEnvelope envelope,
        TranscriptRole role,
        TranscriptMetrics? metrics,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(envelope.MessageId))
        {
            throw new ArgumentException("MessageId is required.", nameof(envelope));
        }

        if (envelope.Target.SourceKind != ChatSourceKind.NormalChat)
        {
            throw new InvalidOperationException("A normal chat message requires a NormalChat target.");
        }

        if (string.IsNullOrWhiteSpace(envelope.Target.ConversationId))
        {
            throw new InvalidOperationException("A normal chat message requires a fixed ConversationId.");
        }

        var normalizedCharacterId = NormalizeCharacterId(envelope.Target.CharacterId);
        var conversationId = envelope.Target.ConversationId;
        // Serialized before the idempotency check so that a replayed message is compared by the
        // same JSON text that was stored.
        var metricsJson = metrics is null
            ? null
            : JsonSerializer.Serialize(metrics);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // Message ids are idempotency keys. A replay with the same conversation, role, text and
        // metrics returns the stored message without writing anything. CreatedAt is not part of
        // the comparison.
        var existing = await LoadMessageAsync(connection, transaction, envelope.MessageId, cancellationToken)
            .ConfigureAwait(false);
        if (existing is not null)
        {
            // Any differing field on a reused id is treated as a conflict and throws, so a stored
            // message is never overwritten.
            if (!string.Equals(existing.ConversationId, conversationId, StringComparison.Ordinal) ||
                existing.Role != role ||
                !string.Equals(existing.Text, envelope.Text, StringComparison.Ordinal) ||
                !string.Equals(existing.MetricsJson, metricsJson, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"NormalChat MessageId was reused with a different payload: {envelope.MessageId}");
            }

            // The replay path returns before the writability check below. A retry of an already
            // stored message therefore succeeds even if its conversation has since stopped being
            // writable.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return existing;
        }

        // New messages may only go into a conversation that passes the writability check for this
        // character.
        if (!await IsWritableNormalConversationAsync(
                connection,
                transaction,
                conversationId,
                normalizedCharacterId,
                cancellationToken)
            .ConfigureAwait(false))
        {
            throw new InvalidOperationException(
                $"The fixed NormalChat conversation is missing or not writable: {conversationId}");
        }

        // The role is stored as its enum name, the same literal form that the 'User'/'Assistant'
        // filters in the queries match against.
        var message = new CharacterChatMessage(
            envelope.MessageId,
            conversationId,
            role,
            envelope.Text,
            envelope.CreatedAt,
            metricsJson,
            null);

        await ExecuteAsync(
                connection,
                transaction,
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
                ("$metrics_json", message.MetricsJson))
            .ConfigureAwait(false);
        // Updates the conversation using the message's own CreatedAt, not the current clock,
        // inside the same transaction as the insert.
        await TouchConversationAsync(
                connection,
                transaction,
                conversationId,
                envelope.CreatedAt,
                cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return message;
    }

    public async Task<CharacterChatProject> UpsertProjectAsync(
        string workspacePath,
        CancellationToken cancellationToken)
    {
        // The workspace path is normalized before the lookup, so different spellings of the same
        // path resolve to one project row.
        var normalizedWorkspace = NormalizeWorkspacePath(workspacePath);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Runs without a transaction: the lookup and the insert below are separate statements.
        var existing = await FindProjectByWorkspaceAsync(connection, normalizedWorkspace, cancellationToken)
            .ConfigureAwait(false);
        if (existing is not null)
        {
            // An existing project is returned as stored; its display name and UpdatedAt are not
            // refreshed.
            return existing;
        }

        var now = DateTimeOffset.UtcNow;
        // New projects get a generated id and a display name derived from the normalized path,
        // with both timestamps set to the same instant.
        var project = new CharacterChatProject(
            CreateId("project"),
            normalizedWorkspace,
            FormatProjectDisplayName(normalizedWorkspace),
            now,
            now);
        // Uses the ExecuteAsync overload that takes no transaction, so the insert commits on its
        // own.
        await ExecuteAsync(
                connection,
                """
                INSERT INTO projects (id, workspace_path, display_name, created_at, updated_at)
                VALUES ($id, $workspace_path, $display_name, $created_at, $updated_at)
                """,
                cancellationToken,
                ("$id", project.Id),
                ("$workspace_path", project.WorkspacePath),
                ("$display_name", project.DisplayName),
                ("$created_at", FormatTime(project.CreatedAt)),
                ("$updated_at", FormatTime(project.UpdatedAt)))
            .ConfigureAwait(false);
        return project;
    }
}
