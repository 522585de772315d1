/*
 * Runs the daemon's user-session lifecycle as a lock-guarded state machine over Stopped, Starting,
 * Active and Stopping, with a generation counter raised on each start so late callbacks from an
 * earlier session can tell they are stale. Starting creates a cancellation source linked to
 * shutdown, starts the audio-device event pump and voice-capture subscriptions under the lock,
 * then activates the renderer and the runtime, retrying three seconds after a failure. Stopping
 * switches to Stopping under the lock, closes intake, cancels the session and hands off to an
 * asynchronous teardown. That teardown drains the pump, interrupts the worker, disposes the
 * runtime, stops capture, flushes audio-routing preferences and returns the state to Stopped,
 * reporting the first failure through the stop task. Device changes pass through a per-session
 * channel pump that debounces signals, and routing changes seen while the microphone is held wait
 * behind a dirty flag until capture is released.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Taldevan.Desktop;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;
using TextMateSharp.Grammars;
using TextMateSharp.Themes;
using Velopack;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
{
    /// <summary>
    /// Checks every dependency before construction, so a null argument fails at this call with the
    /// parameter's name.
    /// </summary>
    internal static DesktopSpeechPlaybackService CreateDefaultSpeechPlaybackService(
        IDesktopAudioOperationHost audioHost,
        IDesktopAudioDeviceService audioDeviceService,
        MicrophoneCaptureCoordinator microphoneCaptureCoordinator)
    {
        ArgumentNullException.ThrowIfNull(audioHost);
        ArgumentNullException.ThrowIfNull(audioDeviceService);
        ArgumentNullException.ThrowIfNull(microphoneCaptureCoordinator);
        return new DesktopSpeechPlaybackService(
            audioHost,
            audioDeviceService: audioDeviceService,
            microphoneCaptureCoordinator: microphoneCaptureCoordinator);
    }

    public event Action<AgentSnapshot>? SnapshotChanged;

    /// <summary>現在のランタイムプロバイダーが確認済みかどうかを返す。</summary>
    public bool IsRuntimeProviderConfirmed => _settings.RuntimeProviderConfirmed;

    /// <summary>設定可能なランタイム候補を返す。</summary>
    public IReadOnlyList<WorkerAgentProviderDefinition> RuntimeProviders =>
        _providerRegistry.Definitions;

    /// <summary>現在有効なランタイムプロバイダー ID を返す。</summary>
    public string CurrentRuntimeProviderId => _settings.ResolvedRuntime.ProviderId;

    /// <summary>
    /// Computed by ResolveCurrentWorkModel on every read; nothing is cached here.
    /// </summary>
    internal WorkModelSettings CurrentWorkModel => ResolveCurrentWorkModel();

    /// <summary>現在有効なランタイムプロバイダー種別を返す。</summary>
    public AgentProviderKind? CurrentRuntimeProvider => _settings.ResolvedRuntime.Provider;

    /// <summary>プロバイダー ID を表示名へ変換する。</summary>
    public string ResolveProviderDisplayName(string providerId) =>
        _providerRegistry.ResolveDisplayName(providerId);

    /// <summary>現在のユーザーセッション状態を返す。</summary>
    public UserSessionState UserSessionState
    {
        get
        {
            // Reading under _userSessionLock orders this read with the transitions made in
            // StartUserSessionAsync, BeginUserSessionStopLocked and CompleteUserSessionStopAsync.
            lock (_userSessionLock)
            {
                return _userSessionState;
            }
        }
    }

    /// <summary>現在または直前のユーザーセッション世代を返す。</summary>
    public long UserSessionGeneration
    {
        get
        {
            // The lock keeps this 64-bit read atomic and consistent with the state it was
            // incremented alongside.
            lock (_userSessionLock)
            {
                return _userSessionGeneration;
            }
        }
    }

    /// <summary>
    /// 呼出し側が保持するセッション世代に一致するスナップショットを公開する。
    /// </summary>
    public void PublishUserSessionSnapshot(long expectedGeneration)
    {
        // Example: the current generation is 4 and the state is Starting. A caller holding 3 is
        // ignored, and a caller holding 4 is ignored once the state becomes Stopping. The lock
        // guards only the check, so the emit below is not atomic with it, and EmitSnapshot
        // receives the generation instead of re-reading it.
        lock (_userSessionLock)
        {
            // Only a Starting or Active session with the same generation publishes. A caller from
            // an older or stopping session is ignored.
            if (
                _userSessionGeneration != expectedGeneration
                || (_userSessionState != UserSessionState.Active
                    && _userSessionState != UserSessionState.Starting)
            )
            {
                return;
            }
        }

        // 世代一致を確認した後の発行はユーザーセッションロックの外側で行う。
        EmitSnapshot(expectedGeneration);
    }

    /// <summary>
    /// Builds the health view from unlocked volatile flag reads plus two best-effort probes whose
    /// exceptions are swallowed, so a snapshot is returned even when a probe fails.
    /// </summary>
    internal AgentHealthSnapshot CaptureHealthSnapshot(DateTimeOffset timestamp)
    {
        var isRunningSnapshot = Volatile.Read(in _codexConnected);
        var isReadySnapshot = Volatile.Read(in _providerAvailable);
        var isCharacterRespondingSnapshot = Volatile.Read(in _isCharacterResponding);
        var isWorkRunningSnapshot = Volatile.Read(in _isWorkRunning);
        // Responding when either the character path or the worker path is busy.
        var isRespondingSnapshot = isCharacterRespondingSnapshot || isWorkRunningSnapshot;

        // Example: the character is not responding, work is running and _workTurnId is blank. The
        // result is responding true but active turn false, because a running worker counts as a
        // turn only once it has a turn id.
        var hasActiveTurnSnapshot =
            isCharacterRespondingSnapshot
            || (
                isWorkRunningSnapshot
                && !string.IsNullOrWhiteSpace(_workTurnId)
            );
        // Stays false whenever reading the count throws.
        var hasPendingApprovalSnapshot = false;
        try
        {
            hasPendingApprovalSnapshot = _pendingApprovalRequests.Count > 0;
        }
        catch
        {
            // 健全性スナップショットはローカルランタイムの詳細診断を要求しない。
            // 承認要求ディクショナリの取得ロックも観測処理では取得しない。
        }

        AgentRuntimeHealthSnapshot? runtimeSnapshot = null;
        try
        {
            // Only a runtime that implements IAgentRuntimeHealthSource contributes. With no
            // runtime, or with one that does not implement it, the value stays null.
            runtimeSnapshot = (_runtime as IAgentRuntimeHealthSource)
                ?.CaptureHealthSnapshot(timestamp);
        }
        catch
        {
            // ランタイム側の診断取得に失敗しても健全性スナップショットは返す。
        }

        // Copied to a local so the category is derived from a single read of the field.
        var statusSnapshot = _daemonStatus;
        // Only whether error text exists is reported, never the text itself.
        var hasLastErrorText = !string.IsNullOrWhiteSpace(_lastError);
        return new AgentHealthSnapshot(
            timestamp,
            _settings.ResolvedRuntime.ProviderId,
            isRunningSnapshot,
            isReadySnapshot,
            ResolveHealthStatusCategory(
                statusSnapshot,
                isRunningSnapshot,
                isReadySnapshot,
                isRespondingSnapshot,
                hasLastErrorText),
            isRespondingSnapshot,
            hasPendingApprovalSnapshot,
            hasActiveTurnSnapshot,
            hasLastErrorText,
            runtimeSnapshot);
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Same entry point as StartUserSessionAsync.
        await StartUserSessionAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Loops until the session is started. Active returns at once, Starting joins the existing
    /// start task, Stopping waits for the stop and then loops, and Stopped begins a new generation.
    /// Example: a caller arrives during Stopping, awaits the stop task, loops, finds Stopped, and
    /// moves the generation from 5 to 6 in state Starting.
    /// </summary>
    public async Task StartUserSessionAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            var waitForStop = false;
            Task task;
            lock (_userSessionLock)
            {
                switch (_userSessionState)
                {
                    case UserSessionState.Active:
                        return;
                    case UserSessionState.Starting:
                        task = _startTask
                            ?? throw new InvalidOperationException("User session start task is missing.");
                        break;
                    case UserSessionState.Stopping:
                        task = _userSessionStopTask
                            ?? throw new InvalidOperationException("User session stop task is missing.");
                        waitForStop = true;
                        break;
                    default:
                        // Linked to _shutdown, so daemon shutdown also cancels the session.
                        _userSessionCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                            _shutdown.Token);
                        // Incremented before the pump and subscriptions start, so both are tagged
                        // with the new generation.
                        _userSessionGeneration++;
                        _userSessionState = UserSessionState.Starting;
                        StartAudioDeviceEventPumpLocked(
                            _userSessionGeneration,
                            _userSessionCancellation.Token);
                        SubscribeVoiceCaptureEventsLocked(
                            _userSessionGeneration,
                            _userSessionCancellation.Token);
                        // StartUserSessionCoreAsync runs on this thread up to its first incomplete
                        // await while the lock is still held. Monitor reentrancy lets its
                        // PublishUserSessionSnapshot call take _userSessionLock again.
                        _startTask = StartUserSessionCoreAsync(
                            _userSessionGeneration,
                            _userSessionCancellation,
                            cancellationToken);
                        task = _startTask;
                        break;
                }
            }

            // Cancelling the token only ends this caller's wait; the shared start or stop task
            // keeps running. If that task faults or is canceled, every joined caller sees it here.
            await task.WaitAsync(cancellationToken).ConfigureAwait(false);
            // After a joined or new start this call is done; after waiting out a stop it loops to
            // start afresh.
            if (!waitForStop)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Stopped makes this a no-op, and Stopping joins the running stop. Starting or Active begins a
    /// stop, and only the caller that began it publishes the Stopping snapshot.
    /// </summary>
    public async Task StopUserSessionAsync(
        UserSessionStopReason reason,
        CancellationToken cancellationToken = default)
    {
        var emitStoppingSnapshot = false;
        Task? task;
        lock (_userSessionLock)
        {
            task = _userSessionState switch
            {
                UserSessionState.Stopped => null,
                UserSessionState.Stopping => _userSessionStopTask,
                _ => BeginStopLocked(),
            };
        }

        // Emitted outside the lock, and only when this call began the stop.
        if (emitStoppingSnapshot)
        {
            EmitSnapshot();
        }

        if (task is not null)
        {
            await task.ConfigureAwait(false);
        }

        // Sets the flag as a side effect of the switch arm, so it is true only for the caller that
        // started the stop.
        Task BeginStopLocked()
        {
            emitStoppingSnapshot = true;
            return BeginUserSessionStopLocked(reason);
        }
    }

    /// <summary>
    /// Subscribes to runtime events, publishes an early snapshot, starts the renderer, then runs
    /// the runtime start. On an ordinary failure it does not rethrow: the start task completes
    /// while a retry runs in the background.
    /// </summary>
    private async Task StartUserSessionCoreAsync(
        long generation,
        CancellationTokenSource sessionCancellation,
        CancellationToken cancellationToken)
    {
        // Records whether ActivateDesktop ran, so the tail activates it only when startup failed
        // earlier.
        var rendererStarted = false;
        SubscribeToRuntimeEvents();

        void StartRenderer()
        {
            _rendererSession.ActivateDesktop();
            rendererStarted = true;
        }

        try
        {
            // 既存チャットの復元は永続化ストアと UI 状態だけを参照し、
            // Codex VM / デーモン起動待ちの前に完了させる。
            PublishUserSessionSnapshot(generation);
            // Only true if something marked routing dirty after StartAudioDeviceEventPumpLocked
            // cleared the flag. When the microphone is free, the call then hands the reconcile to
            // the pump just started.
            if (Volatile.Read(ref _deferredAudioRoutingDirty) != 0)
            {
                OnMicrophoneCaptureStateChanged(_microphoneCaptureCoordinator.CurrentState);
            }
            await _rendererSession.StartAsync(cancellationToken).ConfigureAwait(false);
            StartRenderer();
            // Set before the runtime start, so the snapshot published next shows the preparing
            // status.
            _daemonStatus = "Codex VM を準備中";
            PublishUserSessionSnapshot(generation);
            await RunUserSessionStartAsync(generation, sessionCancellation, cancellationToken).ConfigureAwait(false);
            FailIfUserSessionStopping(cancellationToken);
        }
        catch (OperationCanceledException) when (
            sessionCancellation.IsCancellationRequested)
        {
            // ユーザーによる終了と外側のリトライは、デーモン側の失敗ではない。
            _daemonStatus = "停止";
            // Rethrowing the cancellation leaves the start task canceled, and
            // StartUserSessionAsync's await surfaces that to its callers.
            throw;
        }
        catch (Exception ex)
        {
            // Recorded so health snapshots report error text and the status shows the message.
            _lastError = ex.Message;
            _daemonStatus = "エラー: " + ex.Message;
            // During a stop, the failure propagates instead of scheduling a retry.
            if (IsUserSessionStopping(generation, sessionCancellation))
            {
                throw;
            }

            PublishUserSessionSnapshot(generation);
            // Schedules one retry after 3 seconds, bound to _shutdown. A retry that fails with an
            // ordinary exception schedules its own next retry from this same catch, so attempts
            // repeat every three seconds until one succeeds or the session stops.
            _ = DispatcherTimerRunner.StartOnceAsync(
                TimeSpan.FromSeconds(3),
                async delayCancellation =>
                {
                    var linkedCancellation = CancellationTokenSource
                        .CreateLinkedTokenSource(delayCancellation, cancellationToken);
                    try
                    {
                        // The five-minute cap counts from when the retry starts, so a failure at
                        // t=0 retries at t=3s and is canceled by t=5m3s at the latest.
                        linkedCancellation.CancelAfter(TimeSpan.FromMinutes(5));
                        await StartUserSessionCoreAsync(
                            generation,
                            sessionCancellation,
                            linkedCancellation.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                        when (_shutdown.IsCancellationRequested
                            || sessionCancellation.IsCancellationRequested
                            || cancellationToken.IsCancellationRequested)
                    {
                        // The session is stopping or the daemon is shutting down, so the status
                        // becomes stopped. The snapshot is skipped during shutdown.
                        if (
                            _shutdown.IsCancellationRequested
                            || IsUserSessionStopping(
                                generation,
                                sessionCancellation))
                        {
                            _daemonStatus = "停止";
                            if (!_shutdown.IsCancellationRequested)
                            {
                                PublishUserSessionSnapshot(generation);
                            }
                        }
                        else if (
                            IsRunningUserSessionGeneration(generation)
                            && !(_codexConnected || _providerAvailable))
                        {
                            _daemonStatus = "エラー: " + (_lastError ?? "接続を開始できません");
                            PublishUserSessionSnapshot(generation);
                        }
                    }
                    catch (Exception retryEx)
                    {
                        // Status is updated only outside a stop, but every failed retry is traced.
                        if (!IsUserSessionStopping(generation, sessionCancellation))
                        {
                            _lastError = retryEx.Message;
                            _daemonStatus = "エラー: " + retryEx.Message;
                            PublishUserSessionSnapshot(generation);
                        }
                        Trace.TraceWarning($"[daemon] Start retry failed: {retryEx.Message}");
                    }
                    finally
                    {
                        // The linked source is disposed after each attempt.
                        linkedCancellation.Dispose();
                    }
                },
                _shutdown.Token);
        }

        // Publishes again after success or after a retry was scheduled, but only while this
        // generation is still the running one.
        if (IsRunningUserSessionGeneration(generation))
        {
            PublishUserSessionSnapshot(generation);
        }
        // The renderer is activated even when startup failed before ActivateDesktop, so it stays
        // active while retries run.
        if (!rendererStarted)
        {
            StartRenderer();
        }
    }

    /// <summary>
    /// Runs under _userSessionLock and throws if there is no cancellation source. Intake for voice
    /// tasks, runtime events and device events is closed before sessionCancellation.Cancel() runs,
    /// so callbacks registered on that token fire after new work is already refused.
    /// </summary>
    private Task BeginUserSessionStopLocked(UserSessionStopReason reason)
    {
        var sessionCancellation = _userSessionCancellation
            ?? throw new InvalidOperationException("User session cancellation source is missing.");
        // RunContinuationsAsynchronously keeps awaiters of the stop task from running inline
        // inside TrySetResult or TrySetException.
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _userSessionState = UserSessionState.Stopping;
        _userSessionStopTask = completion.Task;
        _isChatVisible = false;
        _isVoiceListening = false;
        _voiceInputLevel = 0;

        UnsubscribeVoiceCaptureEventsLocked();
        var audioDeviceEventPumpTask = StopAudioDeviceEventPumpLocked();
        StopAcceptingVoiceInputTasks(sessionCancellation);
        StopAcceptingRuntimeEvents();
        CancelCharacterTurnForUserSessionStop();
        sessionCancellation.Cancel();
        // Discarded because its outcome is reported through completion.
        _ = CompleteUserSessionStopAsync(
            sessionCancellation,
            reason,
            audioDeviceEventPumpTask,
            completion);
        return completion.Task;
    }

    private async Task CompleteUserSessionStopAsync(
        CancellationTokenSource sessionCancellation,
        UserSessionStopReason reason,
        Task audioDeviceEventPumpTask,
        TaskCompletionSource completion)
    {
        // Yields at once, so BeginUserSessionStopLocked returns and none of the teardown runs
        // while _userSessionLock is held.
        await Task.Yield();
        // Keeps only the first failure; later failures are traced. Every step runs even after an
        // earlier one fails.
        Exception? stopFailure = null;

        try
        {
            // Waits for the pump that StopAudioDeviceEventPumpLocked told to stop, so no routing
            // work overlaps the steps below.
            await audioDeviceEventPumpTask.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            stopFailure = ex;
            Trace.TraceWarning(
                $"[user-session] Audio device event drain failed: {ex.Message}");
        }

        try
        {
            // Interrupts the worker while _runtime is still set, before its disposal starts.
            await InterruptWorkerForUserSessionStopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            stopFailure ??= ex;
            Trace.TraceWarning(
                $"[user-session] Worker interrupt failed during session shutdown: {ex.Message}");
        }

        // ランタイムの破棄は先に開始し、完了は後段で待つ。失敗は継続で観測する。
        var runtimeDisposeTask = DisposeRuntimeAsync();
        // Reading t.Exception marks a fault as observed. The task is still awaited below to record
        // the failure.
        _ = runtimeDisposeTask.ContinueWith(
            t => t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted
                | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        // Voice capture stops while runtime disposal is already in progress.
        var voiceCaptureStopTask = StopVoiceCaptureForUserSessionStopAsync();
        try
        {
            await voiceCaptureStopTask.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            stopFailure ??= ex;
            Trace.TraceWarning(
                $"[user-session] Voice capture shutdown failed: {ex.Message}");
        }

        // Handles its own timeout, and task failures are swallowed inside
        // DrainVoiceInputTasksAsync, so no try is needed.
        await DrainVoiceInputTasksForSessionStopAsync().ConfigureAwait(false);

        try
        {
            await runtimeDisposeTask.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            stopFailure ??= ex;
            Trace.TraceWarning(
                $"[user-session] Runtime disposal failed: {ex.Message}");
        }

        try
        {
            // Bounded by UserSessionWorkerInterruptTimeout; a timeout is traced, not thrown.
            await DrainCharacterTurnForUserSessionStopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            stopFailure ??= ex;
            Trace.TraceWarning(
                $"[user-session] Character turn drain failed: {ex.Message}");
        }

        try
        {
            // 停止直前に保留中の端末変更を確定し、停止時点の設定値を永続化する。
            await ReconcileDeferredAudioRoutingForSessionStopAsync()
                .ConfigureAwait(false);
            await PersistLatestAudioRoutingPreferenceForSessionStopAsync()
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            stopFailure ??= ex;
            Trace.TraceWarning(
                $"[user-session] Audio routing preference flush failed: {ex.Message}");
        }

        try
        {
            // The stop reason decides which transient state ClearUserSessionTransientState clears.
            ClearUserSessionTransientState(reason);
            _rendererSession.ClearDesktopTransientCommands();
        }
        catch (Exception ex)
        {
            stopFailure ??= ex;
            Trace.TraceWarning(
                $"[user-session] Transient state cleanup failed: {ex.Message}");
        }
        finally
        {
            // Returns to Stopped only if the source being stopped is still the current one. The
            // retired source is kept in _retiredUserSessionCancellations instead of being disposed
            // here.
            lock (_userSessionLock)
            {
                if (ReferenceEquals(_userSessionCancellation, sessionCancellation))
                {
                    _retiredUserSessionCancellations.Add(sessionCancellation);
                    _userSessionCancellation = null;
                    _startTask = null;
                    _userSessionStopTask = null;
                    _userSessionState = UserSessionState.Stopped;
                }
            }
        }

        try
        {
            // Emitted after the state is Stopped, so subscribers see the final state.
            EmitSnapshot();
        }
        catch (Exception ex)
        {
            stopFailure ??= ex;
        }

        // Example: both the pump drain and the runtime disposal fail. The stop task faults with an
        // InvalidOperationException whose inner exception is the pump failure.
        if (stopFailure is null)
        {
            completion.TrySetResult();
            return;
        }

        completion.TrySetException(new InvalidOperationException(
            "ユーザーセッションの停止処理を完了できませんでした。",
            stopFailure));
    }

    /// <summary>
    /// Persists the routing preference at stop with a compare-exchange loop. Each attempt reads the
    /// latest state, commits its preference, and accepts the result only if the service still holds
    /// that preference afterwards. Example: attempt 0 reads A and commits A while the service moves
    /// to B, so it loops; attempt 1 reads B, commits B, finds B still current and applies it. The
    /// loop throws after AudioRoutingCompareExchangeAttemptCount attempts.
    /// </summary>
    private async Task PersistLatestAudioRoutingPreferenceForSessionStopAsync()
    {
        var routingState = _audioDeviceService.CurrentRoutingState;
        // Revision 0 or a preference already in settings needs no write, so the state is applied
        // in memory without waiting on the gate.
        if (
            routingState.Revision == 0
            || AudioRoutingPreferenceMatchesSettings(routingState.Preference)
        )
        {
            ApplyAudioRoutingStateInMemory(routingState);
            return;
        }

        // CancellationToken.None keeps the stop path from abandoning the flush.
        await _audioRoutingGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            for (var attempt = 0;
                attempt < AudioRoutingCompareExchangeAttemptCount;
                attempt++)
            {
                var latestState = _audioDeviceService.CurrentRoutingState;
                if (
                    latestState.Revision == 0
                    || AudioRoutingPreferenceMatchesSettings(latestState.Preference)
                )
                {
                    ApplyAudioRoutingStateInMemory(latestState);
                    return;
                }

                await CommitAudioRoutingPreferenceAsync(
                    latestState.Preference,
                    CancellationToken.None).ConfigureAwait(false);
                var committedState = _audioDeviceService.CurrentRoutingState;
                if (committedState.Preference == latestState.Preference)
                {
                    ApplyAudioRoutingStateInMemory(committedState);
                    return;
                }
            }

            throw new InvalidOperationException(
                "音声デバイス設定が連続して変更されたため、終了前に確定できませんでした。");
        }
        finally
        {
            _audioRoutingGate.Release();
        }
    }

    /// <summary>
    /// Checks the dirty flag twice, once cheaply and once under _audioRoutingGate. The flag is
    /// cleared only at the very end, so an early return or exception leaves it set for a later
    /// attempt.
    /// </summary>
    private async Task ReconcileDeferredAudioRoutingForSessionStopAsync()
    {
        if (Volatile.Read(ref _deferredAudioRoutingDirty) == 0)
        {
            return;
        }

        await _audioRoutingGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (Volatile.Read(ref _deferredAudioRoutingDirty) == 0)
            {
                return;
            }

            AudioDeviceRoutingState? reconciledState = null;
            var captureStillActive = _microphoneCaptureCoordinator.ExecuteRoutingDecision(
                captureState =>
                {
                    // While an external microphone capture is active the callback returns true and
                    // skips reconciling, leaving routing dirty.
                    if (IsExternalMicrophoneCapture(captureState))
                    {
                        return true;
                    }

                    reconciledState = _audioDeviceService.ReconcileCurrentRouting();
                    return false;
                });
            // With capture still active, or with no reconciled state, the flag stays set, so a
            // later microphone release retries.
            if (captureStillActive || reconciledState is null)
            {
                return;
            }

            // Commits only when the reconciled preference differs from the stored settings.
            if (!AudioRoutingPreferenceMatchesSettings(reconciledState.Preference))
            {
                await CommitAudioRoutingPreferenceAsync(
                    reconciledState.Preference,
                    CancellationToken.None).ConfigureAwait(false);
            }

            ApplyAudioRoutingStateInMemory(_audioDeviceService.CurrentRoutingState);
            // Cleared last, after the in-memory state is applied.
            Interlocked.Exchange(ref _deferredAudioRoutingDirty, 0);
        }
        finally
        {
            _audioRoutingGate.Release();
        }
    }

    /// <summary>
    /// 直前に予約された保留ルーティング再解決の flush を取得する。
    /// </summary>
    private Task? CaptureDeferredAudioRoutingFlushTask()
    {
        lock (_deferredAudioRoutingFlushLock)
        {
            return _deferredAudioRoutingFlushTask;
        }
    }

    /// <summary>
    /// ユーザーセッションの有効世代に紐づくオーディオデバイスイベントポンプを開始する。
    /// </summary>
    private void StartAudioDeviceEventPumpLocked(
        long userSessionGeneration,
        CancellationToken userSessionCancellationToken)
    {
        if (_audioDeviceEventPumpSession is not null)
        {
            throw new InvalidOperationException(
                "Audio device event pump is already running.");
        }

        Interlocked.Exchange(ref _deferredAudioRoutingDirty, 0);
        var session = new AudioDeviceEventPumpSession(userSessionGeneration);
        session.PumpTask = RunAudioDeviceEventPumpAsync(
            session,
            userSessionCancellationToken);
        // Published only after PumpTask is assigned, so handlers that read the field see a
        // complete session.
        Volatile.Write(ref _audioDeviceEventPumpSession, session);
        ObserveLateTaskFailure(session.PumpTask);
    }

    /// <summary>
    /// 現在のオーディオデバイスイベントポンプ停止を要求する。
    /// </summary>
    private Task StopAudioDeviceEventPumpLocked()
    {
        // Swapping in null stops handlers from finding the session; a second call returns a
        // completed task.
        var session = Interlocked.Exchange(
            ref _audioDeviceEventPumpSession,
            null);
        if (session is null)
        {
            return Task.CompletedTask;
        }

        session.StopAccepting();
        return session.PumpTask;
    }

    /// <summary>
    /// デバイス変更イベントをポンプへ積む。
    /// </summary>
    private void OnAudioDevicesChanged()
    {
        // With no published pump the notification is dropped.
        Volatile.Read(ref _audioDeviceEventPumpSession)
            ?.TryEnqueueDevicesChanged();
    }

    /// <summary>
    /// ルーティング状態の変更をポンプへ積み、スナップショット発行は行わない。
    /// </summary>
    private void OnAudioRoutingStateChanged(AudioDeviceRoutingState state)
    {
        // With no published pump the routing update is dropped.
        Volatile.Read(ref _audioDeviceEventPumpSession)
            ?.TryEnqueueRoutingStateChanged(state);
    }

    /// <summary>
    /// マイクが解放された時点で、保留中のルーティング再解決を実行する。
    /// </summary>
    private void OnMicrophoneCaptureStateChanged(MicrophoneCaptureState state)
    {
        // Returns early while the microphone is held or when nothing is deferred.
        if (
            state.IsAcquired
            || Volatile.Read(ref _deferredAudioRoutingDirty) == 0
        )
        {
            return;
        }

        // While a pump runs, the reconcile goes through its debounce so it stays ordered with
        // device events.
        if (Volatile.Read(ref _audioDeviceEventPumpSession)
            is { } session)
        {
            // ポンプ稼働中は、ポンプの順序キューで再解決させる。
            session.TryEnqueueDevicesChanged();
            return;
        }

        if (_shutdown.IsCancellationRequested)
        {
            return;
        }

        // Shutdown is checked again under the lock. Each flush is chained after the previous one,
        // so flushes run one at a time.
        lock (_deferredAudioRoutingFlushLock)
        {
            if (_shutdown.IsCancellationRequested)
            {
                return;
            }

            var precedingFlush = _deferredAudioRoutingFlushTask;
            _deferredAudioRoutingFlushTask = Task.Run(async () =>
            {
                try
                {
                    await precedingFlush!.ConfigureAwait(false);
                }
                catch
                {
                    // 保留ルーティング再解決は直前の flush の成否に依存しない。
                }

                await ReconcileDeferredAudioRoutingForSessionStopAsync()
                    .ConfigureAwait(false);
            });
            ObserveLateTaskFailure(_deferredAudioRoutingFlushTask);
        }
    }

    /// <summary>
    /// マイクが解放されるまで保留するルーティング再解決を登録する。
    /// </summary>
    private void MarkAudioRoutingDeferredUntilMicrophoneAvailable()
    {
        // Marks routing dirty, then checks at once, so a reconcile is scheduled immediately when
        // the microphone is already free.
        Interlocked.Exchange(ref _deferredAudioRoutingDirty, 1);
        OnMicrophoneCaptureStateChanged(
            _microphoneCaptureCoordinator.CurrentState);
    }

    /// <summary>
    /// オーディオデバイスイベントを生成順に処理し、停止通知後の新規要求を拒否する。
    /// </summary>
    private async Task RunAudioDeviceEventPumpAsync(
        AudioDeviceEventPumpSession session,
        CancellationToken userSessionCancellationToken)
    {
        AudioDeviceDebounceTicket? pendingDebounce = null;
        var stopping = false;
        try
        {
            await foreach (var deviceEvent in
                session.Reader.ReadAllAsync(_shutdown.Token).ConfigureAwait(false))
            {
                if (deviceEvent.Kind == AudioDeviceEventKind.Stop)
                {
                    stopping = true;
                    pendingDebounce?.Cancel();
                    pendingDebounce = null;
                    continue;
                }

                if (
                    stopping
                    || userSessionCancellationToken.IsCancellationRequested
                    || !IsRunningUserSessionGeneration(
                        session.UserSessionGeneration)
                )
                {
                    continue;
                }

                try
                {
                    switch (deviceEvent.Kind)
                    {
                        case AudioDeviceEventKind.DevicesChanged:
                            pendingDebounce?.Cancel();
                            // Each device signal replaces the pending ticket, recording the signal
                            // sequence and the routing revision current at that moment.
                            pendingDebounce = new AudioDeviceDebounceTicket(
                                deviceEvent.DeviceSignalSequence,
                                _audioDeviceService.CurrentRoutingState.Revision,
                                session.TryEnqueueDebounceElapsed);
                            pendingDebounce.Schedule(
                                _runtimeEventTimeProvider,
                                AudioDeviceChangeDebounceWindow);
                            break;
                        case AudioDeviceEventKind.DebounceElapsed:
                            var ticket = deviceEvent.DebounceTicket;
                            // Acts only on the current ticket, and only when no newer device
                            // signal has arrived since it was created.
                            if (
                                ticket is not null
                                && ReferenceEquals(pendingDebounce, ticket)
                                && session.LatestDeviceSignalSequence
                                    == ticket.DeviceSignalSequence
                            )
                            {
                                pendingDebounce = null;
                                await ReconcileAudioRoutingAfterDeviceChangeAsync(
                                    session.UserSessionGeneration,
                                    ticket.ExpectedRoutingRevision,
                                    userSessionCancellationToken)
                                    .ConfigureAwait(false);
                            }
                            break;
                        case AudioDeviceEventKind.RoutingStateChanged:
                            if (deviceEvent.RoutingState is { } routingState)
                            {
                                await ApplyPublishedAudioRoutingStateAsync(
                                    session.UserSessionGeneration,
                                    routingState,
                                    userSessionCancellationToken)
                                    .ConfigureAwait(false);
                            }
                            break;
                    }
                }
                catch (OperationCanceledException) when (
                    userSessionCancellationToken.IsCancellationRequested
                    || _shutdown.IsCancellationRequested)
                {
                    // デバイス通知ポンプもユーザーセッションに結び、停止待ちを通知処理で遮らない。
                    stopping = true;
                    pendingDebounce?.Cancel();
                    pendingDebounce = null;
                }
                catch (Exception ex)
                {
                    // Other failures are recorded and traced, and the loop keeps processing later
                    // events.
                    _lastError = "音声デバイスの自動切り替えに失敗しました: " + ex.Message;
                    Trace.TraceWarning(
                        $"[audio-routing] Device event processing failed: {ex.Message}");
                    if (IsRunningUserSessionGeneration(
                        session.UserSessionGeneration))
                    {
                        EmitSnapshot(session.UserSessionGeneration);
                    }
                }
            }
        }
        catch (OperationCanceledException)
            when (_shutdown.IsCancellationRequested)
        {
            // デーモン全体の終了に合わせて通知ポンプを止める。
        }
        finally
        {
            // Cancels any pending debounce so no elapsed callback outlives the pump.
            pendingDebounce?.Cancel();
        }
    }

    /// <summary>
    /// ユーザーセッション停止時に、進行中のキャラクター応答処理の終了を待つ。
    /// </summary>
    private async Task DrainCharacterTurnForUserSessionStopAsync()
    {
        using var timeout = new CancellationTokenSource(
            UserSessionWorkerInterruptTimeout);
        try
        {
            await _turnLock.WaitAsync(timeout.Token).ConfigureAwait(false);
            _turnLock.Release();
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            Trace.TraceWarning(
                "[user-session] Timed out while waiting for the character turn to stop.");
        }
    }

    /// <summary>
    /// ユーザーセッション停止直前の作業スレッド値をローカルに退避し、
    /// ワーカーのターンを割り込みで停止する。
    /// </summary>
    private async Task InterruptWorkerForUserSessionStopAsync()
    {
        // Copies the fields into locals so the checks and the interrupt call use the same values.
        var runtime = _runtime;
        var threadId = _workThreadId;
        var turnId = _workTurnId;
        if (
            runtime is null
            || string.IsNullOrWhiteSpace(threadId)
            || string.IsNullOrWhiteSpace(turnId)
        )
        {
            return;
        }

        using var timeout = new CancellationTokenSource(
            UserSessionWorkerInterruptTimeout);
        try
        {
            // The timeout is passed to the call and also applied through WaitAsync, so the wait
            // ends even if the runtime ignores the token.
            await runtime.InterruptTurnAsync(
                new AgentTurnInterruptRequest(threadId, turnId),
                timeout.Token)
                .WaitAsync(timeout.Token)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (
            ex is not OperationCanceledException || timeout.IsCancellationRequested)
        {
            Trace.TraceWarning(
                $"[user-session] Worker interrupt failed during stop: {ex.Message}");
        }
    }

    /// <summary>
    /// ユーザーセッション停止時に音声キャプチャーを停止し、音声入力の抑止を必ず解除する。
    /// </summary>
    private async Task StopVoiceCaptureForUserSessionStopAsync()
    {
        // Does not take _microphoneDeviceGate.
        try
        {
            await StopVoiceCaptureCoreAsync(
                CancellationToken.None,
                acquireMicrophoneDeviceGate: false).ConfigureAwait(false);
        }
        finally
        {
            // Runs even when the stop throws; the exception still propagates.
            ForceEndVoiceInputSuppression();
        }
    }

    private void StopAcceptingVoiceInputTasks(
        CancellationTokenSource sessionCancellation)
    {
        // Called from BeginUserSessionStopLocked while _userSessionLock is held. Intake closes
        // only when the voice task generation and the cancellation source both belong to the
        // current session.
        lock (_voiceInputTasksLock)
        {
            if (
                _voiceInputTaskGeneration == _userSessionGeneration
                && ReferenceEquals(_userSessionCancellation, sessionCancellation)
            )
            {
                _voiceInputTasksAccepting = false;
            }
        }
    }

    private async Task DrainVoiceInputTasksForSessionStopAsync()
    {
        // Bounded by UserSessionWorkerInterruptTimeout; a timeout is traced, not thrown.
        using var timeout = new CancellationTokenSource(
            UserSessionWorkerInterruptTimeout);
        try
        {
            await DrainVoiceInputTasksAsync().WaitAsync(timeout.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            Trace.TraceWarning(
                "[user-session] Timed out while waiting for voice input work to stop.");
        }
    }

    private async Task DrainVoiceInputTasksAsync()
    {
        // Ends only when _voiceInputTasks is empty. The list is copied under the lock and awaited
        // outside it.
        while (true)
        {
            Task[] tasks;
            lock (_voiceInputTasksLock)
            {
                if (_voiceInputTasks.Count == 0)
                {
                    break;
                }

                tasks = _voiceInputTasks.ToArray();
            }

            try
            {
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch
            {
                // 個々の送達経路でログに記録済み。
            }
        }
    }

    /// <summary>
    /// The counter is raised for the whole call and lowered in the outer finally. Cancellation is
    /// checked after the optional gate wait and before any state changes.
    /// </summary>
    private async Task StopVoiceCaptureCoreAsync(
        CancellationToken cancellationToken,
        bool acquireMicrophoneDeviceGate = true,
        PushToTalkVoiceTurn? pendingPushToTalkTurnToPreserve = null,
        VoiceCaptureSessionId? captureSessionId = null,
        bool emitSnapshot = false)
    {
        Interlocked.Increment(ref _voiceCaptureStopInProgress);
        var gateEntered = false;
        try
        {
            if (acquireMicrophoneDeviceGate)
            {
                await _microphoneDeviceGate
                    .WaitAsync(cancellationToken).ConfigureAwait(false);
                gateEntered = true;
            }

            cancellationToken.ThrowIfCancellationRequested();

            var activePushToTalkTurn = GetActivePushToTalkTurn();
            // Example: with no explicit id and an active push-to-talk turn, that turn's capture
            // session is stopped; with neither, the conversation capture session is stopped.
            var stopCaptureSessionId = captureSessionId
                ?? activePushToTalkTurn?.CaptureSessionId
                ?? _conversationCaptureSessionId;

            ClearContinuousVoiceSpeechPendingBubble();
            CancelActivePushToTalkTurn(pendingPushToTalkTurnToPreserve);
            // Raised so capture callbacks from before this stop can recognize they are stale.
            Interlocked.Increment(ref _voiceCaptureGeneration);

            _conversationCaptureSessionId = null;
            try
            {
                if (stopCaptureSessionId is { } sessionId)
                {
                    // 停止要求はキャンセルせず、録音を破棄して停止させる。
                    await _voiceCaptureService.StopAsync(
                        sessionId,
                        VoiceCaptureStopMode.Discard,
                        CancellationToken.None).ConfigureAwait(false);
                }
            }
            finally
            {
                // Runs even if the service stop throws, so the lease is released and the flags
                // read as stopped.
                ReleaseMicrophoneCaptureLease();
                SetVoiceCaptureStoppedState();
            }

            if (emitSnapshot)
            {
                EmitSnapshot();
            }
        }
        finally
        {
            if (gateEntered)
            {
                _microphoneDeviceGate.Release();
            }
            Interlocked.Decrement(ref _voiceCaptureStopInProgress);
        }
    }

    private void SetVoiceCaptureStoppedState()
    {
        _voiceCaptureEnabled = false;
        _isVoiceListening = false;
        _voiceInputLevel = 0;
        _voiceStatus = "停止";
    }

    private void ReleaseMicrophoneCaptureLease()
    {
        // Nulled after Dispose, so a repeated call is a no-op.
        _microphoneCaptureLease?.Dispose();
        _microphoneCaptureLease = null;
    }

    private void CancelCharacterTurnForUserSessionStop()
    {
        // The source is read under the lock but cancelled outside it, and a source already
        // disposed by the turn code is tolerated.
        CancellationTokenSource? turnCancellation;
        lock (_characterTurnCancellationLock)
        {
            turnCancellation = _characterTurnCancellation;
        }

        try
        {
            turnCancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // 既に応答処理側で破棄済み。
        }
    }
}
