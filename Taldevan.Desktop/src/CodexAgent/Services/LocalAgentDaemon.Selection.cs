/*
 * Handles user requests to switch the selected character or workspace and to reset the normal-chat
 * context. Both switch methods follow the same pattern. Under _workerControlGate they refuse while
 * a character is responding, and apply the change at once when no work turn is active. Otherwise
 * they record a PendingWorkOperation, release the gate, wait for the worker to stop, and loop to
 * re-check. The reset method uses _normalChatContextGate for its in-progress flag and counters,
 * and _userSessionLock to capture the session and re-check it after the awaited store call. A
 * refresh flagged during a reset is run in its finally block.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
{
    public async Task SelectCharacterAsync(string characterId, CancellationToken cancellationToken)
    {
        using CancellationTokenSource operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        // Rebinding the parameter makes every later gate wait, apply and deferral use the
        // per-operation token instead of the caller's token.
        cancellationToken = operationCancellation.Token;
        // The loop repeats only after the worker stopped, so state is re-read under the gate; if
        // another work turn became active meanwhile, the request is deferred again.
        for (;;)
        {
            PendingWorkOperation? operation = null;
            await _workerControlGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_isCharacterResponding)
                {
                    // Reselecting the current character during a response returns silently; only a
                    // different id sets the status.
                    if (!string.Equals(characterId, _selectedCharacter.Id, StringComparison.Ordinal))
                    {
                        SetStatus("キャラクターの応答中は、完了後にキャラクターを切り替えてください。");
                    }
                    return;
                }

                // Reselecting the current character during a work turn skips deferral and goes to
                // ApplySelectedCharacterAsync.
                if (HasActiveWorkTurn() && !string.Equals(characterId, _selectedCharacter.Id, StringComparison.Ordinal))
                {
                    // The thread and turn ids are captured here, so the deferral refers to the
                    // turn that was active when the request was read.
                    operation = PendingWorkOperation.SwitchCharacter(characterId, _workThreadId, _workTurnId);
                }
                else
                {
                    await ApplySelectedCharacterAsync(characterId, cancellationToken).ConfigureAwait(false);
                    return;
                }
            }
            finally
            {
                // The gate is released before DeferUntilWorkerStoppedAsync, so the wait for the
                // worker happens outside it.
                _workerControlGate.Release();
            }

            // operation is non-null here because every other path through the try block returns.
            if (await DeferUntilWorkerStoppedAsync(
                    operation!,
                    "WorkerAIを停止してからキャラクターを切り替えます。",
                    cancellationToken).ConfigureAwait(false) == WorkerStopDeferralResult.Stopped)
            {
                continue;
            }

            return;
        }
    }

    public async Task SelectWorkspaceAsync(string workspace, CancellationToken cancellationToken)
    {
        // Null, empty or whitespace-only input returns before any operation cancellation source is
        // created.
        if (string.IsNullOrWhiteSpace(workspace))
        {
            return;
        }
        workspace = workspace.Trim();

        using CancellationTokenSource operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken = operationCancellation.Token;
        for (;;)
        {
            PendingWorkOperation? operation = null;
            await _workerControlGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_isCharacterResponding)
                {
                    if (!string.Equals(_settings.Workspace, workspace, StringComparison.Ordinal))
                    {
                        SetStatus("キャラクターの応答中は、完了後にWorkspaceを切り替えてください。");
                    }
                    return;
                }

                // Unlike character selection, no equality check is made: during an active work
                // turn even the current workspace is deferred.
                if (HasActiveWorkTurn())
                {
                    operation = PendingWorkOperation.SwitchWorkspace(workspace, _workThreadId, _workTurnId);
                }
                else
                {
                    await ApplyWorkspaceAsync(workspace, cancellationToken).ConfigureAwait(false);
                    return;
                }
            }
            finally
            {
                _workerControlGate.Release();
            }

            if (await DeferUntilWorkerStoppedAsync(
                    operation!,
                    "WorkerAIを停止してからWorkspaceを切り替えます: " + workspace,
                    cancellationToken).ConfigureAwait(false) == WorkerStopDeferralResult.Stopped)
            {
                continue;
            }

            return;
        }
    }

    /// <summary>
    /// 通常会話モデルの文脈だけをリセットし、次の発話から新しい会話として扱います。
    /// </summary>
    public async Task<bool> ResetNormalChatContextForFutureTurnsAsync(CancellationToken cancellationToken)
    {
        // Only one reset runs at a time; a concurrent call returns false. Both counters are
        // incremented before any await, while the in-progress flag is set.
        lock (_normalChatContextGate)
        {
            if (_normalChatContextResetInProgress)
            {
                return false;
            }

            _normalChatContextResetInProgress = true;
            _normalChatContextGeneration++;
            _normalChatRefreshRequestGeneration++;
        }

        CancellationToken sessionCancellationToken = default;
        // sessionCaptured tells the finally block whether sessionCancellationToken holds a real
        // session token rather than the default.
        bool sessionCaptured = false;
        long sessionGeneration = 0;
        try
        {
            CharacterProfile character;
            lock (_userSessionLock)
            {
                // A reset needs an active session whose cancellation source exists and is not
                // cancelled.
                if (_userSessionState != UserSessionState.Active
                    || _userSessionCancellation is null
                    || _userSessionCancellation.IsCancellationRequested)
                {
                    return false;
                }

                sessionGeneration = _userSessionGeneration;
                sessionCancellationToken = _userSessionCancellation.Token;
                sessionCaptured = true;
                character = _selectedCharacter;
                // When a response or work is running, the busy status is emitted for the captured
                // generation and false is returned.
                if (_isCharacterResponding || _isWorkRunning)
                {
                    _lastStatus = "応答または作業が進行中のため、完了後に会話履歴を飛ばしてください。";
                    EmitSnapshot(sessionGeneration);
                    return false;
                }
            }

            // Characters with the WorkAssistant purpose are refused with false.
            if (character.Purpose == CharacterPurpose.WorkAssistant)
            {
                return false;
            }

            using CancellationTokenSource accepted = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                _shutdown.Token,
                sessionCancellationToken);
            // The linked source cancels the store call when the caller, daemon shutdown or the
            // captured session cancels.
            NormalChatSnapshot snapshot = await _chatHistoryStore.ResetNormalChatContextAsync(
                character.Id,
                accepted.Token).ConfigureAwait(false);
            accepted.Token.ThrowIfCancellationRequested();
            lock (_userSessionLock)
            {
                // After the await, the session generation is rechecked and the character compared
                // with OrdinalIgnoreCase, so a reset for a character that was deselected meanwhile
                // is not applied.
                EnsureRunningUserSessionGenerationLocked(sessionGeneration, accepted.Token);
                if (!string.Equals(_selectedCharacter.Id, character.Id, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            lock (_normalChatContextGate)
            {
                // Both conditions are checked again under the context gate, since another path may
                // have cleared the flag or changed the selection.
                if (!_normalChatContextResetInProgress
                    || !string.Equals(_selectedCharacter.Id, character.Id, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Drops the thread id, per-turn maps, pending approvals and approvals, so the next
                // message starts with no earlier context; the counter is incremented a second time
                // after the snapshot is applied.
                _characterThreadId = null;
                ApplyNormalChatSnapshot(snapshot);
                _normalChatContextGeneration++;
                _characterTextByTurn.Clear();
                _characterMemoryIngestByTurn.Clear();
                _characterQueuedAt.Clear();
                _characterObservationByTurn.Clear();
                _characterContextByTurn.Clear();
                _pendingApprovalRequests.Clear();
                _approvals.Clear();
                _lastStatus = "会話履歴の文脈をリセットしました。次の発話から新しい会話として扱います。";
            }
            EmitSnapshot(sessionGeneration);
            return true;
        }
        finally
        {
            bool refreshPending;
            lock (_normalChatContextGate)
            {
                // Runs on every exit, including early false returns and exceptions, so the flag is
                // always cleared and a pending refresh is consumed once.
                _normalChatContextResetInProgress = false;
                refreshPending = _normalChatRefreshPending;
                _normalChatRefreshPending = false;
            }

            // The refresh needs a captured, uncancelled session token; a reset that never captured
            // a session skips it.
            if (refreshPending
                && sessionCaptured
                && !sessionCancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Only cancellation from the session ending is swallowed; any other exception
                    // escapes the finally block and replaces the method's result or exception.
                    await RefreshNormalChatSnapshotAsync(sessionCancellationToken).ConfigureAwait(false);
                    EmitSnapshot(sessionGeneration);
                }
                catch (OperationCanceledException) when (sessionCancellationToken.IsCancellationRequested)
                {
                    // セッション終了による取り消しは失敗として扱わない。
                }
            }
        }
    }
}
