/*
 * Builds the work chat's visible rows by merging the latest workspace snapshot's saved messages
 * and submissions with locally tracked pending submissions, pending voice transcriptions and a
 * pending assistant response. Send results arrive through ApplySubmissionResult, which records an
 * updated submission in _pendingWorkChatSubmissions and rebuilds.
 * RemoveConfirmedPendingSubmissions drops those local entries once the snapshot agrees with them.
 * Each rebuild disposes the old views, sorts the new rows by time and then by insertion order, and
 * starts image loading under a cancellation source that the next load or an archive cancels.
 * Archiving a conversation strips image payloads from the snapshot, and worker panel rows are
 * built from history plus live detail text.
 */
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;

namespace Taldevan.Desktop.Features.WorkChat.ViewModels;

public sealed partial class WorkChatViewModel : ChatImageAttachmentComposerViewModel
{
    /// <summary>
    /// Returns the envelope to resend for a submission. A locally pending entry is returned as is.
    /// Otherwise a persisted submission must still match the snapshot's selected conversation, its
    /// character (case-insensitive) and its project, or an error status is set and null returned.
    /// Non-persisted submissions skip that match.
    /// </summary>
    private WorkChatSendEnvelope? ResolveRetryEnvelope(WorkChatSubmission submission, bool isPersisted)
    {
        if (_pendingWorkChatSubmissions.TryGetValue(submission.MessageId, out var pending))
        {
            return pending.Envelope;
        }

        CharacterChatWorkspaceSnapshot? workspace = _latestWorkChatWorkspace;
        CharacterChatConversation? conversation = workspace?.SelectedConversation;
        if (isPersisted
            && (workspace is null
                || conversation is null
                || !string.Equals(conversation.Id, submission.ConversationId, StringComparison.Ordinal)
                || !string.Equals(conversation.CharacterId, submission.CharacterId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(workspace.Project.Id, submission.ProjectId, StringComparison.Ordinal)))
        {
            _notifications.SetStatus("再送対象が現在の作業チャットと一致しません。", Avalonia.Controls.Notifications.NotificationType.Error);
            return null;
        }

        // The snapshot's project path is preferred, with the view model's own workspace path as
        // fallback. A null or whitespace result means there is no retry.
        string? workspacePath = workspace?.Project.WorkspacePath ?? _workspacePath;
        if (string.IsNullOrWhiteSpace(workspacePath))
        {
            _notifications.SetStatus("再送対象のWorkspaceを特定できません。", Avalonia.Controls.Notifications.NotificationType.Error);
            return null;
        }

        // The target is rebuilt from the submission's own character and conversation IDs, so the
        // resend goes to the WorkChat conversation it was recorded for.
        return submission.ToEnvelope() with
        {
            Target = new ChatConversationTarget(ChatSourceKind.WorkChat, submission.CharacterId, submission.ConversationId, workspacePath),
        };
    }

    /// <summary>
    /// Creates a submission record for a result that has neither a pending entry nor a snapshot
    /// copy. The conversation ID falls through the explicit argument, the envelope target, the
    /// selected conversation and then an empty string. The project ID is empty when no snapshot is
    /// loaded.
    /// </summary>
    private WorkChatSubmission CreateLocalSubmission(
        WorkChatSendEnvelope envelope,
        WorkChatSubmissionState state,
        string? errorMessage,
        string? conversationId = null)
    {
        CharacterChatWorkspaceSnapshot? workspace = _latestWorkChatWorkspace;
        return new WorkChatSubmission(
            envelope.MessageId,
            workspace?.Project.Id ?? string.Empty,
            envelope.Target.CharacterId,
            conversationId ?? envelope.Target.ConversationId ?? workspace?.SelectedConversation?.Id ?? string.Empty,
            envelope.Text,
            envelope.ImageAttachments,
            state,
            errorMessage,
            envelope.CreatedAt,
            DateTimeOffset.UtcNow);
    }

    private void ApplySubmissionResult(
        WorkChatSendEnvelope envelope,
        WorkChatSubmissionResult result,
        int userSessionGeneration)
    {
        // A result that arrives after dispose, or after the user session generation has changed,
        // is dropped so that a stale send cannot repopulate another session's list. The generation
        // is read with Volatile.Read.
        if (IsDisposed || userSessionGeneration != Volatile.Read(ref _userSessionGeneration))
        {
            return;
        }

        // The base record comes from the pending entry first, then from the snapshot's
        // submissions, and only then from a newly created record.
        var submission = _pendingWorkChatSubmissions.TryGetValue(envelope.MessageId, out var pending)
            ? pending.Submission
            : FindSubmission(envelope.MessageId) ?? CreateLocalSubmission(envelope, result.State, result.ErrorMessage, result.ConversationId);
        // A null ConversationId in the result keeps the existing one. For example, a first send
        // into a new chat that returns "c1" fills in "c1" on both the submission and the envelope
        // target, so a later retry goes to "c1".
        var updatedSubmission = submission with
        {
            ConversationId = result.ConversationId ?? submission.ConversationId,
            State = result.State,
            ErrorMessage = result.ErrorMessage,
            UpdatedAt = DateTimeOffset.UtcNow,
        };
        var effectiveEnvelope = envelope with
        {
            Target = envelope.Target with { ConversationId = result.ConversationId ?? envelope.Target.ConversationId },
        };
        // Overwrites any earlier entry for this message ID. The entry stays until
        // RemoveConfirmedPendingSubmissions sees a matching persisted copy, or until its
        // conversation is archived.
        _pendingWorkChatSubmissions[envelope.MessageId] = new PendingWorkChatSubmission(
            updatedSubmission,
            result.IsPersisted,
            effectiveEnvelope);
        RebuildWorkChatMessages();
    }

    private WorkChatSubmission? FindSubmission(string messageId)
    {
        return (_latestWorkChatWorkspace?.Submissions ?? Array.Empty<WorkChatSubmission>())
            .FirstOrDefault(submission => string.Equals(submission.MessageId, messageId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Drops a pending entry only when the persisted copy has the same state and the same error
    /// text (ordinal). While the store still shows an older state, the local entry keeps overriding
    /// it during rebuilds.
    /// </summary>
    private void RemoveConfirmedPendingSubmissions(IReadOnlyList<WorkChatSubmission> persistedSubmissions)
    {
        foreach (var submission in persistedSubmissions)
        {
            if (_pendingWorkChatSubmissions.TryGetValue(submission.MessageId, out var pending)
                && pending.Submission.State == submission.State
                && string.Equals(pending.Submission.ErrorMessage, submission.ErrorMessage, StringComparison.Ordinal))
            {
                _pendingWorkChatSubmissions.Remove(submission.MessageId);
            }
        }
    }

    /// <summary>
    /// Rebuilds WorkChatMessages from three sources in a fixed order: saved transcript messages,
    /// live placeholders and unsaved user submissions. Each message ID appears at most once, with
    /// the earlier source winning.
    /// </summary>
    private void RebuildWorkChatMessages(bool startImageLoading = true)
    {
        if (IsDisposed)
        {
            return;
        }

        // Seeds the lookup with every snapshot submission, marked persisted and carrying a retry
        // envelope that points at the snapshot's workspace path. ToDictionary throws if the
        // snapshot holds two submissions with the same message ID.
        var submissionLookup = (_latestWorkChatWorkspace?.Submissions ?? Array.Empty<WorkChatSubmission>())
            .ToDictionary(
                submission => submission.MessageId,
                submission => new PendingWorkChatSubmission(
                    submission,
                    true,
                    submission.ToEnvelope() with
                    {
                        Target = new ChatConversationTarget(
                            ChatSourceKind.WorkChat,
                            submission.CharacterId,
                            submission.ConversationId,
                            _latestWorkChatWorkspace?.Project.WorkspacePath ?? _workspacePath),
                    }),
                StringComparer.Ordinal);
        // Pending entries replace snapshot entries with the same ID, so local state wins until it
        // is confirmed.
        foreach (var pending in _pendingWorkChatSubmissions)
        {
            submissionLookup[pending.Key] = pending.Value;
        }

        var persistedMessageIds = new HashSet<string>(StringComparer.Ordinal);
        var messages = new List<(DateTimeOffset Time, int Order, WorkChatMessageView View)>();
        var order = 0;
        // Troubleshooting-role messages are never shown. A saved message with no matching
        // submission is treated as persisted.
        foreach (var message in _latestWorkChatWorkspace?.Messages ?? Array.Empty<CharacterChatMessage>())
        {
            if (message.Role == Taldevan.Desktop.Features.CodexAgent.Models.TranscriptRole.Troubleshooting)
            {
                continue;
            }

            persistedMessageIds.Add(message.Id);
            submissionLookup.TryGetValue(message.Id, out var pending);
            messages.Add((message.CreatedAt, order++, new WorkChatMessageView(
                message,
                pending?.Submission,
                pending?.IsPersisted ?? true,
                _retryingWorkChatSubmissionIds.Contains(message.Id),
                IsSelectedConversationReadOnly)));
        }

        string? selectedConversationId = _latestWorkChatWorkspace?.SelectedConversation?.Id;
        string? selectedWorkspacePath = _latestWorkChatWorkspace?.Project.WorkspacePath;
        // Voice transcriptions in progress become user placeholders, and a pending assistant
        // response becomes an assistant placeholder.
        var liveWorkChatMessages = _pendingVoiceTranscriptions
            .Select(pending => (pending.MessageId, pending.Target, pending.CreatedAt, Role: Taldevan.Desktop.Features.CodexAgent.Models.TranscriptRole.User))
            .ToList();
        if (_pendingAssistantResponse is not null)
        {
            liveWorkChatMessages.Add((
                _pendingAssistantResponse.MessageId,
                _pendingAssistantResponse.Target,
                _pendingAssistantResponse.CreatedAt,
                Taldevan.Desktop.Features.CodexAgent.Models.TranscriptRole.Assistant));
        }

        foreach (var live in liveWorkChatMessages)
        {
            var target = live.Target;
            // With no conversation selected, only live items without a conversation ID match.
            // Otherwise the IDs must match ordinally.
            var belongsToSelectedConversation = string.IsNullOrWhiteSpace(selectedConversationId)
                ? string.IsNullOrWhiteSpace(target.ConversationId)
                : string.Equals(target.ConversationId, selectedConversationId, StringComparison.Ordinal);
            // A live item is shown only when it is for WorkChat, for the selected character, in
            // the selected conversation, and has a matching workspace path if it carries one. The
            // final Add both tests and reserves the ID, so a saved message or an earlier live item
            // with that ID suppresses it.
            if (target.SourceKind != ChatSourceKind.WorkChat
                || !string.Equals(target.CharacterId, _selectedCharacterId, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(target.WorkspacePath)
                    && !string.Equals(target.WorkspacePath, selectedWorkspacePath, StringComparison.OrdinalIgnoreCase))
                || !belongsToSelectedConversation
                || !persistedMessageIds.Add(live.MessageId))
            {
                continue;
            }

            // Placeholder row with "..." as its text and isPending set. It has no submission, so
            // it offers no retry.
            messages.Add((
                live.CreatedAt,
                order++,
                new WorkChatMessageView(
                    new CharacterChatMessage(
                        live.MessageId,
                        target.ConversationId ?? string.Empty,
                        live.Role,
                        "...",
                        live.CreatedAt),
                    submission: null,
                    isPersisted: true,
                    isRetrying: false,
                    isReadOnly: IsSelectedConversationReadOnly,
                    isPending: true)));
        }

        foreach (var pending in submissionLookup.Values)
        {
            var submission = pending.Submission;
            // With no selected conversation, submissions without a conversation ID match, and when
            // no snapshot is loaded every submission matches. With a selection, a blank
            // conversation ID never matches.
            var belongsToSelectedConversation = string.IsNullOrWhiteSpace(selectedConversationId)
                ? string.IsNullOrWhiteSpace(submission.ConversationId) || _latestWorkChatWorkspace is null
                : !string.IsNullOrWhiteSpace(submission.ConversationId)
                    && string.Equals(submission.ConversationId, selectedConversationId, StringComparison.Ordinal);
            // Only sending or not-accepted submissions without a saved message become synthetic user
            // rows. Other states are assumed to appear as saved transcript messages.
            if (persistedMessageIds.Contains(submission.MessageId)
                || submission.State is not (WorkChatSubmissionState.Sending or WorkChatSubmissionState.NotAccepted)
                || !belongsToSelectedConversation)
            {
                continue;
            }

            var userMessage = new CharacterChatMessage(
                submission.MessageId,
                submission.ConversationId,
                Taldevan.Desktop.Features.CodexAgent.Models.TranscriptRole.User,
                submission.Text,
                submission.CreatedAt,
                ImageAttachments: submission.ImageAttachments);
            messages.Add((submission.CreatedAt, order++, new WorkChatMessageView(
                userMessage,
                submission,
                pending.IsPersisted,
                _retryingWorkChatSubmissionIds.Contains(submission.MessageId),
                IsSelectedConversationReadOnly)));
        }

        // The old views are disposed before the collection is cleared, because each view is
        // IDisposable.
        DisposeAndClear(WorkChatMessages);
        // Rows are sorted by time, and ties keep insertion order. That order is saved messages,
        // then live placeholders, then submissions.
        foreach (var item in messages.OrderBy(item => item.Time).ThenBy(item => item.Order))
        {
            WorkChatMessages.Add(item.View);
        }

        // Callers pass false to rebuild rows without restarting image loads.
        if (startImageLoading)
        {
            StartLoadingWorkChatImages();
        }
    }

    /// <summary>
    /// Uses the sidebar project's archived list when it has entries or belongs to a different
    /// project than the snapshot. Only for the snapshot's own project with an empty list does it
    /// fall back to the snapshot's archived conversations.
    /// </summary>
    private static IReadOnlyList<CharacterChatConversation> ResolveArchivedConversations(
        CharacterChatWorkspaceSnapshot workspace,
        CharacterChatSidebarProject project)
    {
        if (project.ResolvedArchivedChats.Count > 0
            || !string.Equals(project.Project.Id, workspace.Project.Id, StringComparison.Ordinal))
        {
            return project.ResolvedArchivedChats;
        }

        return workspace.ResolvedArchivedConversations;
    }

    private bool IsSelectedConversation(string conversationId)
    {
        return string.Equals(_latestWorkChatWorkspace?.SelectedConversation?.Id, conversationId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Pending submissions for the conversation are dropped whichever conversation is selected. The
    /// draft, attachment and image reset runs only when the archived conversation is the selected
    /// one.
    /// </summary>
    private void ClearConversationTransientStateForArchive(string conversationId)
    {
        RemovePendingSubmissionsForConversation(conversationId);
        if (!IsSelectedConversation(conversationId))
        {
            return;
        }

        SelectedConversationLifecycleState = CharacterConversationLifecycleState.Archiving;
        DraftMessage = string.Empty;
        ClearChatImageAttachments();
        // Cancels in-flight loads before payloads are stripped and the views are replaced.
        CancelWorkChatImageLoading();
        // Stripping happens before both rebuilds, so the new views are built from attachments
        // without a data URI or local path.
        StripConversationImagePayloads(conversationId);
        RebuildWorkChatMessages();
        if (_latestWorkChatWorkspace is { } workspace)
        {
            RebuildWorkerPanelMessages(workspace, WorkerDetailText, IsWorkerRunning);
        }
        // Marks every attachment view in the freshly rebuilt chat and worker rows as archiving.
        foreach (var attachment in WorkChatMessages.SelectMany(message => message.ImageAttachments)
            .Concat(WorkChatWorkerMessages.SelectMany(message => message.ImageAttachments)))
        {
            attachment.MarkArchiving();
        }
    }

    private void RemovePendingSubmissionsForConversation(string conversationId)
    {
        // Keys are copied with ToArray before removal, because removing entries while enumerating
        // the dictionary would throw.
        foreach (var messageId in _pendingWorkChatSubmissions
            .Where(pair => string.Equals(pair.Value.Submission.ConversationId, conversationId, StringComparison.Ordinal))
            .Select(pair => pair.Key)
            .ToArray())
        {
            _pendingWorkChatSubmissions.Remove(messageId);
            // The retry flag is cleared with the pending entry so that no stale retrying state
            // remains for that ID.
            _retryingWorkChatSubmissionIds.Remove(messageId);
        }
    }

    private void StripConversationImagePayloads(string conversationId)
    {
        if (_latestWorkChatWorkspace is not { } workspace)
        {
            return;
        }
        // Replaces the snapshot with a copy in which the messages and submissions of this
        // conversation have their attachments' DataUri and LocalPath set to null. A null
        // Submissions list becomes an empty array.
        _latestWorkChatWorkspace = workspace with
        {
            Messages = workspace.Messages.Select(message => string.Equals(
                message.ConversationId,
                conversationId,
                StringComparison.Ordinal)
                ? message with { ImageAttachments = StripImagePayloads(message.ImageAttachments) }
                : message).ToArray(),
            Submissions = (workspace.Submissions ?? Array.Empty<WorkChatSubmission>()).Select(submission => string.Equals(
                submission.ConversationId,
                conversationId,
                StringComparison.Ordinal)
                ? submission with { ImageAttachments = StripImagePayloads(submission.ImageAttachments) }
                : submission).ToArray(),
        };
        // Resets _workChatRebuildKey to null after the snapshot is replaced.
        _workChatRebuildKey = null;
    }

    private static IReadOnlyList<AgentImageAttachment> StripImagePayloads(IReadOnlyList<AgentImageAttachment> attachments)
    {
        // A null list yields an empty array. Every other field of each attachment is kept.
        return (attachments ?? Array.Empty<AgentImageAttachment>())
            .Select(attachment => attachment with { DataUri = null, LocalPath = null })
            .ToArray();
    }

    /// <summary>
    /// Cancels the previous batch first, so only the latest batch's token stays live. Nothing is
    /// loaded after dispose or while the selected conversation is read-only.
    /// </summary>
    private void StartLoadingWorkChatImages()
    {
        CancelWorkChatImageLoading();
        if (IsDisposed || IsSelectedConversationReadOnly)
        {
            return;
        }

        // The token is linked to _shutdownToken, so shutdown also cancels every load in the batch.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdownToken);
        _workChatImageLoadCancellation = cancellation;
        var cancellationToken = cancellation.Token;
        // Gathers attachments from both the chat rows and the worker rows, skipping purged ones.
        // Distinct keeps a view that appears twice from being loaded twice.
        foreach (var attachment in WorkChatMessages.SelectMany(message => message.ImageAttachments)
            .Concat(WorkChatWorkerMessages.SelectMany(message => message.ImageAttachments))
            .Where(attachment => !attachment.IsPurged)
            .Distinct()
            .ToArray())
        {
            // Fire-and-forget load. LoadWorkChatImageAsync catches its own exceptions.
            _ = LoadWorkChatImageAsync(attachment, cancellationToken);
        }
    }

    /// <summary>
    /// Materializes the attachment through the agent, builds a bitmap, and hands it to the view on
    /// the dispatcher. A null bitmap or a failure marks the view unavailable, while cancellation
    /// ends the load quietly.
    /// </summary>
    private async Task LoadWorkChatImageAsync(
        WorkChatMessageImageAttachmentView attachment,
        CancellationToken cancellationToken)
    {
        try
        {
            var materialized = await _agent.MaterializeWorkChatImageAsync(
                attachment.Attachment,
                cancellationToken).ConfigureAwait(false);
            // Checked again because the batch may have been cancelled while materialization was
            // awaited.
            cancellationToken.ThrowIfCancellationRequested();
            var bitmap = WorkChatMessageImageAttachmentView.CreateBitmap(materialized);
            if (bitmap is null)
            {
                await _dispatcher.DispatchAsync(attachment.MarkUnavailable).ConfigureAwait(false);
                return;
            }

            // On the dispatcher, the bitmap is disposed if cancellation arrived in the meantime or
            // the view declines it, so a bitmap the view does not keep is disposed here.
            await _dispatcher.DispatchAsync(() =>
            {
                if (cancellationToken.IsCancellationRequested || !attachment.TrySetImageSource(bitmap))
                {
                    bitmap.Dispose();
                }
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Any failure other than cancellation marks the view unavailable. Cancellation is
            // swallowed by the catch above.
            await _dispatcher.DispatchAsync(attachment.MarkUnavailable).ConfigureAwait(false);
        }
    }

    private void CancelWorkChatImageLoading()
    {
        // Interlocked.Exchange takes the source atomically, so two callers cannot both cancel and
        // dispose the same source.
        var cancellation = Interlocked.Exchange(ref _workChatImageLoadCancellation, null);
        if (cancellation is not null)
        {
            cancellation.Cancel();
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Replaces the target's contents with the source in source order, without disposing the
    /// removed items.
    /// </summary>
    private static void SyncCollection<T>(ObservableCollection<T> target, IReadOnlyCollection<T> source)
    {
        target.Clear();
        foreach (var value in source)
        {
            target.Add(value);
        }
    }

    private static void DisposeAndClear<T>(ObservableCollection<T> target)
        where T : IDisposable
    {
        // Iterates over a copy, then clears the collection, so that every item is disposed before
        // it is removed.
        foreach (var value in target.ToArray())
        {
            value.Dispose();
        }

        target.Clear();
    }

    /// <summary>
    /// Overload that uses an empty provider ID, a resolver that returns an empty string, and a
    /// worker that is not running.
    /// </summary>
    internal static IReadOnlyCollection<WorkChatWorkerMessageView> BuildWorkerPanelMessages(
        CharacterChatWorkspaceSnapshot workspace,
        string workerDetailText,
        System.TimeProvider? timeProvider = null)
    {
        return BuildWorkerPanelMessages(
            workspace,
            workerDetailText,
            string.Empty,
            _ => string.Empty,
            timeProvider,
            isWorkerRunning: false);
    }

    /// <summary>
    /// Returns the history rows followed by the live rows. The history IDs and whether any history
    /// exists are passed to the live builder. The time comes from the given provider, or the system
    /// clock's local time.
    /// </summary>
    internal static IReadOnlyCollection<WorkChatWorkerMessageView> BuildWorkerPanelMessages(
        CharacterChatWorkspaceSnapshot workspace,
        string workerDetailText,
        string currentProviderId,
        Func<string, string> resolveProviderDisplayName,
        System.TimeProvider? timeProvider = null,
        bool isWorkerRunning = false)
    {
        // Throws ArgumentNullException for a null resolver before anything is built.
        ArgumentNullException.ThrowIfNull(resolveProviderDisplayName);

        List<WorkChatWorkerMessageView> messages = BuildWorkerPanelHistoryMessages(
            workspace,
            resolveProviderDisplayName,
            out var visibleHistoryIds).ToList();
        var localTime = (timeProvider ?? System.TimeProvider.System).GetLocalNow();
        var hasPersistedRows = messages.Count > 0;
        messages.AddRange(
            BuildWorkerPanelLiveMessages(
                    workerDetailText,
                    visibleHistoryIds,
                    hasPersistedRows,
                    localTime,
                    ResolveWorkerProviderRole(currentProviderId, resolveProviderDisplayName),
                    isWorkerRunning)
                .Select(message => CreateWorkerPanelMessageView(message, workspace.Project.WorkspacePath)));
        return messages;
    }

    /// <summary>
    /// Instance counterpart of the static builder that writes into WorkChatWorkerMessages after
    /// disposing the old views. It uses the agent's display-name resolver, the view model's time
    /// provider and the current worker provider ID.
    /// </summary>
    private void RebuildWorkerPanelMessages(
        CharacterChatWorkspaceSnapshot workspace,
        string? workerDetailText,
        bool isWorkerRunning)
    {
        DisposeAndClear(WorkChatWorkerMessages);
        Func<string, string> resolveProviderDisplayName = _agent.ResolveProviderDisplayName;
        var historyMessages = BuildWorkerPanelHistoryMessages(
            workspace,
            resolveProviderDisplayName,
            out var visibleHistoryIds);
        foreach (var message in historyMessages)
        {
            WorkChatWorkerMessages.Add(message);
        }

        // Records how many rows came from history, which separates them from the live rows that
        // follow.
        _workerPanelHistoryCount = historyMessages.Count;
        foreach (var message in BuildWorkerPanelLiveMessages(
            workerDetailText,
            visibleHistoryIds,
            historyMessages.Count > 0,
            _workerPanelTimeProvider.GetLocalNow(),
            ResolveWorkerProviderRole(GetCurrentWorkerProviderId(), resolveProviderDisplayName),
            isWorkerRunning))
        {
            WorkChatWorkerMessages.Add(CreateWorkerPanelMessageView(message, workspace.Project.WorkspacePath));
        }
    }
}
