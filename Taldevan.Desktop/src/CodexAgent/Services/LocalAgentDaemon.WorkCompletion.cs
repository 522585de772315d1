using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon
{
    /// <summary>
    /// Settles the running worker turn: its text, title and observation are taken off the per-turn
    /// maps, the worker view and the run's stored record show the outcome, and a pending operation
    /// waiting for this turn is released. When relaying is on and the run remembers the chat it
    /// came from, the result goes back to the character as a relay; otherwise null.
    /// </summary>
    private async Task<WorkCompletionRelay?> CompleteWorkTurnCoreAsync(
        string turnId,
        string status,
        string? errorMessage,
        CancellationToken cancellationToken,
        long? expectedUserSessionGeneration,
        bool relayCompletionToCharacter)
    {
        EnsureExpectedUserSessionGeneration(expectedUserSessionGeneration, cancellationToken);
        var finalText = _workTextByTurn.Remove(turnId, out var text) ? text.ToString().Trim() : string.Empty;
        _workTitleByTurn.Remove(turnId, out var title);
        _workObservationByTurn.Remove(turnId, out var observation);
        var workerRunId = _activeWorkerRunId;
        var succeeded = string.Equals(status, "completed", StringComparison.OrdinalIgnoreCase);
        var interrupted = string.Equals(status, "interrupted", StringComparison.OrdinalIgnoreCase);
        if (_pendingWorkOperation?.Matches(_workThreadId, turnId) == true)
        {
            _pendingWorkOperation = null;
        }

        _workTurnId = null;
        _isWorkRunning = false;
        _pendingApprovalRequests.Clear();
        _approvals.Clear();
        _activeWorkerRunId = null;
        _lastWorkTitle = string.IsNullOrWhiteSpace(title) ? _lastWorkTitle : title;
        _lastWorkSummary = succeeded ? finalText : errorMessage ?? finalText;
        _workerStatus = succeeded ? "完了" : interrupted ? "停止" : "失敗";
        _workerDetailText = string.IsNullOrWhiteSpace(_lastWorkSummary) ? _workerDetailText : _lastWorkSummary;
        if (!succeeded && !string.IsNullOrWhiteSpace(errorMessage))
        {
            _lastError = errorMessage;
        }

        if (workerRunId is not null)
        {
            _latestWorkerResult = new AgentWorkerResultView(workerRunId, succeeded);
            await _chatHistoryStore.UpdateWorkerRunAsync(
                    workerRunId,
                    succeeded ? "completed" : interrupted ? "interrupted" : "failed",
                    _workerDetailText,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        ResetWorkerProgressAggregation();
        if (!relayCompletionToCharacter ||
            workerRunId is null ||
            !_workerOriginContextByRun.TryRemove(workerRunId, out var originContext))
        {
            EmitSnapshot(expectedUserSessionGeneration);
            return null;
        }

        var relayTitle = string.IsNullOrWhiteSpace(title) ? "作業" : title;
        var relayPrompt = succeeded
            ? $"WorkerAIが作業「{relayTitle}」を完了しました。結果をユーザーに伝えてください。\n\n作業結果:\n{Truncate(finalText, 1800)}"
            : $"WorkerAIの作業「{relayTitle}」は{(interrupted ? "停止しました" : "失敗しました")}。状況をユーザーに伝えてください。\n\n詳細:\n{Truncate(errorMessage ?? finalText, 1800)}";
        var trace = observation?.Trace ?? CodexLlmObservationFactory.StartTrace(
            relayPrompt,
            DateTimeOffset.UtcNow,
            originContext.Target.ConversationId,
            _conversationTurnIndex);
        EmitSnapshot(expectedUserSessionGeneration);
        return new WorkCompletionRelay(
            relayPrompt,
            relayTitle,
            trace,
            originContext,
            workerRunId,
            finalText);
    }

    /// <summary>
    /// Hands the routed work to the WorkerAI. A running turn takes it as an added instruction when
    /// the runtime can steer; otherwise a turn starts on the conversation's worker thread (resumed,
    /// or a new thread when there is none or it belongs to another provider). The run is recorded in
    /// the chat history and remembers the chat it came from, so its result is relayed back there.
    /// </summary>
    private async Task<WorkDispatchResult> DispatchWorkerTurnAsync(
        CharacterRoute route,
        IReadOnlyList<AgentImageAttachment>? sourceImageAttachments,
        CodexTurnObservation? parentObservation,
        ChatTurnContext context,
        CancellationToken cancellationToken)
    {
        var runtime = _runtime ?? throw new InvalidOperationException("WorkerAIに接続していません。");
        // The worker reads stored images from their local files.
        var imageAttachments = await MaterializeImageAttachmentsAsync(
                ResolveWorkerImageAttachments(
                    route,
                    sourceImageAttachments ?? Array.Empty<AgentImageAttachment>(),
                    context),
                includeDataUri: false,
                cancellationToken)
            .ConfigureAwait(false);
        if (HasActiveWorkTurn() &&
            _workThreadId is { Length: > 0 } runningThreadId &&
            _workTurnId is { Length: > 0 } runningTurnId)
        {
            if (!runtime.Capabilities.SupportsInFlightSteering)
            {
                throw new InvalidOperationException("WorkerAIの作業中は新しい作業を依頼できません。完了後に依頼してください。");
            }

            await runtime.SteerWorkTurnAsync(
                    new AgentTurnSteerRequest(runningThreadId, runningTurnId, route.WorkPrompt, imageAttachments),
                    cancellationToken)
                .ConfigureAwait(false);
            SetStatus("作業中のWorkerAIに指示を追加しました。");
            return WorkDispatchResult.SteeredExistingWork;
        }

        Interlocked.Increment(ref _workerTurnStartInProgress);
        string? startingThreadId = null;
        try
        {
            var threadId = await ResolveWorkerThreadAsync(runtime, context, cancellationToken).ConfigureAwait(false);
            BeginStartingWorkerTurn(threadId);
            startingThreadId = threadId;
            var turn = await runtime.StartWorkTurnAsync(
                    new AgentTurnStartRequest(
                        threadId,
                        context.Settings.Workspace,
                        route.WorkPrompt,
                        context.WorkModel,
                        DeveloperInstructions: WorkThreadDeveloperInstructions,
                        ImageAttachments: imageAttachments,
                        Configuration: context.WorkProviderConfiguration),
                    cancellationToken)
                .ConfigureAwait(false);
            ConfirmStartingWorkerTurn(threadId, turn.SessionId, turn.TurnId);
            startingThreadId = null;
            var workerRunId = CreateId("worker-run");
            _activeWorkerRunId = workerRunId;
            try
            {
                var startedAt = DateTimeOffset.UtcNow;
                await _chatHistoryStore.AddWorkerRunAsync(
                        new WorkerRunRecord(workerRunId, context.Target.ConversationId, runtime.ProviderId, turn.SessionId, turn.TurnId, "running", route.Title, startedAt, startedAt),
                        cancellationToken)
                    .ConfigureAwait(false);
                if (CanApplyWorkChatCompletion(context))
                {
                    await RefreshWorkChatSnapshotAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                HandleWorkerRunRegistrationFailure(turn.TurnId, exception);
                throw;
            }

            _workerOriginContextByRun[workerRunId] = context;
            _workTitleByTurn[turn.TurnId] = route.Title;
            if (parentObservation is not null)
            {
                _workObservationByTurn[turn.TurnId] = parentObservation;
            }

            _workerTitle = string.IsNullOrWhiteSpace(route.Title) ? "WorkerAIの作業内容" : route.Title;
            _workerStatus = "実行中";
            _workerDetailText = string.Empty;
            ResetWorkerProgressAggregation();
            SetStatus("WorkerAIに作業を依頼しました。");
            return WorkDispatchResult.StartedNewWork;
        }
        catch
        {
            if (startingThreadId is not null)
            {
                AbandonStartingWorkerTurn(startingThreadId);
            }

            throw;
        }
        finally
        {
            Interlocked.Decrement(ref _workerTurnStartInProgress);
        }
    }

    private async Task<string> ResolveWorkerThreadAsync(
        IAgentRuntime runtime,
        ChatTurnContext context,
        CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(_workThreadId))
        {
            return _workThreadId;
        }

        var conversation = _workChatSnapshot?.SelectedConversation;
        if (conversation is not null &&
            string.Equals(conversation.Id, context.Target.ConversationId, StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(conversation.WorkerThreadId) &&
            !IsWorkerProviderMismatch(conversation, runtime.ProviderId))
        {
            var resumed = await runtime.ResumeWorkSessionAsync(
                    new AgentSessionResumeRequest(
                        conversation.WorkerThreadId,
                        context.Settings.Workspace,
                        context.WorkModel,
                        WorkThreadDeveloperInstructions,
                        context.WorkProviderConfiguration),
                    cancellationToken)
                .ConfigureAwait(false);
            return resumed.SessionId;
        }

        var session = await runtime.StartWorkSessionAsync(
                new AgentSessionStartRequest(
                    context.Settings.Workspace,
                    context.WorkModel,
                    "work",
                    WorkThreadDeveloperInstructions,
                    string.Empty,
                    context.WorkProviderConfiguration),
                cancellationToken)
            .ConfigureAwait(false);
        return session.SessionId;
    }
}
