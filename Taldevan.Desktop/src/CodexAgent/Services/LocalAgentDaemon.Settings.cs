/*
 * Manages the user session's lifetime and the settings edits made during it, for the daemon. When
 * a session stops, ClearUserSessionTransientState resets its chat, turn, approval and worker
 * fields. CreateUserSessionOperationCancellationAsync and the TryCapture helpers hand out a
 * cancellation token and generation bound to the current session. LoadSettingsAsync reads the
 * settings store, moves a legacy WorkModel into per-provider settings, loads characters, runs
 * one-time history recovery and refreshes the chat snapshots. The public setters share one
 * pattern: get a session-linked token, take _workerControlGate, commit a change whose delegate
 * checks that the provider is the one captured on entry, overlay the saved values onto the
 * published configuration, then emit a snapshot and release the gate.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Characters.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
{
    /// <summary>
    /// Puts the session's chat, turn, approval and worker fields back to their idle values. The
    /// reason only chooses which stop message goes into _lastStatus.
    /// </summary>
    private void ClearUserSessionTransientState(UserSessionStopReason reason)
    {
        // The normal-chat fields change together under _normalChatContextGate. Both generation
        // counters are incremented rather than reset, so a generation value captured before the
        // stop no longer matches afterwards.
        lock (_normalChatContextGate)
        {
            _normalChatContextGeneration++;
            _normalChatRefreshRequestGeneration++;
            _normalChatContextResetInProgress = false;
            _normalChatRefreshPending = false;
            _normalChatSnapshot = null;
            _transcript.Clear();
            _pendingAssistantTranscriptId = null;
            // The pending work-chat response is cleared with Interlocked.Exchange, even though the
            // gate is already held.
            Interlocked.Exchange(ref _pendingWorkChatAssistantResponse, null);
        }
        _approvals.Clear();
        _pendingApprovalRequests.Clear();
        _characterTextByTurn.Clear();
        _characterMemoryIngestByTurn.Clear();
        _workTextByTurn.Clear();
        _characterQueuedAt.Clear();
        _workTitleByTurn.Clear();
        _characterObservationByTurn.Clear();
        _workObservationByTurn.Clear();
        _characterContextByTurn.Clear();
        _workerOriginContextByRun.Clear();
        _characterImageAttachmentsByTurn.Clear();
        _workChatSourceMessageIdByCharacterTurn.Clear();
        _workChatTurnFailuresBySourceMessageId.Clear();
        _workChatSubmissionLocks.Clear();
        _blockedWorkConversationIds.Clear();
        // The worker-start thread id, disconnect message and candidate list are cleared as one
        // step under _workerCompletionGate.
        lock (_workerCompletionGate)
        {
            _startingWorkerTurnThreadId = null;
            _startingWorkerDisconnectMessage = null;
            _startingWorkerTurnCandidates.Clear();
        }
        _backendLlmStreamingUnsupportedModels.Clear();
        _characterThreadId = null;
        _workThreadId = null;
        _workTurnId = null;
        _pendingWorkOperation = null;
        lock (_workChatSelectionLock)
        {
            // アクティブ表示はセッションの一時状態へ属するため、退役時に未公開の選択を復元しない。
            _activeWorkConversationId = null;
            // The active conversation is cleared and the selection generation incremented under
            // _workChatSelectionLock, so a selection generation captured earlier no longer
            // matches.
            _workChatSelectionGeneration++;
            _workChatSnapshot = null;
        }
        _activeWorkerRunId = null;
        _latestWorkerResult = null;
        _workChatSubmissionRecoveryCompleted = false;
        _isCharacterResponding = false;
        _isWorkRunning = false;
        _isChatVisible = false;
        _codexConnected = false;
        _lastWorkTitle = string.Empty;
        _lastWorkSummary = string.Empty;
        _workerTitle = "WorkerAIの作業内容";
        _workerStatus = "待機中";
        _workerDetailText = string.Empty;
        ResetWorkerProgressAggregation();
        _daemonStatus = "stopped";
        _authStatus = "unknown";
        _lastError = null;
        // For example, AuthenticationExpired sets the authentication-expired stop message, and any
        // other reason sets the plain stop message.
        _lastStatus = reason == UserSessionStopReason.AuthenticationExpired
            ? "認証の有効期限が切れたため、ユーザーセッションを停止しました。"
            : "ユーザーセッションを停止しました。";
        ResetConversationContext();
    }

    /// <summary>
    /// Returns a source linked to the caller's token, the daemon's _shutdown token and the
    /// session's cancellation, so the operation is cancelled when any of the three fires. Callers
    /// own the returned source; every caller here disposes it with using.
    /// </summary>
    private async Task<CancellationTokenSource> CreateUserSessionOperationCancellationAsync(
        CancellationToken cancellationToken)
    {
        // Loops because a Starting session can end in any state. Example: Starting, wait for
        // _startTask, then Active returns a linked source. If the start ends in a state other than
        // Active or Starting, the next pass throws the no-session error. A faulted start task
        // rethrows from the await.
        while (true)
        {
            Task startTask;
            lock (_userSessionLock)
            {
                if (_userSessionState == UserSessionState.Active && _userSessionCancellation is not null)
                {
                    return CancellationTokenSource.CreateLinkedTokenSource(
                        cancellationToken,
                        _shutdown.Token,
                        _userSessionCancellation.Token);
                }
                if (_userSessionState != UserSessionState.Starting)
                    throw new InvalidOperationException("ログイン中のユーザーセッションがありません。");
                // A Starting state with no _startTask throws instead of spinning in the loop.
                startTask = _startTask ?? throw new InvalidOperationException("ユーザーセッションを開始できませんでした。");
            }
            // The wait happens outside the lock, because C# does not allow await inside a lock
            // block. Cancelling the caller's token ends the wait.
            await startTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Unlike TryCaptureActiveUserSession, this also accepts Stopping and an already-cancelled
    /// session token. It suits work that must finish or clean up during shutdown.
    /// </summary>
    private bool TryCaptureRunningUserSession(out long generation, out CancellationToken cancellationToken)
    {
        lock (_userSessionLock)
        {
            // Both Active and Stopping are accepted, and the token may already be cancelled. The
            // capture fails only in other states or when no cancellation source exists.
            if ((_userSessionState is UserSessionState.Active or UserSessionState.Stopping)
                && _userSessionCancellation is not null)
            {
                generation = _userSessionGeneration;
                cancellationToken = _userSessionCancellation.Token;
                return true;
            }
            // On failure the outputs are generation 0 and a default token, so callers must check
            // the returned bool before using them.
            generation = 0;
            cancellationToken = default;
            return false;
        }
    }

    private bool TryCaptureActiveUserSession(out long generation, out CancellationToken cancellationToken)
    {
        lock (_userSessionLock)
        {
            // The strict variant accepts only an Active session whose cancellation has not been
            // requested. The generation it returns can be checked later with
            // IsRunningUserSessionGeneration.
            if (_userSessionState == UserSessionState.Active
                && _userSessionCancellation is { IsCancellationRequested: false } cancellation)
            {
                generation = _userSessionGeneration;
                cancellationToken = cancellation.Token;
                return true;
            }
            generation = 0;
            cancellationToken = default;
            return false;
        }
    }

    private bool IsRunningUserSessionGeneration(long generation)
    {
        lock (_userSessionLock)
        {
            // A generation captured from an earlier session fails this check once
            // _userSessionGeneration differs from it, even if the new session is Active.
            return _userSessionGeneration == generation
                && (_userSessionState is UserSessionState.Active or UserSessionState.Stopping);
        }
    }

    /// <summary>
    /// No session-linked cancellation is created here, so loading settings does not need an Active
    /// session.
    /// </summary>
    public async Task LoadSettingsAsync(CancellationToken cancellationToken)
    {
        var loadResult = await _settingsStore.LoadWithStatusAsync(cancellationToken).ConfigureAwait(false);
        // Cancellation is checked after each await, so a cancelled load stops before it applies
        // anything further.
        cancellationToken.ThrowIfCancellationRequested();
        _settings = loadResult.Settings;
        _selectedSpeakerDeviceName = _settings.SelectedSpeakerDeviceName;
        _selectedSpeakerDeviceNameOrdinal = _settings.SelectedSpeakerDeviceNameOrdinal;
        // Legacy migration: a top-level WorkModel is normalized against the default model of the
        // resolved provider and moved into that provider's settings, and WorkModel is set to null.
        // The result is written only by the PersistSettingsAsync call in the non-recovered branch
        // below.
        var legacyModel = _settings.WorkModel;
        if (legacyModel is not null)
        {
            var migratedProviderId = _settings.ResolvedRuntime.ProviderId;
            var normalizedLegacy = AgentSettingsStore.NormalizeModelSettings(legacyModel, GetDefaultWorkModel(migratedProviderId));
            _settings = _settings with
            {
                WorkModel = null,
                ProviderSettings = UpdateProviderSettings(
                    _settings.ProviderSettings,
                    migratedProviderId,
                    normalizedLegacy,
                    updateModel: true,
                    updateEffort: true,
                    updateFastMode: true),
            };
        }
        // The model list has not been fetched yet, so the work configuration starts as a
        // placeholder with this message.
        ResetWorkConfiguration("Worker model一覧をまだ取得していません。");
        await LoadCharacterLibraryAsync(_settings.SelectedCharacterId, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // For settings recovered from an error, the voice choice is taken from the selected
        // character and nothing is migrated or saved. Otherwise the legacy voicepacket migration
        // runs and the settings, including any WorkModel migration above, are written back.
        if (loadResult.Status == AgentSettingsLoadStatus.RecoveredFromError)
        {
            _speechClient.SetSelectedVoicepacketId(_selectedCharacter.VoicepacketId);
            _speechClient.SetSelectedMarketplaceVoice(_selectedCharacter.MarketplaceVoice);
        }
        else
        {
            await MigrateLegacySelectedVoicepacketAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            await PersistSettingsAsync(cancellationToken).ConfigureAwait(false);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Pending image purges are recovered before interrupted submissions. The flag is set only
        // after both succeed, so a failure or cancellation leaves it false and the next load
        // retries. ClearUserSessionTransientState sets it back to false.
        if (!_workChatSubmissionRecoveryCompleted)
        {
            await _chatHistoryStore.RecoverPendingImagePurgesAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            await _chatHistoryStore.RecoverInterruptedSubmissionsAsync(cancellationToken).ConfigureAwait(false);
            _workChatSubmissionRecoveryCompleted = true;
        }
        // The snapshots are refreshed after recovery so that they include any history the recovery
        // produced.
        await RefreshNormalChatSnapshotAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        await RefreshWorkChatSnapshotAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        EmitSnapshot();
    }

    public void SetAccessToken(string accessToken)
    {
        // The access token goes only to the speech client.
        _speechClient.SetAccessToken(accessToken);
    }


    public async Task ReloadCharacterLibraryAsync(CancellationToken cancellationToken)
    {
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken = operationCancellation.Token;
        // The previous id is compared case-insensitively. For example, "Alice" then "alice" keeps
        // the character thread, while a different id drops it and resets the active work
        // conversation.
        var previousCharacterId = _selectedCharacter.Id;
        await LoadCharacterLibraryAsync(_settings.SelectedCharacterId, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (!string.Equals(previousCharacterId, _selectedCharacter.Id, StringComparison.OrdinalIgnoreCase))
        {
            _characterThreadId = null;
            ResetActiveWorkConversation();
        }
        await RefreshNormalChatSnapshotAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        await RefreshWorkChatSnapshotAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // A null library counts as empty and produces the cleared-list status.
        SetStatus(_characterLibrary?.Characters is { Count: > 0 }
            ? "ログイン状態に合わせてキャラクター一覧を更新しました。"
            : "ログイン状態に合わせてキャラクター一覧をクリアしました。");
        EmitSnapshot();
    }

    public async Task SetWorkspaceAsync(string workspace, CancellationToken cancellationToken)
    {
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken = operationCancellation.Token;
        // _workerControlGate serializes the worker settings setters, so only one of them changes
        // provider or workspace state at a time.
        await _workerControlGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await ApplyWorkspaceAsync(workspace, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The nested finally releases the gate even when EmitSnapshot throws. Without it, one
            // failed snapshot would block every later setter.
            try
            {
                EmitSnapshot();
            }
            finally
            {
                _workerControlGate.Release();
            }
        }
    }

    private async Task ApplyWorkspaceAsync(string workspace, CancellationToken cancellationToken)
    {
        // The workspace is committed first. The character thread and active work conversation are
        // then discarded and the work configuration reset, because they were tied to the previous
        // workspace value.
        await CommitSettingsMutationAsync(current => current with { Workspace = workspace }, cancellationToken).ConfigureAwait(false);
        _characterThreadId = null;
        ResetActiveWorkConversation();
        ResetWorkConfiguration("WorkerAIの設定項目を取得しています。");
        // Model options are fetched only when a runtime exists and Codex is connected. Otherwise
        // the configuration keeps the placeholder message.
        if (_runtime is { } runtime && _codexConnected)
        {
            await RefreshWorkModelOptionsAsync(runtime, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
        }
        await RefreshWorkChatSnapshotAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // The snapshot is emitted here and again in the public caller's finally.
        EmitSnapshot();
    }

    public async Task<bool> SetWorkModelAsync(
        WorkModelSettings workModel,
        CancellationToken cancellationToken)
    {
        // The provider id is captured before waiting for the session and the gate. The commit
        // delegate compares it with the settings at commit time, so a provider switch during those
        // waits aborts the change with an exception.
        var expectedProviderId = WorkerAgentProviderIds.Normalize(_settings.ResolvedRuntime.ProviderId);
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken = operationCancellation.Token;
        await _workerControlGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A busy daemon makes this method return false with a status message.
            // SetCodexPermissionModeAsync and SetProviderConfigurationCoreAsync throw in the same
            // situation.
            if (_isCharacterResponding || _isWorkRunning || HasActiveWorkTurn())
            {
                SetStatus("応答または作業が進行中のため、完了後にWorker modelを切り替えてください。");
                return false;
            }
            // Without a fetched, non-empty model catalog, the selection cannot be normalized, so
            // this throws.
            if (!_workModelCatalogAvailable || _workModelOptions.Count == 0)
            {
                throw new InvalidOperationException("Worker model一覧を取得できていないため、モデルを変更できません。");
            }
            var normalized = NormalizeWorkModelSelection(workModel, _workModelOptions);
            // If the normalized selection equals the current model, the method returns true
            // without writing anything.
            if (ResolveCurrentWorkModel() == normalized)
            {
                return true;
            }

            await CommitSettingsMutationAsync(current =>
            {
                if (!string.Equals(
                    WorkerAgentProviderIds.Normalize(current.ResolvedRuntime.ProviderId),
                    expectedProviderId,
                    StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Providerが切り替わったため、モデルを更新できませんでした。");
                }
                // WorkModel is set to null on every save, so the legacy field is not written back.
                // Model, effort and fast mode are all updated together.
                return current with
                {
                    WorkModel = null,
                    ProviderSettings = UpdateProviderSettings(
                        current.ProviderSettings,
                        expectedProviderId,
                        normalized,
                        updateModel: true,
                        updateEffort: true,
                        updateFastMode: true),
                };
            }, cancellationToken).ConfigureAwait(false);
            // The display configuration is rebuilt from the saved values so the new selection
            // appears in the snapshot.
            await OverlaySavedDesiredConfigurationAsync(expectedProviderId, cancellationToken).ConfigureAwait(false);
            SetStatus($"Worker modelを切り替えました: {FormatWorkModelLabel(normalized)}");
            return true;
        }
        finally
        {
            try
            {
                EmitSnapshot();
            }
            finally
            {
                _workerControlGate.Release();
            }
        }
    }

    /// <summary>
    /// The dedicated setters find their option with a predicate instead of a fixed id. Each value
    /// is serialized to a JsonElement for the shared validation and commit path.
    /// </summary>
    public Task SetWorkModelIdAsync(string modelId, CancellationToken cancellationToken) =>
        SetDedicatedProviderConfigurationAsync(
            static option => LocalAgentDaemon.IsModelConfigurationOption(option),
            System.Text.Json.JsonSerializer.SerializeToElement(modelId),
            "モデル",
            cancellationToken);

    public Task SetWorkEffortAsync(string effort, CancellationToken cancellationToken) =>
        SetDedicatedProviderConfigurationAsync(
            static option => LocalAgentDaemon.IsEffortConfigurationOption(option),
            System.Text.Json.JsonSerializer.SerializeToElement(effort),
            "Effort",
            cancellationToken);

    public Task SetWorkFastModeAsync(bool enabled, CancellationToken cancellationToken) =>
        SetDedicatedProviderConfigurationAsync(
            static option => LocalAgentDaemon.IsFastModeConfigurationOption(option),
            System.Text.Json.JsonSerializer.SerializeToElement(enabled),
            "Fast mode",
            cancellationToken);

    /// <summary>
    /// This overload and the bool overload only serialize the value to a JsonElement and call the
    /// private overload.
    /// </summary>
    public Task SetProviderConfigurationAsync(
        string optionId,
        string value,
        CancellationToken cancellationToken) =>
        SetProviderConfigurationAsync(
            optionId,
            System.Text.Json.JsonSerializer.SerializeToElement(value),
            cancellationToken);

    public Task SetProviderConfigurationAsync(
        string optionId,
        bool value,
        CancellationToken cancellationToken) =>
        SetProviderConfigurationAsync(
            optionId,
            System.Text.Json.JsonSerializer.SerializeToElement(value),
            cancellationToken);

    public async Task SetCodexPermissionModeAsync(
        string permissionMode,
        CancellationToken cancellationToken)
    {
        // The mode is normalized before any await, and the comparisons below use the normalized
        // value.
        var normalizedMode = CodexPermissionModes.Normalize(permissionMode);
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        await _workerControlGate.WaitAsync(operationCancellation.Token).ConfigureAwait(false);
        try
        {
            // Pending approvals also block this change. Each busy condition throws instead of
            // returning a status.
            if (_isCharacterResponding || _isWorkRunning || HasActiveWorkTurn() || _pendingApprovalRequests.Count > 0)
            {
                throw new InvalidOperationException(
                    "応答、作業、または確認待ちの操作があるため、完了後にCodexの権限を変更してください。");
            }

            var expectedProviderId = WorkerAgentProviderIds.Normalize(_settings.ResolvedRuntime.ProviderId);
            // Only the openai-codex provider accepts a permission mode.
            if (!string.Equals(expectedProviderId, "openai-codex", StringComparison.Ordinal))
                throw new InvalidOperationException("Codexを選択してから権限を変更してください。");

            // Only full-access needs the provider to be available and Codex connected; those flags
            // are read with Volatile.Read. Any other mode can be saved while offline.
            if (string.Equals(normalizedMode, "full-access", StringComparison.Ordinal)
                && (!Volatile.Read(ref _providerAvailable) || !Volatile.Read(ref _codexConnected)))
            {
                throw new InvalidOperationException("Codexへ接続してからフルアクセスへ切り替えてください。");
            }

            await CommitSettingsMutationAsync(current =>
            {
                if (!string.Equals(
                    WorkerAgentProviderIds.Normalize(current.ResolvedRuntime.ProviderId),
                    expectedProviderId,
                    StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Providerが切り替わったため、Codexの権限を更新できませんでした。");
                }

                // The change starts from a clone of the saved openai-codex configuration, or from
                // an empty one. Only permission_mode is set on it.
                var configuration = current.TryGetProviderConfiguration("openai-codex", out var existing)
                    ? existing.Clone()
                    : new AgentProviderConfiguration();
                configuration = configuration.WithString("permission_mode", normalizedMode);
                return current with
                {
                    WorkModel = null,
                    ProviderSettings = UpdateProviderConfiguration(
                        current.ProviderSettings,
                        "openai-codex",
                        configuration),
                };
            }, operationCancellation.Token).ConfigureAwait(false);
            // The overlay uses CancellationToken.None, so once the change is committed the display
            // update still runs if the operation token is cancelled.
            await OverlaySavedDesiredConfigurationAsync(expectedProviderId, CancellationToken.None).ConfigureAwait(false);
            SetStatus(string.Equals(normalizedMode, "full-access", StringComparison.Ordinal)
                ? "Codexをフルアクセスに切り替えました。"
                : "Codexを標準の権限に切り替えました。");
        }
        finally
        {
            try
            {
                EmitSnapshot();
            }
            finally
            {
                _workerControlGate.Release();
            }
        }
    }

    private async Task SetProviderConfigurationAsync(
        string optionId,
        JsonElement value,
        CancellationToken cancellationToken)
    {
        // The provider id is captured on entry; SetProviderConfigurationCoreAsync rechecks it when
        // it commits.
        var expectedProviderId = WorkerAgentProviderIds.Normalize(_settings.ResolvedRuntime.ProviderId);
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        await _workerControlGate.WaitAsync(operationCancellation.Token).ConfigureAwait(false);
        try
        {
            await SetProviderConfigurationCoreAsync(
                expectedProviderId,
                optionId,
                value,
                operationCancellation.Token).ConfigureAwait(false);
        }
        finally
        {
            try
            {
                EmitSnapshot();
            }
            finally
            {
                _workerControlGate.Release();
            }
        }
    }

    private async Task SetProviderConfigurationCoreAsync(
        string expectedProviderId,
        string optionId,
        JsonElement value,
        CancellationToken cancellationToken)
    {
        // The checks run before any write, in this order: busy state, a non-blank id, the option
        // exposed by the current configuration (exact ordinal id), then
        // ValidateProviderConfigurationValue. Each failure throws.
        if (_isCharacterResponding || _isWorkRunning || HasActiveWorkTurn() || _pendingApprovalRequests.Count > 0)
        {
            throw new InvalidOperationException(
                "応答、作業、または確認待ちの操作があるため、完了後にWorkerAI設定を変更してください。");
        }
        if (string.IsNullOrWhiteSpace(optionId))
            throw new ArgumentException("設定項目IDを指定してください。", nameof(optionId));
        var option = _workConfiguration.Options.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, optionId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException($"設定項目 '{optionId}' は現在のProviderから公開されていません。");
        ValidateProviderConfigurationValue(option, value);
        await CommitSettingsMutationAsync(current =>
        {
            if (!string.Equals(
                WorkerAgentProviderIds.Normalize(current.ResolvedRuntime.ProviderId),
                expectedProviderId,
                StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Providerが切り替わったため、設定を更新できませんでした。");
            }
            // The value is written into a clone of the provider's saved configuration, or an empty
            // one, and the provider entry is replaced.
            var configuration = SetDesiredConfigurationValue(
                current.TryGetProviderConfiguration(expectedProviderId, out var existing)
                    ? existing.Clone()
                    : new AgentProviderConfiguration(),
                option,
                value);
            return current with
            {
                WorkModel = null,
                ProviderSettings = UpdateProviderConfiguration(
                    current.ProviderSettings,
                    expectedProviderId,
                    configuration),
            };
        }, cancellationToken).ConfigureAwait(false);
        // The display is updated only after the commit succeeds. The status message uses the
        // option's label.
        await OverlaySavedDesiredConfigurationAsync(expectedProviderId, cancellationToken).ConfigureAwait(false);
        SetStatus($"WorkerAI設定を更新しました: {option.Label}");
    }

    private async Task OverlaySavedDesiredConfigurationAsync(
        string expectedProviderId,
        CancellationToken cancellationToken)
    {
        // _settingsMutationGate is held while _settings is read and _workConfiguration is rebuilt.
        await _settingsMutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!string.Equals(
                WorkerAgentProviderIds.Normalize(_settings.ResolvedRuntime.ProviderId),
                expectedProviderId,
                StringComparison.Ordinal))
            {
                // If the provider changed since entry, this throws and leaves _workConfiguration
                // unchanged.
                throw new InvalidOperationException("Providerが切り替わったため、設定表示を更新できませんでした。");
            }
            // The configuration is rebuilt from _publishedWorkConfiguration each time, with the
            // saved values for the provider laid over it, rather than layered onto the previous
            // overlay.
            _workConfiguration = OverlayDesiredConfiguration(
                _publishedWorkConfiguration,
                _settings.TryGetProviderConfiguration(expectedProviderId, out var settingsProviderConfiguration)
                    ? settingsProviderConfiguration
                    : new AgentProviderConfiguration());
        }
        finally
        {
            _settingsMutationGate.Release();
        }
    }

    private async Task SetDedicatedProviderConfigurationAsync(
        Func<AgentConfigurationOptionDescriptor, bool> predicate,
        JsonElement value,
        string label,
        CancellationToken cancellationToken)
    {
        var expectedProviderId = WorkerAgentProviderIds.Normalize(_settings.ResolvedRuntime.ProviderId);
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        await _workerControlGate.WaitAsync(operationCancellation.Token).ConfigureAwait(false);
        try
        {
            // The first option matching the predicate is used. If none matches, the error names
            // the label, for example "Effort".
            var option = _workConfiguration.Options.FirstOrDefault(predicate)
                ?? throw new InvalidOperationException($"現在のProviderは{label}設定を公開していません。");
            await SetProviderConfigurationCoreAsync(
                expectedProviderId,
                option.Id,
                value,
                operationCancellation.Token).ConfigureAwait(false);
        }
        finally
        {
            try
            {
                EmitSnapshot();
            }
            finally
            {
                _workerControlGate.Release();
            }
        }
    }


    public async Task SetRuntimeProviderAsync(
        AgentProviderKind provider,
        CancellationToken cancellationToken)
    {
        // The legacy enum is converted to a provider id before delegating.
        await SetRuntimeProviderAsync(
            WorkerAgentProviderIds.FromLegacy(provider),
            cancellationToken).ConfigureAwait(false);
    }

    public async Task SetRuntimeProviderAsync(
        string providerId,
        CancellationToken cancellationToken)
    {
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken = operationCancellation.Token;
        await _workerControlGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The core's bool result is discarded. The snapshot is still emitted in the finally.
            await ConfirmRuntimeProviderCoreAsync(providerId, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            try
            {
                EmitSnapshot();
            }
            finally
            {
                _workerControlGate.Release();
            }
        }
    }

    public Task<bool> ConfirmRuntimeProviderAsync(
        AgentProviderKind provider,
        CancellationToken cancellationToken) =>
        ConfirmRuntimeProviderAsync(
            WorkerAgentProviderIds.FromLegacy(provider),
            cancellationToken);

    public async Task<bool> ConfirmRuntimeProviderAsync(
        string providerId,
        CancellationToken cancellationToken)
    {
        // The core's result is returned as is. Unlike the other setters, this method emits a
        // snapshot itself only when the core throws. The gate is released in every case.
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken = operationCancellation.Token;
        await _workerControlGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ConfirmRuntimeProviderCoreAsync(providerId, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            EmitSnapshot();
            throw;
        }
        finally
        {
            _workerControlGate.Release();
        }
    }

}
