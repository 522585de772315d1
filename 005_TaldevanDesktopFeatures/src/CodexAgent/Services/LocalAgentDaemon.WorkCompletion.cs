using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon
{
    /// <summary>
    /// Settles the running worker turn: its text, title and observation are taken off the per-turn
    /// maps, the worker view shows the outcome, and a pending operation waiting for this turn is
    /// released. When relaying is on and the run remembers the chat it came from, the result goes
    /// back to the character as a relay; otherwise null.
    /// </summary>
    private Task<WorkCompletionRelay?> CompleteWorkTurnCoreAsync(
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
        }

        ResetWorkerProgressAggregation();
        if (!relayCompletionToCharacter ||
            workerRunId is null ||
            !_workerOriginContextByRun.TryRemove(workerRunId, out var originContext))
        {
            EmitSnapshot(expectedUserSessionGeneration);
            return Task.FromResult<WorkCompletionRelay?>(null);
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
        return Task.FromResult<WorkCompletionRelay?>(new WorkCompletionRelay(
            relayPrompt,
            relayTitle,
            trace,
            originContext,
            workerRunId,
            finalText));
    }
}
