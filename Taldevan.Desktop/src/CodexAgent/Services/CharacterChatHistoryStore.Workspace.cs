using Taldevan.Desktop.Features.CodexAgent.Models;
using Microsoft.Data.Sqlite;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class CharacterChatHistoryStore
{
    /// <summary>
    /// Loads one character's work chats for the workspace: the workspace's project (created when
    /// missing), every project the character has chats in, and the selected conversation with its
    /// messages, worker runs and submissions. The requested conversation is selected when it
    /// belongs to this character; otherwise the newest active chat of the workspace's project.
    /// SelectedConversation is null when the project has no chat yet.
    /// </summary>
    public async Task<CharacterChatWorkspaceSnapshot> LoadWorkspaceSnapshotAsync(
        string characterId,
        string workspacePath,
        string? selectedConversationId,
        CancellationToken cancellationToken)
    {
        var normalizedCharacterId = NormalizeCharacterId(characterId);
        // The project is looked up or created on its own connection before this transaction
        // starts. A newly created project therefore stays saved even if the reads below fail.
        var project = await UpsertProjectAsync(workspacePath, cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();

        // All projects are read and filtered in memory below; the list keeps the updated_at DESC
        // order for the sidebar.
        var projects = new List<CharacterChatProject>();
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                SELECT id, workspace_path, display_name, created_at, updated_at
                FROM projects
                ORDER BY updated_at DESC
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                projects.Add(new CharacterChatProject(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    ParseTime(reader.GetString(3)),
                    ParseTime(reader.GetString(4))));
            }
        }

        var conversations = new List<CharacterChatConversation>();
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Every non-NormalChat conversation of the character is loaded, across all projects
            // and including inactive ones. The sidebar, the current project's lists and the
            // selection are all built from this one list.
            command.CommandText = $"""
                SELECT {ConversationColumns}
                FROM conversations
                WHERE character_id = $character_id AND kind <> 'NormalChat'
                ORDER BY updated_at DESC
                """;
            command.Parameters.AddWithValue("$character_id", normalizedCharacterId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                conversations.Add(ReadConversation(reader));
            }
        }

        // The workspace's project is always kept, even with no chats. Any other project appears
        // only if this character has at least one conversation in it.
        var sidebarProjects = projects
            .Where(item => item.Id == project.Id || conversations.Any(conversation => conversation.ProjectId == item.Id))
            .Select(item => CreateSidebarProject(item, conversations))
            .ToArray();
        var current = CreateSidebarProject(project, conversations);
        // A requested id that is null, unknown, a NormalChat or another character's conversation
        // finds no match here and falls back. An explicit match may be inactive or in another
        // project; the fallback only picks active chats of the current project.
        var selected = conversations.FirstOrDefault(conversation =>
                string.Equals(conversation.Id, selectedConversationId, StringComparison.Ordinal))
            ?? current.ProjectChats.Concat(current.InstantChats).OrderByDescending(item => item.UpdatedAt).FirstOrDefault();

        var messages = new List<CharacterChatMessage>();
        var workerRuns = new List<WorkerRunRecord>();
        var submissions = new List<WorkChatSubmission>();
        // With nothing selected, messages, worker runs and submissions are returned as empty
        // lists.
        if (selected is not null)
        {
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
                    SELECT id, conversation_id, role, text, created_at, metrics_json
                    FROM messages
                    WHERE conversation_id = $conversation_id
                    ORDER BY created_at ASC
                    """;
                command.Parameters.AddWithValue("$conversation_id", selected.Id);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    messages.Add(ReadMessage(reader));
                }
            }

            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
                    SELECT id, conversation_id, worker_provider, worker_thread_id, worker_turn_id,
                        status, title, created_at, updated_at, detail_text
                    FROM worker_runs
                    WHERE conversation_id = $conversation_id
                    ORDER BY updated_at DESC
                    """;
                command.Parameters.AddWithValue("$conversation_id", selected.Id);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    workerRuns.Add(ReadWorkerRun(reader));
                }
            }

            var submissionIds = new List<string>();
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
                    SELECT message_id
                    FROM work_chat_submissions
                    WHERE conversation_id = $conversation_id
                    ORDER BY created_at ASC
                    """;
                command.Parameters.AddWithValue("$conversation_id", selected.Id);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    submissionIds.Add(reader.GetString(0));
                }
            }

            // Ids whose submission cannot be loaded are skipped, so there can be fewer submissions
            // than ids; the rest keep created_at order.
            foreach (var submissionId in submissionIds)
            {
                if (await TryLoadUserSubmissionAsync(connection, transaction, submissionId, cancellationToken)
                        .ConfigureAwait(false) is { } submission)
                {
                    submissions.Add(submission);
                }
            }
        }

        // Every read above ran in this one transaction, so the sidebar, the selection and its
        // details come from the same database state.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new CharacterChatWorkspaceSnapshot(
            project,
            sidebarProjects,
            current.ProjectChats,
            current.InstantChats,
            selected!,
            messages,
            workerRuns,
            submissions,
            current.ResolvedArchivedChats);
    }

    /// <summary>
    /// Splits the project's conversations into active project chats, active instant chats and
    /// inactive ones, keeping the input order. An active conversation of any other kind is in none
    /// of the three lists.
    /// </summary>
    private static CharacterChatSidebarProject CreateSidebarProject(
        CharacterChatProject project,
        IReadOnlyList<CharacterChatConversation> conversations)
    {
        var owned = conversations.Where(conversation => conversation.ProjectId == project.Id).ToArray();
        return new CharacterChatSidebarProject(
            project,
            owned.Where(conversation => conversation.IsActive && conversation.Kind == CharacterConversationKind.ProjectChat).ToArray(),
            owned.Where(conversation => conversation.IsActive && conversation.Kind == CharacterConversationKind.InstantChat).ToArray(),
            owned.Where(conversation => !conversation.IsActive).ToArray());
    }
}
