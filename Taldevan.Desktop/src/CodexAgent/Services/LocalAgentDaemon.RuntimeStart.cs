/*
 * Starts the agent runtime for an authenticated user session and refreshes what the WorkerAI
 * detail pane shows. RefreshWorkerContentAsync prefers running or unsaved terminal text, then
 * persisted run history, then a live session read, and starts a runtime through StartAsync when
 * none exists. StartInternalAsync loads settings, disposes any previous runtime registration,
 * checks that the provider is confirmed, registered and available, then wires handlers and starts
 * the runtime. Nearly every step after an await re-checks the user session generation under
 * _userSessionLock, so a sign-out or session switch surfaces as OperationCanceledException instead
 * of writing stale state. Model options and image attachments are normalized before use.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
{
    /// <summary>
    /// Picks one source for the detail pane, trying each in turn: an inactive conversation, a
    /// provider mismatch, no thread yet, in-flight or unsaved terminal text, persisted history,
    /// then a live session read. Each branch sets the status and returns, so only one source wins
    /// per call.
    /// </summary>
    public async Task RefreshWorkerContentAsync(CancellationToken cancellationToken)
    {
        // The linked token cancels when either the caller or the user session operation is
        // cancelled. It replaces the parameter, so every later await observes both.
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken)
            .ConfigureAwait(false);
        cancellationToken = operationCancellation.Token;
        var selectedConversation = _workChatSnapshot?.SelectedConversation;
        // Archived or archiving conversations are read-only. The work thread is cleared so later
        // refreshes fall back to the conversation's stored thread id, and only persisted text is
        // shown.
        if (selectedConversation is not null && !selectedConversation.IsActive)
        {
            _workThreadId = null;
            _workerStatus = selectedConversation.IsArchiving ? "画像削除を再試行中" : "アーカイブ済み";
            _workerDetailText = selectedConversation.IsArchiving
                ? "添付画像の削除処理を再試行しています。この会話は読み取り専用です。"
                : ResolvePersistedWorkerDetailText(selectedConversation.WorkerThreadId ?? string.Empty);
            SetStatus(selectedConversation.IsArchiving
                ? "画像削除の完了を待っています。"
                : "アーカイブ済みのWorkerAI履歴を表示しました。");
            EmitSnapshot();
            return;
        }

        // A conversation recorded under another provider is not read through the current runtime.
        // The message tells the user that the next request starts a new WorkerAI.
        if (IsWorkerProviderMismatch(selectedConversation))
        {
            _workerStatus = "別AI providerの履歴";
            _workerDetailText = FormatWorkerProviderMismatchMessage(selectedConversation!);
            SetStatus("別AI providerのWorkerAI履歴です。次の依頼では新しいWorkerAIを開始します。");
            EmitSnapshot();
            return;
        }

        // The in-memory work thread takes precedence over the conversation's stored one, so a
        // thread started in this session is shown even before the snapshot records it.
        var threadId = _workThreadId ?? selectedConversation?.WorkerThreadId;
        if (string.IsNullOrWhiteSpace(threadId))
        {
            _workerDetailText = "WorkerAIの作業履歴はまだありません。";
            SetStatus("WorkerAIの作業履歴はまだありません。");
            return;
        }

        var persistedContent = ResolvePersistedWorkerDetailText(threadId);
        // A positive finalization count means a finished run is still being saved. Reading now
        // could replace its final text with incomplete history.
        var finalizing = Volatile.Read(ref _workerRunFinalizationCount) > 0;
        // True when a run ended as completed, failed or stopped and the text on screen differs
        // from the saved history, for example because the save has not landed yet. Keeping the
        // current text avoids replacing the final output with older text.
        var cachedTerminalContent = !_isWorkRunning
                                    && !string.IsNullOrWhiteSpace(_workerDetailText)
                                    && _workerStatus is "完了" or "失敗" or "停止"
                                    && !string.Equals(
                                        _workerDetailText,
                                        persistedContent,
                                        StringComparison.Ordinal);
        // None of these three cases changes the detail text. Only the status changes, to explain
        // why the current view is kept.
        if (_isWorkRunning || finalizing || cachedTerminalContent)
        {
            SetStatus(_isWorkRunning
                ? "WorkerAIの実行中の作業内容を表示しています。"
                : finalizing
                    ? "WorkerAIの完了内容を保存しています。"
                    : "WorkerAIの完了内容を保存済み履歴で確認できないため、現在の表示を保持しています。");
            return;
        }
        if (!string.IsNullOrWhiteSpace(persistedContent))
        {
            _workerDetailText = persistedContent;
            _workerStatus = "履歴表示";
            SetStatus("保存済みのWorkerAI作業内容を表示しました。");
            return;
        }

        // No runtime has been started yet, so one is started on demand before a live read is
        // attempted.
        if (_runtime is null)
        {
            try
            {
                await StartAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (!(exception is OperationCanceledException)
                                              && !string.IsNullOrWhiteSpace(persistedContent))
            {
                // A cancellation that arrived during the failed start still takes precedence over
                // the fallback.
                cancellationToken.ThrowIfCancellationRequested();
                _workerDetailText = persistedContent;
                _workerStatus = "履歴表示";
                SetStatus("保存済みのWorkerAI作業内容を表示しました。");
                EmitSnapshot();
                return;
            }
        }

        // StartInternalAsync can finish without a runtime when the provider is disabled,
        // unregistered or unavailable. This check is therefore still needed after a start attempt,
        // and it shows the agent-unavailable guidance.
        if (_runtime is null)
        {
            _workerDetailText = string.IsNullOrWhiteSpace(persistedContent)
                ? FormatAgentUnavailableActionMessage()
                : persistedContent;
            SetStatus("WorkerAIの作業内容を読み込めませんでした。");
            return;
        }

        // Captures the state the refresh was based on. After the session read,
        // CanApplyWorkerContentRefresh compares these values with the live fields and drops the
        // result if anything has moved.
        var refreshRuntime = _runtime;
        var refreshWorkspace = _workChatSnapshot;
        var refreshConversationId = _activeWorkConversationId;
        var refreshTurnId = _workTurnId;
        var refreshWorkerRunId = Volatile.Read(ref _activeWorkerRunId);
        var refreshDetailText = _workerDetailText;
        var refreshStatus = _workerStatus;
        try
        {
            // Reads from the captured runtime rather than _runtime, so a runtime swap during the
            // await cannot redirect the read.
            var read = await refreshRuntime.ReadSessionAsync(
                new AgentSessionReadRequest(threadId, true),
                cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // If a run started, a finalization began, or the runtime, workspace, conversation,
            // thread, turn, run id, text or status changed while reading, the result is stale and
            // is discarded without a status change.
            if (!CanApplyWorkerContentRefresh(
                    refreshRuntime,
                    refreshWorkspace,
                    refreshConversationId,
                    threadId,
                    refreshTurnId,
                    refreshWorkerRunId,
                    refreshDetailText,
                    refreshStatus))
            {
                return;
            }

            // Prefers the runtime's DisplayText, then text formatted from the raw session, then
            // persisted text. The placeholder is shown only when all three are blank.
            var content = string.IsNullOrWhiteSpace(read.DisplayText)
                ? FormatWorkerSessionContent(read.RawSession)
                : read.DisplayText;
            if (string.IsNullOrWhiteSpace(content))
            {
                content = persistedContent;
            }

            _workerDetailText = string.IsNullOrWhiteSpace(content)
                ? "WorkerAIの作業内容を取得しましたが、表示できる本文はありませんでした。"
                : content;
            if (!_isWorkRunning)
            {
                _workerStatus = "履歴表示";
            }
            SetStatus("WorkerAIの作業内容を読み込みました。");
        }
        catch (Exception exception) when (!(exception is OperationCanceledException))
        {
            // The failure path applies the same staleness check as the success path, so an
            // outdated error never overwrites newer state.
            cancellationToken.ThrowIfCancellationRequested();
            if (!CanApplyWorkerContentRefresh(
                    refreshRuntime,
                    refreshWorkspace,
                    refreshConversationId,
                    threadId,
                    refreshTurnId,
                    refreshWorkerRunId,
                    refreshDetailText,
                    refreshStatus))
            {
                return;
            }
            if (!string.IsNullOrWhiteSpace(persistedContent))
            {
                _workerDetailText = persistedContent;
                _workerStatus = "履歴表示";
                SetStatus("保存済みのWorkerAI作業内容を表示しました。");
                return;
            }
            // The error is appended to any existing text with a local HH:mm:ss stamp instead of
            // replacing it, so earlier output stays visible. When there is no text, the error
            // becomes the whole detail.
            _lastError = "WorkerAIの作業内容を読み込めませんでした: " +
                         exception.Message;
            _workerDetailText = string.IsNullOrWhiteSpace(_workerDetailText)
                ? _lastError
                : $"{_workerDetailText}{Environment.NewLine}[{DateTimeOffset.Now:HH:mm:ss}] {_lastError}";
            SetStatus("WorkerAIの作業内容を読み込めませんでした。");
        }
    }

    /// <summary>
    /// Returns true only when every value captured before an await still matches the live fields
    /// and no run is executing or finalizing. Strings compare ordinally, while the runtime and
    /// workspace snapshot compare by reference, so a replaced snapshot with equal content still
    /// counts as changed.
    /// </summary>
    private bool CanApplyWorkerContentRefresh(
        IAgentRuntime runtime,
        CharacterChatWorkspaceSnapshot? workspace,
        string? conversationId,
        string threadId,
        string? turnId,
        string? workerRunId,
        string? detailText,
        string? status)
    {
        // Derives the thread the same way as RefreshWorkerContentAsync, so switching the selected
        // conversation makes the refresh inapplicable.
        var selectedThreadId = _workThreadId ?? _workChatSnapshot?.SelectedConversation?.WorkerThreadId;
        return !_isWorkRunning
               && Volatile.Read(ref _workerRunFinalizationCount) == 0
               && ReferenceEquals(_runtime, runtime)
               && ReferenceEquals(_workChatSnapshot, workspace)
               && string.Equals(_activeWorkConversationId, conversationId, StringComparison.Ordinal)
               && string.Equals(selectedThreadId, threadId, StringComparison.Ordinal)
               && string.Equals(_workTurnId, turnId, StringComparison.Ordinal)
               && string.Equals(Volatile.Read(ref _activeWorkerRunId), workerRunId, StringComparison.Ordinal)
               && string.Equals(_workerDetailText, detailText, StringComparison.Ordinal)
               && string.Equals(_workerStatus, status, StringComparison.Ordinal);
    }

    /// <summary>
    /// Looks up saved detail text for a worker thread in the current snapshot's run list. Returns
    /// empty when there is no snapshot or the list has no runs.
    /// </summary>
    private string ResolvePersistedWorkerDetailText(string workerThreadId)
    {
        var runs = _workChatSnapshot?.WorkerRuns;
        if (runs is null || runs.Count == 0)
        {
            return string.Empty;
        }

        // Prefers the first run of that thread that has text, otherwise the first run with any
        // text, even one from another thread. For example, runs [A:"", B:"x"] queried for A yield
        // "x", and runs with only blank text yield empty.
        var run = runs.FirstOrDefault(item =>
            string.Equals(item.WorkerThreadId, workerThreadId, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(item.DetailText))
            ?? runs.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.DetailText));
        return run?.DetailText ?? string.Empty;
    }

    /// <summary>
    /// Starts the runtime for the given user session generation and re-checks that generation after
    /// each await. Disabled, unregistered or unavailable providers, and failures of a runtime
    /// created here, are recorded in state fields rather than thrown. Cancellation and session
    /// changes are thrown as OperationCanceledException.
    /// </summary>
    private async Task StartInternalAsync(
        long userSessionGeneration,
        CancellationToken cancellationToken)
    {
        await LoadSettingsAsync(cancellationToken).ConfigureAwait(false);
        EnsureRunningUserSessionGeneration(userSessionGeneration, cancellationToken);
        // These locals track the runtime and handlers this call created, so the catch blocks
        // dispose only what this attempt owns.
        IAgentRuntime? ownedRuntime = null;
        Action<AgentRuntimeEvent>? ownedRuntimeEventHandler = null;
        Action<string>? ownedRuntimeStatusHandler = null;
        Action<AgentRuntimeApprovalRequest>? ownedRuntimeApprovalHandler = null;
        var ownedRuntimeEventGeneration = 0;
        RuntimeRegistration? previousRuntimeRegistration = null;
        try
        {
            // The status change and the capture of the previous registration share one lock, so
            // the captured registration matches the generation that was just checked.
            lock (_userSessionLock)
            {
                EnsureRunningUserSessionGenerationLocked(userSessionGeneration, cancellationToken);
                _daemonStatus = "starting";
                previousRuntimeRegistration = CaptureCurrentRuntimeRegistrationLocked();
            }
            EmitSnapshot();
            // The previous runtime is disposed outside the lock because disposal is awaited.
            if (previousRuntimeRegistration is not null)
            {
                await DisposeRuntimeAsync(
                    previousRuntimeRegistration.Runtime,
                    previousRuntimeRegistration.EventHandler,
                    previousRuntimeRegistration.StatusHandler,
                    previousRuntimeRegistration.ApprovalHandler).ConfigureAwait(false);
            }
            EnsureRunningUserSessionGeneration(userSessionGeneration, cancellationToken);

            // When the provider was never confirmed, no runtime is created. State is set to a
            // disabled but ready view, and audio devices are still refreshed before returning.
            if (!_settings.RuntimeProviderConfirmed)
            {
                lock (_userSessionLock)
                {
                    EnsureRunningUserSessionGenerationLocked(userSessionGeneration, cancellationToken);
                    _providerInstallationState = AgentInstallationState.Unknown;
                    _daemonStatus = "ready";
                    _codexConnected = false;
                    _authStatus = "unknown";
                    _lastStatus = "WorkerAI連携は無効です。";
                    MarkProviderUnavailable(
                        "WorkerAI連携は無効です。設定の「はじめてガイド」から有効にできます。",
                        isConnectionFailure: false);
                }

                await RefreshAudioDevicesCoreAsync(
                    cancellationToken).ConfigureAwait(false);
                EnsureRunningUserSessionGeneration(userSessionGeneration, cancellationToken);
                return;
            }

            // An unregistered provider id is marked Invalid and is not run, and the id is included
            // in the user message.
            var providerId = _settings.ResolvedRuntime.ProviderId;
            if (!_providerRegistry.TryGet(providerId, out var providerDefinition))
            {
                lock (_userSessionLock)
                {
                    EnsureRunningUserSessionGenerationLocked(userSessionGeneration, cancellationToken);
                    _providerInstallationState = AgentInstallationState.Invalid;
                    MarkProviderUnavailable(
                        "未登録のWorkerAI providerは実行できません: " + providerId,
                        isConnectionFailure: false);
                    _daemonStatus = "ready";
                }

                await RefreshAudioDevicesCoreAsync(
                    cancellationToken).ConfigureAwait(false);
                EnsureRunningUserSessionGeneration(userSessionGeneration, cancellationToken);
                return;
            }

            // The availability probe result chooses Invalid for a bad explicit path and Missing
            // for any other unavailability.
            var availability = _availabilityProbe(providerDefinition.Id);
            if (!availability.IsAvailable)
            {
                lock (_userSessionLock)
                {
                    EnsureRunningUserSessionGenerationLocked(userSessionGeneration, cancellationToken);
                    _providerInstallationState = availability.Status
                        == AgentAvailabilityStatus.InvalidExplicitPath
                        ? AgentInstallationState.Invalid
                        : AgentInstallationState.Missing;
                    MarkProviderUnavailable(availability.Message, isConnectionFailure: false);
                    _daemonStatus = "ready";
                }

                await RefreshAudioDevicesCoreAsync(
                    cancellationToken).ConfigureAwait(false);
                EnsureRunningUserSessionGeneration(userSessionGeneration, cancellationToken);
                return;
            }

            // From here on this call owns the runtime, and the catch blocks dispose it on any
            // exception.
            var runtime = _runtimeFactory(_settings.ResolvedRuntime);
            ownedRuntime = runtime;
            _providerInstallationState = AgentInstallationState.Available;
            // The created runtime must report the same normalized provider as the registry entry.
            // A mismatch throws, and the general catch disposes the runtime and records a
            // connection failure.
            var actualProviderId = WorkerAgentProviderIds.Normalize(runtime.ProviderId);
            if (!string.Equals(actualProviderId, providerDefinition.Id, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "WorkerAI runtimeのProviderが一致しません。expected=" +
                    providerDefinition.Id + ", actual=" + actualProviderId);
            }

            lock (_userSessionLock)
            {
                EnsureRunningUserSessionGenerationLocked(userSessionGeneration, cancellationToken);
                MarkProviderAvailable();
                // Disposing the previous runtime closed the event intake; the new one reopens it.
                SubscribeToRuntimeEvents();
                // Handlers capture the session token and generation when they are created, so
                // callbacks from this runtime can be ignored once the session moves on, even if
                // the runtime lingers.
                var userSessionCancellationToken = _userSessionCancellation!.Token;
                ownedRuntimeEventHandler = CreateRuntimeEventHandler(
                    runtime,
                    userSessionGeneration,
                    userSessionCancellationToken,
                    out ownedRuntimeEventGeneration);
                // ownedRuntimeEventGeneration is set through the out parameter just above, and
                // these lambdas capture it, so status and approval callbacks carry the same event
                // generation as the event handler.
                ownedRuntimeStatusHandler = value => OnRuntimeStatusChanged(
                    runtime,
                    ownedRuntimeEventGeneration,
                    actualProviderId,
                    userSessionGeneration,
                    userSessionCancellationToken,
                    value);
                ownedRuntimeApprovalHandler = request =>
                {
                    if (!IsRunningUserSessionGeneration(userSessionGeneration))
                    {
                        return;
                    }
                    OnRuntimeApprovalRequestReceived(
                        runtime,
                        ownedRuntimeEventGeneration,
                        actualProviderId,
                        userSessionGeneration,
                        userSessionCancellationToken,
                        request);
                };
                // Fields and subscriptions are set under the lock before StartAsync. This lets
                // CaptureCurrentRuntimeRegistrationLocked hand this runtime and its handlers to a
                // later start even while this start is still in progress.
                _runtime = runtime;
                _runtimeEventHandler = ownedRuntimeEventHandler;
                _runtimeStatusHandler = ownedRuntimeStatusHandler;
                _runtimeApprovalHandler = ownedRuntimeApprovalHandler;
                runtime.StatusChanged += ownedRuntimeStatusHandler;
                runtime.EventReceived += ownedRuntimeEventHandler;
                runtime.ApprovalRequested += ownedRuntimeApprovalHandler;
            }

            // The runtime start runs outside the lock, and the generation is re-checked before its
            // connection and auth status are stored.
            var status = await runtime.StartAsync(cancellationToken).ConfigureAwait(false);
            lock (_userSessionLock)
            {
                EnsureRunningUserSessionGenerationLocked(userSessionGeneration, cancellationToken);
                _codexConnected = status.IsConnected;
                _daemonStatus = "ready";
                _authStatus = status.AuthStatus;
            }
            await RefreshWorkModelOptionsAsync(runtime, cancellationToken).ConfigureAwait(false);
            lock (_userSessionLock)
                EnsureRunningUserSessionGenerationLocked(userSessionGeneration, cancellationToken);
            await RefreshAudioDevicesCoreAsync(cancellationToken).ConfigureAwait(false);
            EnsureRunningUserSessionGeneration(userSessionGeneration, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // On cancellation, only a runtime this call created is disposed before rethrowing, and
            // the daemon status is left as it is.
            if (ownedRuntime is not null)
            {
                await DisposeRuntimeAsync(
                    ownedRuntime,
                    ownedRuntimeEventHandler,
                    ownedRuntimeStatusHandler,
                    ownedRuntimeApprovalHandler).ConfigureAwait(false);
            }
            throw;
        }
        catch (Exception exception) when (!(exception is OperationCanceledException))
        {
            // For other failures, a runtime created here is disposed first. A failure that happens
            // before a new runtime exists, after an old registration was captured, is rethrown
            // unchanged instead of being recorded as a connection failure.
            if (ownedRuntime is not null)
            {
                await DisposeRuntimeAsync(
                    ownedRuntime,
                    ownedRuntimeEventHandler,
                    ownedRuntimeStatusHandler,
                    ownedRuntimeApprovalHandler).ConfigureAwait(false);
            }
            else if (previousRuntimeRegistration is not null)
            {
                throw;
            }

            // A failure that coincides with a session change or cancellation is reported as
            // cancellation, keeping the original exception as the inner exception.
            if (!IsRunningUserSessionGeneration(userSessionGeneration)
                || cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(
                    "The user session changed while the agent runtime was starting.",
                    exception,
                    cancellationToken);
            }

            // Otherwise the daemon stays ready without a runtime, the message is kept in
            // _lastError, and the provider is marked unavailable as a connection failure.
            lock (_userSessionLock)
            {
                EnsureRunningUserSessionGenerationLocked(userSessionGeneration, cancellationToken);
                _daemonStatus = "ready";
                _lastError = exception.Message;
                MarkProviderUnavailable(
                    CreateProviderConnectionFailureMessage(_settings.ResolvedRuntime.ProviderId),
                    isConnectionFailure: true);
            }
            await RefreshAudioDevicesCoreAsync(cancellationToken).ConfigureAwait(false);
            EnsureRunningUserSessionGeneration(userSessionGeneration, cancellationToken);
        }
        finally
        {
            // The final snapshot is emitted only for a session that is still current, so a
            // replaced session does not publish state from a stale start.
            if (IsRunningUserSessionGeneration(userSessionGeneration))
                EmitSnapshot();
        }
    }

    /// <summary>
    /// Locking wrapper around EnsureRunningUserSessionGenerationLocked for callers that do not hold
    /// _userSessionLock.
    /// </summary>
    private void EnsureRunningUserSessionGeneration(
        long userSessionGeneration,
        CancellationToken cancellationToken)
    {
        lock (_userSessionLock)
        {
            EnsureRunningUserSessionGenerationLocked(userSessionGeneration, cancellationToken);
        }
    }

    /// <summary>
    /// Returns the current generation for a caller to pass into later checks. It throws instead if
    /// the session is neither starting nor active, or if its cancellation source is missing or
    /// cancelled.
    /// </summary>
    private long CaptureRunningUserSessionGeneration(CancellationToken cancellationToken)
    {
        lock (_userSessionLock)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Starting counts as running alongside Active, so work can start before the session
            // start has completed.
            if (_userSessionState is not (UserSessionState.Starting or UserSessionState.Active)
                || _userSessionCancellation is null
                || _userSessionCancellation.IsCancellationRequested)
            {
                throw new OperationCanceledException(
                    "The authenticated user session is no longer current.");
            }

            return _userSessionGeneration;
        }
    }

    /// <summary>
    /// A null expected generation skips the session check, so only the token is tested.
    /// </summary>
    private void EnsureExpectedUserSessionGeneration(
        long? expectedUserSessionGeneration,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (expectedUserSessionGeneration.HasValue)
        {
            EnsureRunningUserSessionGeneration(
                expectedUserSessionGeneration.Value,
                cancellationToken);
        }
    }

    /// <summary>
    /// Must be called while holding _userSessionLock. Throws OperationCanceledException when the
    /// token is cancelled, the generation changed (for example 3 was captured but a new sign-in
    /// made it 4), the session is not starting or active, or its cancellation source is gone or
    /// cancelled.
    /// </summary>
    private void EnsureRunningUserSessionGenerationLocked(
        long userSessionGeneration,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_userSessionGeneration != userSessionGeneration
            || _userSessionState is not (UserSessionState.Starting or UserSessionState.Active)
            || _userSessionCancellation is null
            || _userSessionCancellation.IsCancellationRequested)
        {
            throw new OperationCanceledException(
                "The authenticated user session is no longer current.");
        }
    }

    /// <summary>
    /// Applies the same session checks as CaptureRunningUserSessionGeneration without comparing
    /// generations, then snapshots the current registration under the lock.
    /// </summary>
    private RuntimeRegistration? CaptureCurrentRuntimeRegistration(
        CancellationToken cancellationToken)
    {
        lock (_userSessionLock)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_userSessionState is not (UserSessionState.Starting or UserSessionState.Active)
                || _userSessionCancellation is null
                || _userSessionCancellation.IsCancellationRequested)
            {
                throw new OperationCanceledException(
                    "The authenticated user session is no longer current.");
            }

            return CaptureCurrentRuntimeRegistrationLocked();
        }
    }

    /// <summary>
    /// The caller must hold the lock. Returns null when no runtime is registered, otherwise the
    /// runtime with its three handlers, so they can later be disposed together.
    /// </summary>
    private RuntimeRegistration? CaptureCurrentRuntimeRegistrationLocked()
    {
        return _runtime is not null
            ? new RuntimeRegistration(
                _runtime,
                _runtimeEventHandler,
                _runtimeStatusHandler,
                _runtimeApprovalHandler)
            : null;
    }

    /// <summary>
    /// Does nothing without a runtime. Any failure of the status call, including cancellation, is
    /// caught and sets the auth status to unknown while leaving the connection flag unchanged.
    /// </summary>
    private async Task RefreshAuthStatusAsync(CancellationToken cancellationToken)
    {
        if (_runtime is null)
        {
            return;
        }

        try
        {
            var status = await _runtime.GetStatusAsync(cancellationToken).ConfigureAwait(false);
            _authStatus = status.AuthStatus;
            _codexConnected = status.IsConnected;
        }
        catch
        {
            _authStatus = "unknown";
        }
    }

    /// <summary>
    /// Reads the current configuration without asking the runtime to rebuild its catalog, and
    /// forwards the optional event generation to the staleness check.
    /// </summary>
    private Task RefreshWorkModelOptionsAsync(
        IAgentRuntime runtime,
        CancellationToken cancellationToken,
        int? runtimeEventGeneration = null)
    {
        return RefreshWorkModelOptionsCoreAsync(
            runtime,
            cancellationToken,
            runtimeEventGeneration,
            refreshCatalog: false);
    }

    /// <summary>
    /// Takes the same path but asks the runtime to rebuild its catalog through
    /// RefreshConfigurationAsync, with no event generation.
    /// </summary>
    private Task RefreshWorkModelCatalogOptionsAsync(
        IAgentRuntime runtime,
        CancellationToken cancellationToken)
    {
        return RefreshWorkModelOptionsCoreAsync(
            runtime,
            cancellationToken,
            runtimeEventGeneration: null,
            refreshCatalog: true);
    }

    /// <summary>
    /// Fetches configuration from the runtime, then publishes it under _settingsMutationGate only
    /// if this request is still the current source. Both a Failed configuration and a thrown
    /// exception clear the model options and record a message in _lastError.
    /// </summary>
    private async Task RefreshWorkModelOptionsCoreAsync(
        IAgentRuntime runtime,
        CancellationToken cancellationToken,
        int? runtimeEventGeneration,
        bool refreshCatalog)
    {
        var providerId = WorkerAgentProviderIds.Normalize(runtime.ProviderId);
        var workspace = _settings.Workspace;
        // Each request takes a new number, which IsCurrentRuntimeConfigurationSource receives
        // together with the runtime, provider and workspace captured here.
        var configurationRequestGeneration = Interlocked.Increment(ref _runtimeConfigurationRequestGeneration);
        // Remembers the previous failure message, so a later success clears _lastError only if it
        // still holds that same message and leaves unrelated errors in place.
        var previousConfigurationError = _workConfiguration.State == AgentConfigurationPublicationState.Failed
            ? _workConfiguration.Message
            : null;
        try
        {
            var configuration = refreshCatalog
                ? await runtime.RefreshConfigurationAsync(
                    workspace,
                    cancellationToken).ConfigureAwait(false)
                : await runtime.GetConfigurationAsync(
                    workspace,
                    cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // The gate is acquired only after the runtime call returns, so that call does not hold
            // up settings changes.
            await _settingsMutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (!IsCurrentRuntimeConfigurationSource(
                        runtime,
                        providerId,
                        workspace,
                        configurationRequestGeneration,
                        runtimeEventGeneration))
                {
                    return;
                }

                _publishedWorkConfiguration = configuration;
                // Stored provider settings, when present, are overlaid on the published
                // configuration, while _publishedWorkConfiguration keeps the runtime's unmodified
                // version.
                _workConfiguration = _settings.TryGetProviderConfiguration(providerId, out var settings)
                    ? OverlayDesiredConfiguration(configuration, settings)
                    : configuration;
                if (!string.IsNullOrWhiteSpace(previousConfigurationError)
                    && string.Equals(_lastError, previousConfigurationError, StringComparison.Ordinal)
                    && configuration.State != AgentConfigurationPublicationState.Failed)
                {
                    _lastError = null;
                }
                if (configuration.State == AgentConfigurationPublicationState.Failed)
                {
                    _workModelOptions = Array.Empty<AgentModelDescriptor>();
                    _workModelCatalogAvailable = false;
                    _workModelCatalogUnavailableMessage = configuration.Message
                        ?? _providerRegistry.ResolveDisplayName(providerId) + "の設定項目を取得できませんでした。";
                    _lastError = _workModelCatalogUnavailableMessage;
                    SetStatusWithoutSnapshot("WorkerAIの設定項目を取得できませんでした。");
                    return;
                }

                _workModelOptions = NormalizeWorkModelOptions(AgentConfigurationCatalog.ExtractModels(configuration));
                // An empty model list is not an error. NotPublished and any other state each get a
                // message saying the provider default will be used.
                _workModelCatalogAvailable = _workModelOptions.Count > 0;
                _workModelCatalogUnavailableMessage = _workModelOptions.Count > 0
                    ? null
                    : configuration.State == AgentConfigurationPublicationState.NotPublished
                        ? _providerRegistry.ResolveDisplayName(providerId)
                            + "は設定項目を公開していません。Providerの既定設定で実行します。"
                        : _providerRegistry.ResolveDisplayName(providerId)
                            + "はモデル選択を公開していません。Providerの既定設定で実行します。";
                if (_workModelOptions.Count == 0)
                {
                    SetStatusWithoutSnapshot("Providerの既定設定でWorkerAIを実行できます。");
                }
            }
            finally
            {
                _settingsMutationGate.Release();
            }
        }
        catch (Exception exception) when (!(exception is OperationCanceledException))
        {
            cancellationToken.ThrowIfCancellationRequested();
            await _settingsMutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (!IsCurrentRuntimeConfigurationSource(
                        runtime,
                        providerId,
                        workspace,
                        configurationRequestGeneration,
                        runtimeEventGeneration))
                {
                    return;
                }

                // The exception is turned into a synthetic Failed configuration, so both the
                // published and the effective configuration reflect the failure.
                _workModelOptions = Array.Empty<AgentModelDescriptor>();
                _workModelCatalogAvailable = false;
                _workModelCatalogUnavailableMessage =
                    _providerRegistry.ResolveDisplayName(providerId) + "の設定項目を取得できませんでした: " + exception.Message;
                _publishedWorkConfiguration = new AgentConfigurationSnapshot(
                    AgentConfigurationPublicationState.Failed,
                    Array.Empty<AgentConfigurationOptionDescriptor>(),
                    _workModelCatalogUnavailableMessage);
                _workConfiguration = _publishedWorkConfiguration;
                _lastError = _workModelCatalogUnavailableMessage;
                SetStatusWithoutSnapshot("WorkerAIの設定項目を取得できませんでした。");
            }
            finally
            {
                _settingsMutationGate.Release();
            }
        }
    }

    /// <summary>
    /// Validates at most five attachments and a cap on their total declared size, filling in
    /// missing ids and file names. Null or empty input returns an empty array, and more than five
    /// throws before any attachment is checked.
    /// </summary>
    private static IReadOnlyList<AgentImageAttachment> NormalizeImageAttachments(
        IReadOnlyList<AgentImageAttachment>? imageAttachments)
    {
        if (imageAttachments is null || imageAttachments.Count == 0)
        {
            return Array.Empty<AgentImageAttachment>();
        }

        if (imageAttachments.Count > 5)
        {
            throw new InvalidOperationException(
                "画像添付は1回の送信につき最大5枚までです。");
        }

        var normalized = new List<AgentImageAttachment>(imageAttachments.Count);
        long totalBytes = 0;
        foreach (var attachment in imageAttachments)
        {
            // Attachments with an inline data URI are validated from that data, and the rest go
            // through the stored-attachment validator. Both return the media type and the byte
            // counts used below.
            var (mediaType, byteCount, declaredByteCount) = !string.IsNullOrWhiteSpace(attachment.DataUri)
                ? ValidateImageAttachment(attachment)
                : ValidateStoredImageAttachment(attachment);
            // Checks the declared size against the remaining capacity instead of adding it to the
            // total first, so the check itself cannot overflow. For example, after 10,000,000
            // declared bytes only 485,760 remain, so a 600,000-byte image throws.
            if (declaredByteCount > 10485760L - totalBytes)
            {
                throw new InvalidOperationException(
                    "画像添付の送信容量は最大" +
                    FormatBytes(10485760L) + "までです。");
            }

            totalBytes += declaredByteCount;
            // The record copy keeps all other fields. A blank id gets a fresh one, a blank name
            // becomes "image", and the validated media type and byte count replace the supplied
            // values.
            normalized.Add(attachment with
            {
                Id = string.IsNullOrWhiteSpace(attachment.Id) ? CreateId("image") : attachment.Id.Trim(),
                FileName = string.IsNullOrWhiteSpace(attachment.FileName)
                    ? "image"
                    : attachment.FileName.Trim(),
                MediaType = mediaType,
                ByteCount = byteCount
            });
        }

        return normalized;
    }
}
