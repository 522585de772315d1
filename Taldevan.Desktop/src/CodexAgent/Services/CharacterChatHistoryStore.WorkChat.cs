/*
 * Keeps a SQLite store of projects, conversations, messages, WorkChat submissions, worker runs and
 * attachment metadata, and checks that a WorkChat destination matches what is stored before the
 * caller writes to it. OpenAsync always calls EnsureSchemaAsync first. That method reads
 * user_version, rejects anything above 4, and then takes one of two paths. If the version is below
 * 4 it runs the v3 conversations rebuild when needed and then the v4 compaction step. If the
 * version is 4 it re-applies idempotent CREATE IF NOT EXISTS statements and column checks. Once
 * that succeeds, _schemaReady is set and later opens skip the schema work. The two Ensure WorkChat
 * checks take the caller's open connection and transaction, so their reads see the same snapshot
 * as the caller's writes.
 */
using System.Globalization;
using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Microsoft.Data.Sqlite;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class CharacterChatHistoryStore
{
    /// <summary>
    /// Reads the conversation row inside the caller's transaction and throws unless the row exists,
    /// has a project_id and is not a NormalChat conversation. A null expectedProjectId or
    /// expectedCharacterId skips that comparison, while a non-null one must match exactly and
    /// case-sensitively. When requireActive is true, the lifecycle state must also be Active. For
    /// example, with expectedProjectId null and expectedCharacterId "c1", a stored character "C1"
    /// still fails the match.
    /// </summary>
    private static async Task EnsureWorkChatConversationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string conversationId,
        string? expectedProjectId,
        string? expectedCharacterId,
        bool requireActive,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT project_id, character_id, kind, lifecycle_state
            FROM conversations
            WHERE id = $conversation_id
            """;
        command.Parameters.AddWithValue("$conversation_id", conversationId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // These conditions short-circuit, so column values are only read when a row came back.
        // Checking project_id for NULL before ParseKind means a NormalChat row, whose project_id
        // the schema keeps NULL, falls through to the not-found error.
        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            && !reader.IsDBNull(0)
            && ParseKind(reader.GetString(2)) != CharacterConversationKind.NormalChat)
        {
            // The schema declares character_id NOT NULL, so it is read without a DBNull check.
            // project_id was already checked above.
            var projectId = reader.GetString(0);
            var characterId = reader.GetString(1);
            var state = ParseLifecycleState(reader.GetString(3));
            // Ordinal comparison means IDs that differ only in case count as different
            // destinations.
            if ((expectedProjectId is not null && !string.Equals(projectId, expectedProjectId, StringComparison.Ordinal))
                || (expectedCharacterId is not null && !string.Equals(characterId, expectedCharacterId, StringComparison.Ordinal)))
            {
                throw new InvalidOperationException(
                    "The WorkChat destination does not match the fixed conversation: " + conversationId);
            }

            // The lifecycle check runs only after the ownership check, so a conversation that is
            // both mismatched and inactive reports the mismatch.
            if (requireActive && state != CharacterConversationLifecycleState.Active)
            {
                throw new InvalidOperationException(
                    "The fixed WorkChat conversation is not active: " + conversationId);
            }

            return;
        }

        // This is reached for a missing row, a NULL project_id and a NormalChat kind alike, so all
        // three report "not found" rather than a mismatch.
        throw new InvalidOperationException("WorkChat conversation was not found: " + conversationId);
    }

    /// <summary>
    /// A null targetWorkspacePath means no workspace constraint, so the method returns without
    /// querying. Otherwise it loads the project's stored workspace_path and throws unless the
    /// normalized target equals it. The match is case-insensitive on Windows and exact elsewhere.
    /// </summary>
    private static async Task EnsureWorkChatTargetWorkspaceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string? projectId,
        string? targetWorkspacePath,
        CancellationToken cancellationToken)
    {
        if (targetWorkspacePath is null)
        {
            return;
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT workspace_path
            FROM projects
            WHERE id = $project_id
            """;
        command.Parameters.AddWithValue("$project_id", projectId);
        // ExecuteScalarAsync gives null when no project row matches, and the as-string cast keeps
        // that null. An unknown project therefore fails the same way as a different path.
        var persistedWorkspacePath = await command
            .ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false) as string;
        // Windows file paths are case-insensitive, so there "C:\Work" and "c:\work" count as equal
        // once normalized. On other systems they do not.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // Only the target is passed through NormalizeWorkspacePath. The stored value is compared
        // as is, so the match succeeds only when the stored path already equals the normalized
        // form.
        if (persistedWorkspacePath is null
            || !string.Equals(
                NormalizeWorkspacePath(targetWorkspacePath),
                persistedWorkspacePath,
                comparison))
        {
            throw new InvalidOperationException(
                "The WorkChat envelope target workspace does not match the destination conversation.");
        }
    }

    /// <summary>
    /// Returns a new open connection that the caller owns and must dispose. The schema is brought
    /// up to date before the file is opened for normal use, so callers never see an older table
    /// layout.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
        // GetDirectoryName returns null for a root path, in which case the application base
        // directory is used instead. The directory is created so SQLite can create the database
        // file in it.
        var directory = System.IO.Path.GetDirectoryName(_path) ?? AppContext.BaseDirectory;
        Directory.CreateDirectory(directory);

        // With pooling off, disposing the connection actually closes the file rather than keeping
        // it in a pool.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _path,
            ForeignKeys = true,
            Pooling = false
        };
        var connection = new SqliteConnection(builder.ToString());
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // secure_delete is a per-connection setting, so it is applied on every open. foreign_keys
        // = ON repeats the connection string setting as an explicit statement.
        await ExecuteAsync(
                connection,
                """
                PRAGMA foreign_keys = ON;
                PRAGMA secure_delete = ON;
                """,
                cancellationToken)
            .ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// Uses double-checked locking around _schemaGate. The unlocked check lets later calls return
    /// without waiting. The check after WaitAsync covers a concurrent caller that finished the work
    /// while this one was waiting. If any step throws, _schemaReady stays false and the next call
    /// retries from the stored user_version.
    /// </summary>
    private async Task EnsureSchemaAsync(CancellationToken cancellationToken)
    {
        if (_schemaReady)
        {
            return;
        }

        await _schemaGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_schemaReady)
            {
                return;
            }

            // This repeats OpenAsync's directory setup because the schema check opens its own
            // short-lived connection, which is disposed when the method ends.
            var directory = System.IO.Path.GetDirectoryName(_path) ?? AppContext.BaseDirectory;
            Directory.CreateDirectory(directory);

            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = _path,
                ForeignKeys = true,
                Pooling = false
            };
            await using var connection = new SqliteConnection(builder.ToString());
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            // A database written by a build with a newer schema is refused rather than being read
            // with a layout this code does not know.
            var version = await GetUserVersionAsync(connection, cancellationToken).ConfigureAwait(false);
            if (version > 4)
            {
                throw new NotSupportedException(
                    $"Character chat schema version {version} is newer than supported version 4.");
            }

            // A brand-new file has user_version 0 and takes this path; the v3 step then creates
            // every base table. For example, version 0 runs v3, the local version becomes 3, and
            // then v4 runs. A stored version of 3 runs only v4.
            if (version < 3)
            {
                await MigrateToSchemaVersion3Async(connection, cancellationToken).ConfigureAwait(false);
                // The local value is updated so the next test picks the v4 migration rather than
                // the already-at-4 branch.
                version = 3;
            }

            // The else branch runs only for a database already at version 4. It re-runs idempotent
            // table creation and column checks without a transaction and without changing
            // user_version.
            if (version < 4)
            {
                await MigrateToSchemaVersion4Async(connection, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await EnsureSchemaObjectsAsync(connection, transaction: null, cancellationToken)
                    .ConfigureAwait(false);
                await EnsureColumnAsync(
                        connection,
                        transaction: null,
                        "conversations",
                        "worker_provider",
                        "TEXT NULL",
                        cancellationToken)
                    .ConfigureAwait(false);
                await EnsureColumnAsync(
                        connection,
                        transaction: null,
                        "conversations",
                        "lifecycle_state",
                        "TEXT NOT NULL DEFAULT 'Active'",
                        cancellationToken)
                    .ConfigureAwait(false);
                await EnsureColumnAsync(
                        connection,
                        transaction: null,
                        "conversations",
                        "archived_at",
                        "TEXT NULL",
                        cancellationToken)
                    .ConfigureAwait(false);
                await EnsureColumnAsync(
                        connection,
                        transaction: null,
                        "worker_runs",
                        "worker_provider",
                        "TEXT NULL",
                        cancellationToken)
                    .ConfigureAwait(false);
                await EnsureColumnAsync(
                        connection,
                        transaction: null,
                        "worker_runs",
                        "detail_text",
                        "TEXT NULL",
                        cancellationToken)
                    .ConfigureAwait(false);
                await EnsureNormalChatSchemaObjectsAsync(connection, transaction: null, cancellationToken)
                    .ConfigureAwait(false);
                await EnsureConversationCompactionSchemaObjectsAsync(connection, transaction: null, cancellationToken)
                    .ConfigureAwait(false);
            }

            // The state recorded below depends on whether the legacy
            // work_chat_submission_attachments table is still present.
            var legacyImagePayloadsPending = await TableExistsAsync(
                    connection,
                    transaction: null,
                    "work_chat_submission_attachments",
                    cancellationToken)
                .ConfigureAwait(false);
            // Upserts the legacy_image_payloads marker row. An existing 'vacuum_pending' state,
            // with its timestamp, is kept when the new value would be 'completed'; any other pair
            // is overwritten. For example, vacuum_pending with the table gone stays
            // vacuum_pending, while completed with the table present becomes pending. This runs on
            // every first schema check, on all version paths.
            await ExecuteAsync(
                    connection,
                    """
                    INSERT INTO character_chat_schema_migrations (name, state, updated_at)
                    VALUES ('legacy_image_payloads', $state, $updated_at)
                    ON CONFLICT(name) DO UPDATE SET
                        state = CASE
                            WHEN character_chat_schema_migrations.state = 'vacuum_pending'
                                 AND excluded.state = 'completed'
                            THEN character_chat_schema_migrations.state
                            ELSE excluded.state
                        END,
                        updated_at = CASE
                            WHEN character_chat_schema_migrations.state = 'vacuum_pending'
                                 AND excluded.state = 'completed'
                            THEN character_chat_schema_migrations.updated_at
                            ELSE excluded.updated_at
                        END
                    """,
                    cancellationToken,
                    ("$state", legacyImagePayloadsPending ? "pending" : "completed"),
                    ("$updated_at", FormatTime(DateTimeOffset.UtcNow)))
                .ConfigureAwait(false);
            // The flag is set only after every step has succeeded, so a failure leaves the work to
            // be retried.
            _schemaReady = true;
        }
        finally
        {
            // The gate is released in the finally block, so the early return above and any
            // exception both free it.
            _schemaGate.Release();
        }
    }

    /// <summary>
    /// Creates all base tables and indexes with IF NOT EXISTS, so existing tables keep their old
    /// shape. That is why column checks follow at each call site. The CHECK on conversations
    /// requires NormalChat rows to have no project and every other kind to have one. ON DELETE
    /// CASCADE chains mean deleting a project removes its conversations, messages, submissions and
    /// attachment metadata. The partial unique indexes allow any number of NULL storage_key values
    /// but no duplicate non-null key.
    /// </summary>
    private static async Task EnsureSchemaObjectsAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await ExecuteAsync(
                connection,
                transaction,
                """
                CREATE TABLE IF NOT EXISTS projects (
                    id TEXT PRIMARY KEY,
                    workspace_path TEXT NOT NULL UNIQUE,
                    display_name TEXT NOT NULL,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS conversations (
                    id TEXT PRIMARY KEY,
                    project_id TEXT NULL REFERENCES projects(id) ON DELETE CASCADE,
                    character_id TEXT NOT NULL,
                    kind TEXT NOT NULL,
                    title TEXT NOT NULL,
                    worker_provider TEXT NULL,
                    worker_thread_id TEXT NULL,
                    worker_model TEXT NULL,
                    worker_effort TEXT NULL,
                    worker_service_tier TEXT NULL,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL,
                    lifecycle_state TEXT NOT NULL DEFAULT 'Active',
                    archived_at TEXT NULL,
                    CHECK ((kind = 'NormalChat' AND project_id IS NULL)
                        OR (kind <> 'NormalChat' AND project_id IS NOT NULL))
                );

                CREATE INDEX IF NOT EXISTS ix_conversations_project_updated
                    ON conversations(project_id, updated_at DESC);

                CREATE TABLE IF NOT EXISTS messages (
                    id TEXT PRIMARY KEY,
                    conversation_id TEXT NOT NULL REFERENCES conversations(id) ON DELETE CASCADE,
                    role TEXT NOT NULL,
                    text TEXT NOT NULL,
                    created_at TEXT NOT NULL,
                    metrics_json TEXT NULL
                );

                CREATE INDEX IF NOT EXISTS ix_messages_conversation_created
                    ON messages(conversation_id, created_at ASC);

                CREATE TABLE IF NOT EXISTS work_chat_message_attachment_metadata (
                    message_id TEXT NOT NULL REFERENCES messages(id) ON DELETE CASCADE,
                    ordinal INTEGER NOT NULL,
                    attachment_id TEXT NOT NULL,
                    file_name TEXT NOT NULL,
                    media_type TEXT NOT NULL,
                    byte_count INTEGER NOT NULL,
                    sha256 TEXT NULL,
                    storage_key TEXT NULL,
                    purged_at TEXT NULL,
                    purge_reason TEXT NULL,
                    PRIMARY KEY (message_id, ordinal)
                );

                CREATE UNIQUE INDEX IF NOT EXISTS ix_work_chat_message_attachment_storage_key
                    ON work_chat_message_attachment_metadata(storage_key)
                    WHERE storage_key IS NOT NULL;

                CREATE TABLE IF NOT EXISTS work_chat_submissions (
                    message_id TEXT PRIMARY KEY,
                    project_id TEXT NOT NULL REFERENCES projects(id) ON DELETE CASCADE,
                    character_id TEXT NOT NULL,
                    conversation_id TEXT NOT NULL REFERENCES conversations(id) ON DELETE CASCADE,
                    text TEXT NOT NULL,
                    state TEXT NOT NULL,
                    error_message TEXT NULL,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE INDEX IF NOT EXISTS ix_work_chat_submissions_conversation_created
                    ON work_chat_submissions(conversation_id, created_at ASC);

                CREATE TABLE IF NOT EXISTS work_chat_submission_attachment_metadata (
                    submission_id TEXT NOT NULL REFERENCES work_chat_submissions(message_id) ON DELETE CASCADE,
                    ordinal INTEGER NOT NULL,
                    attachment_id TEXT NOT NULL,
                    file_name TEXT NOT NULL,
                    media_type TEXT NOT NULL,
                    byte_count INTEGER NOT NULL,
                    sha256 TEXT NULL,
                    storage_key TEXT NULL,
                    purged_at TEXT NULL,
                    purge_reason TEXT NULL,
                    PRIMARY KEY (submission_id, ordinal)
                );

                CREATE UNIQUE INDEX IF NOT EXISTS ix_work_chat_attachment_storage_key
                    ON work_chat_submission_attachment_metadata(storage_key)
                    WHERE storage_key IS NOT NULL;

                CREATE TABLE IF NOT EXISTS image_purge_operations (
                    id TEXT PRIMARY KEY,
                    conversation_id TEXT NOT NULL UNIQUE REFERENCES conversations(id) ON DELETE CASCADE,
                    trash_storage_key TEXT NULL,
                    completion_action TEXT NOT NULL,
                    state TEXT NOT NULL,
                    attempt_count INTEGER NOT NULL DEFAULT 0,
                    last_error TEXT NULL,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS character_chat_schema_migrations (
                    name TEXT PRIMARY KEY,
                    state TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS worker_runs (
                    id TEXT PRIMARY KEY,
                    conversation_id TEXT NOT NULL REFERENCES conversations(id) ON DELETE CASCADE,
                    worker_provider TEXT NULL,
                    worker_thread_id TEXT NULL,
                    worker_turn_id TEXT NULL,
                    status TEXT NOT NULL,
                    title TEXT NOT NULL,
                    detail_text TEXT NULL,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE INDEX IF NOT EXISTS ix_worker_runs_conversation_updated
                    ON worker_runs(conversation_id, updated_at DESC);

                PRAGMA secure_delete = ON;
                """,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuilds the conversations table so that it carries the kind/project CHECK, copying every
    /// row from a snapshot inside one transaction. Foreign keys are switched off first because
    /// dropping a table while they are on performs an implicit delete, and that would cascade to
    /// messages, submissions, worker runs and purge operations.
    /// </summary>
    private static async Task MigrateToSchemaVersion3Async(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await ExecuteAsync(connection, "PRAGMA foreign_keys = OFF", cancellationToken).ConfigureAwait(false);
        try
        {
            if (await GetForeignKeysEnabledAsync(connection, cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidOperationException("SQLite foreign_keys could not be disabled before the v3 migration.");
            }

            // deferred: false begins an immediate transaction, taking the write lock before any
            // schema change.
            await using var transaction = connection.BeginTransaction(deferred: false);
            try
            {
                // Bring every older column set to the common v3 shape before copying rows.
                await EnsureSchemaObjectsAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false);
                await EnsureColumnAsync(
                        connection,
                        transaction,
                        "conversations",
                        "worker_provider",
                        "TEXT NULL",
                        cancellationToken)
                    .ConfigureAwait(false);
                await EnsureColumnAsync(
                        connection,
                        transaction,
                        "conversations",
                        "lifecycle_state",
                        "TEXT NOT NULL DEFAULT 'Active'",
                        cancellationToken)
                    .ConfigureAwait(false);
                await EnsureColumnAsync(
                        connection,
                        transaction,
                        "conversations",
                        "archived_at",
                        "TEXT NULL",
                        cancellationToken)
                    .ConfigureAwait(false);
                await EnsureColumnAsync(
                        connection,
                        transaction,
                        "worker_runs",
                        "worker_provider",
                        "TEXT NULL",
                        cancellationToken)
                    .ConfigureAwait(false);
                await EnsureColumnAsync(
                        connection,
                        transaction,
                        "worker_runs",
                        "detail_text",
                        "TEXT NULL",
                        cancellationToken)
                    .ConfigureAwait(false);

                // Row counts are captured after columns are aligned but before the rebuild. Tables
                // that do not exist yet are left out.
                var rowCounts = await CaptureMigrationRowCountsAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false);
                // The snapshot keeps a copy for the value comparison later. Any existing row that
                // breaks the new CHECK, such as a NormalChat row with a project_id, makes the
                // INSERT fail and rolls back the whole migration. The indexes are recreated
                // because dropping the old table drops its indexes.
                await ExecuteAsync(
                        connection,
                        transaction,
                        """
                        CREATE TABLE conversations_v2_snapshot AS
                        SELECT id, project_id, character_id, kind, title, worker_provider, worker_thread_id,
                               worker_model, worker_effort, worker_service_tier, created_at, updated_at,
                               lifecycle_state, archived_at
                        FROM conversations;

                        CREATE TABLE conversations_v3 (
                            id TEXT PRIMARY KEY,
                            project_id TEXT NULL REFERENCES projects(id) ON DELETE CASCADE,
                            character_id TEXT NOT NULL,
                            kind TEXT NOT NULL,
                            title TEXT NOT NULL,
                            worker_provider TEXT NULL,
                            worker_thread_id TEXT NULL,
                            worker_model TEXT NULL,
                            worker_effort TEXT NULL,
                            worker_service_tier TEXT NULL,
                            created_at TEXT NOT NULL,
                            updated_at TEXT NOT NULL,
                            lifecycle_state TEXT NOT NULL DEFAULT 'Active',
                            archived_at TEXT NULL,
                            CHECK ((kind = 'NormalChat' AND project_id IS NULL)
                                OR (kind <> 'NormalChat' AND project_id IS NOT NULL))
                        );

                        INSERT INTO conversations_v3
                            (id, project_id, character_id, kind, title, worker_provider, worker_thread_id,
                             worker_model, worker_effort, worker_service_tier, created_at, updated_at,
                             lifecycle_state, archived_at)
                        SELECT id, project_id, character_id, kind, title, worker_provider, worker_thread_id,
                               worker_model, worker_effort, worker_service_tier, created_at, updated_at,
                               lifecycle_state, archived_at
                        FROM conversations_v2_snapshot;

                        DROP TABLE conversations;
                        ALTER TABLE conversations_v3 RENAME TO conversations;

                        CREATE INDEX ix_conversations_project_updated
                            ON conversations(project_id, updated_at DESC);
                        CREATE INDEX ix_conversations_normal_character_created
                            ON conversations(character_id, created_at ASC)
                            WHERE kind = 'NormalChat';
                        """,
                        cancellationToken)
                    .ConfigureAwait(false);

                // The partial index already exists from the rebuild, so this call only adds
                // normal_chat_active_contexts when it is missing.
                await EnsureNormalChatSchemaObjectsAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false);
                // This must run while conversations_v2_snapshot still exists, which is why the
                // snapshot is dropped afterwards.
                await EnsureConversationRowsPreservedAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false);
                await VerifyMigrationRowCountsAsync(connection, transaction, rowCounts, cancellationToken)
                    .ConfigureAwait(false);
                // Foreign keys are off at this point, so violations are not blocked on write and
                // have to be looked for explicitly before committing.
                await EnsureNoForeignKeyViolationsAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false);

                await ExecuteAsync(
                        connection,
                        transaction,
                        "DROP TABLE conversations_v2_snapshot",
                        cancellationToken)
                    .ConfigureAwait(false);
                // user_version is set inside the same transaction, so the version and the rebuilt
                // table commit or roll back together.
                await ExecuteAsync(
                        connection,
                        transaction,
                        "PRAGMA user_version = 3",
                        cancellationToken)
                    .ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                try
                {
                    // Rollback uses CancellationToken.None so that a cancelled migration still
                    // undoes its partial changes.
                    await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (InvalidOperationException)
                {
                    // Preserve the migration failure when SQLite already discarded the transaction.
                }
                throw;
            }
        }
        finally
        {
            await ExecuteAsync(connection, "PRAGMA foreign_keys = ON", CancellationToken.None).ConfigureAwait(false);
            if (!await GetForeignKeysEnabledAsync(connection, CancellationToken.None).ConfigureAwait(false))
            {
                throw new InvalidOperationException("SQLite foreign_keys could not be restored after the v3 migration.");
            }

            // Checks the whole database outside any transaction after the commit or rollback.
            await EnsureNoForeignKeyViolationsAsync(connection, transaction: null, CancellationToken.None)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Adds the compaction table and sets user_version to 4 in one immediate transaction. It only
    /// creates objects and drops nothing, so foreign keys stay on.
    /// </summary>
    private static async Task MigrateToSchemaVersion4Async(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            await EnsureConversationCompactionSchemaObjectsAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await ExecuteAsync(
                    connection,
                    transaction,
                    "PRAGMA user_version = 4",
                    cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// conversation_compactions holds at most one row per conversation through its primary key. The
    /// row is deleted when either its conversation or the message in covered_through_message_id is
    /// deleted.
    /// </summary>
    private static Task EnsureConversationCompactionSchemaObjectsAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        return ExecuteAsync(
            connection,
            transaction,
            """
            CREATE TABLE IF NOT EXISTS conversation_compactions (
                conversation_id TEXT PRIMARY KEY REFERENCES conversations(id) ON DELETE CASCADE,
                state_json TEXT NOT NULL,
                covered_through_message_id TEXT NOT NULL REFERENCES messages(id) ON DELETE CASCADE,
                source_fingerprint TEXT NOT NULL,
                provider TEXT NOT NULL,
                model TEXT NOT NULL,
                input_token_estimate INTEGER NOT NULL,
                output_token_count INTEGER NULL,
                generation INTEGER NOT NULL,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );

            CREATE INDEX IF NOT EXISTS ix_conversation_compactions_updated
                ON conversation_compactions(updated_at DESC);
            """,
            cancellationToken);
    }

    /// <summary>
    /// The partial index covers only NormalChat conversations, ordered by character and creation
    /// time. normal_chat_active_contexts allows one row per character, and the UNIQUE
    /// conversation_id stops one conversation from being active for two characters.
    /// </summary>
    private static Task EnsureNormalChatSchemaObjectsAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        return ExecuteAsync(
            connection,
            transaction,
            """
            CREATE INDEX IF NOT EXISTS ix_conversations_normal_character_created
                ON conversations(character_id, created_at ASC)
                WHERE kind = 'NormalChat';

            CREATE TABLE IF NOT EXISTS normal_chat_active_contexts (
                character_id TEXT PRIMARY KEY,
                conversation_id TEXT NOT NULL UNIQUE REFERENCES conversations(id) ON DELETE CASCADE,
                updated_at TEXT NOT NULL
            );
            """,
            cancellationToken);
    }

    /// <summary>
    /// The list includes the legacy attachment table, so its rows are counted too when it exists.
    /// Absent tables get no entry and are therefore not verified later.
    /// </summary>
    private static async Task<Dictionary<string, long>> CaptureMigrationRowCountsAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        string[] tableNames =
        [
            "projects",
            "conversations",
            "messages",
            "work_chat_message_attachment_metadata",
            "work_chat_submissions",
            "work_chat_submission_attachment_metadata",
            "image_purge_operations",
            "character_chat_schema_migrations",
            "worker_runs",
            "work_chat_submission_attachments"
        ];
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var tableName in tableNames)
        {
            if (await TableExistsAsync(connection, transaction, tableName, cancellationToken).ConfigureAwait(false))
            {
                counts[tableName] = await CountRowsAsync(connection, transaction, tableName, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        return counts;
    }

    /// <summary>
    /// Every table counted before the rebuild must still exist and hold the same number of rows.
    /// For example, messages going from 120 to 119 throws, and the caller then rolls back.
    /// </summary>
    private static async Task VerifyMigrationRowCountsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyDictionary<string, long> expectedCounts,
        CancellationToken cancellationToken)
    {
        foreach (var (tableName, expectedCount) in expectedCounts)
        {
            if (!await TableExistsAsync(connection, transaction, tableName, cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidDataException($"The v3 migration removed the {tableName} table.");
            }

            var actualCount = await CountRowsAsync(connection, transaction, tableName, cancellationToken)
                .ConfigureAwait(false);
            if (actualCount != expectedCount)
            {
                throw new InvalidDataException(
                    $"The v3 migration changed the {tableName} row count from {expectedCount} to {actualCount}.");
            }
        }
    }

    private static async Task<long> CountRowsAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string tableName,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Table names cannot be bound as parameters, so they are concatenated. The names here come
        // from the fixed list in CaptureMigrationRowCountsAsync.
        command.CommandText = "SELECT COUNT(*) FROM " + tableName;
        var scalar = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // COUNT(*) comes back as a 64-bit integer, which is converted with the invariant culture.
        return Convert.ToInt64(scalar, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Compares the snapshot and the rebuilt table in both directions with EXCEPT, so a changed
    /// value, a lost row or an added row all count as a difference. SQLite's compound selects treat
    /// NULLs as equal here, so unchanged NULL columns do not register as changes.
    /// </summary>
    private static async Task EnsureConversationRowsPreservedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT EXISTS (
                SELECT 1 FROM (
                    SELECT id, project_id, character_id, kind, title, worker_provider, worker_thread_id, worker_model, worker_effort, worker_service_tier, created_at, updated_at, lifecycle_state, archived_at FROM conversations_v2_snapshot
                    EXCEPT
                    SELECT id, project_id, character_id, kind, title, worker_provider, worker_thread_id, worker_model, worker_effort, worker_service_tier, created_at, updated_at, lifecycle_state, archived_at FROM conversations
                )
            ) OR EXISTS (
                SELECT 1 FROM (
                    SELECT id, project_id, character_id, kind, title, worker_provider, worker_thread_id, worker_model, worker_effort, worker_service_tier, created_at, updated_at, lifecycle_state, archived_at FROM conversations
                    EXCEPT
                    SELECT id, project_id, character_id, kind, title, worker_provider, worker_thread_id, worker_model, worker_effort, worker_service_tier, created_at, updated_at, lifecycle_state, archived_at FROM conversations_v2_snapshot
                )
            )
            """;
        var scalar = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // The EXISTS OR EXISTS expression yields 1 when either direction found a row that differs
        // and 0 otherwise.
        if (Convert.ToInt32(scalar, CultureInfo.InvariantCulture) == 1)
        {
            throw new InvalidDataException("The v3 migration changed one or more conversation column values.");
        }
    }

    private static async Task EnsureNoForeignKeyViolationsAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA foreign_key_check";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var tableName = reader.IsDBNull(0) ? "unknown" : reader.GetString(0);
            var rowid = reader.IsDBNull(1) ? "unknown" : reader.GetInt64(1).ToString(CultureInfo.InvariantCulture);
            throw new InvalidDataException(
                $"The v3 migration found a foreign key violation in {tableName} row {rowid}.");
        }
    }

    private static async Task<bool> GetForeignKeysEnabledAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA foreign_keys";
        var scalar = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(scalar, CultureInfo.InvariantCulture) == 1;
    }
}
