using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon
{
    private void SetStatus(string status)
    {
        SetStatusWithoutSnapshot(status);
        EmitSnapshot();
    }

    private void SetStatusWithoutSnapshot(string status)
    {
        _lastStatus = status;
    }

    /// <summary>
    /// Applies one change to the current settings and saves the result under
    /// _settingsMutationGate, so concurrent changes are not lost. The in-memory settings change
    /// only after the save succeeded.
    /// </summary>
    private async Task<AgentSettings> CommitSettingsMutationAsync(
        Func<AgentSettings, AgentSettings> mutation,
        CancellationToken cancellationToken)
    {
        await _settingsMutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var updated = mutation(_settings);
            await _settingsStore.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
            _settings = updated;
            return updated;
        }
        finally
        {
            _settingsMutationGate.Release();
        }
    }

    private async Task PersistSettingsAsync(CancellationToken cancellationToken)
    {
        await _settingsMutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _settingsStore.SaveAsync(_settings, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _settingsMutationGate.Release();
        }
    }

    private void ResetWorkerProgressAggregation()
    {
        _workerProgressAggregator.Reset();
    }

    /// <summary>
    /// Appends one time-stamped activity line to the worker detail. A new activity ends any run
    /// of repeated progress lines.
    /// </summary>
    private void AddWorkerActivity(string kind, string? message)
    {
        ResetWorkerProgressAggregation();
        var line = ConsecutiveWorkerProgressAggregator.FormatActivityLine(
            _runtimeEventTimeProvider.GetUtcNow(),
            string.IsNullOrWhiteSpace(message) ? kind : message);
        _workerDetailText = string.IsNullOrWhiteSpace(_workerDetailText)
            ? line
            : _workerDetailText + Environment.NewLine + line;
    }

    private bool HasActiveWorkTurn()
    {
        return !string.IsNullOrWhiteSpace(_workTurnId)
            || Volatile.Read(ref _workerTurnStartInProgress) != 0;
    }

    private void ResetActiveWorkConversation()
    {
        SetActiveWorkConversationId(null);
        _workThreadId = null;
    }

    /// <summary>
    /// Starts a fresh conversation id, so the next turn is not counted as part of the old one.
    /// </summary>
    private void ResetConversationContext()
    {
        _conversationId = CreateId("conversation");
        _conversationTurnIndex = 0;
    }
}
