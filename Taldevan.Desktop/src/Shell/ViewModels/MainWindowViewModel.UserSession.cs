/*
 * Handles the signed-in user's session lifecycle and the status and transcript helpers around it.
 * Starting and stopping a session both run under `_userSessionTransitionGate` and bump
 * `_userSessionTransitionGeneration`, so a failed start can tell whether a later transition has
 * replaced it. Every start or stop is registered as a marker task, so
 * `WaitForUserSessionTransitionsAsync` can wait for all of them. Auth-session-lost events are
 * chained onto `_authSessionLossTask` and handled one at a time, in the order they arrive.
 * Update-recovery discard and post-save cleanup share `_updateRecoveryGate`, and draft-owner
 * tracking is driven by `CharacterAuthoring` property changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using Taldevan.Desktop.Collections;
using Taldevan.Desktop.Features.Auth.Models;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Diagnostics.Models;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.Marketplace.Services;
using Taldevan.Desktop.Features.Marketplace.ViewModels;
using Taldevan.Desktop.Features.Onboarding.ViewModels;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

public partial class MainWindowViewModel
{
    private async Task DiscardUpdateRecoveryAsync()
    {
        // The gate is awaited before the try, so the finally only releases a gate that was
        // actually taken; a shutdown cancellation while waiting escapes to the caller rather than
        // becoming a status message.
        await _updateRecoveryGate.WaitAsync(_shutdown.Token).ConfigureAwait(false);
        try
        {
            CharacterRecoverySnapshot? candidate = _updateRecoveryCandidate;
            // The candidate must match the scope built from the current backend URI and signed-in
            // user id. With no candidate, no session, or a candidate saved for another account,
            // the method returns quietly and the finally still releases the gate.
            if (candidate is null ||
                _authSession?.User.Id is not { } userId ||
                candidate.Scope != CharacterRecoveryStore.ScopeKey(_auth.BackendBaseUri, userId))
            {
                return;
            }
            CharacterEditorDraftView? draft = CharacterAuthoring.Draft;
            // Discarding is refused while the open draft is the one being recovered, matched
            // either by create-operation id or by character id. The throw is caught below and
            // shown as the recovery status, so the store is never touched in that case.
            if ((draft?.CreateOperationId is { } draftOperation &&
                 draftOperation == candidate.Draft.CreateOperationId) ||
                (draft?.CharacterId is not null && draft.CharacterId == candidate.Draft.CharacterId))
            {
                throw new InvalidOperationException(
                    "復元中の編集内容を閉じてから一時保存を破棄してください。");
            }

            await _updateRecoveryStore.DiscardAsync(candidate.Scope, _shutdown.Token)
                .ConfigureAwait(false);
            // Re-runs the recovery check after the store change while still holding the gate, so
            // no post-save completion can change the store between the discard and the check.
            await CheckRecoveryDraftAsync().ConfigureAwait(false);
            await DispatchAsync(() =>
                Updates.RecoveryStatus = "一時保存を破棄しました。")
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            await DispatchAsync(() =>
                Updates.RecoveryStatus =
                "一時保存を破棄できませんでした: " + exception.Message)
                .ConfigureAwait(false);
        }
        finally
        {
            _updateRecoveryGate.Release();
        }
    }

    /// <summary>
    /// Does nothing while the main window is active. When there is no classic desktop lifetime or
    /// no main window, `window` is null and counts as inactive, so the notification still goes out;
    /// on Windows it then gets a null handle. Operating systems other than macOS and Windows get
    /// nothing. Interop failures are logged to diagnostics and never rethrown.
    /// </summary>
    private void NotifyUpdateInBackground(string title, string body)
    {
        Avalonia.Controls.Window? window =
            (Avalonia.Application.Current?.ApplicationLifetime as
                Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow;
        if (window?.IsActive == true)
        {
            return;
        }

        try
        {
            if (OperatingSystem.IsMacOS())
            {
                MacWindowInputInterop.RequestUserAttention();
                MacWindowInputInterop.DeliverUserNotification(title, body);
            }
            else if (OperatingSystem.IsWindows())
            {
                WindowsWindowInterop.RequestUserAttention(window?.TryGetPlatformHandle());
                WindowsWindowInterop.ShowTrayBalloon(
                    window?.TryGetPlatformHandle(),
                    title,
                    body);
            }
        }
        catch (Exception exception)
        {
            DiagnosticsBootstrap.CaptureHandledException(
                "desktop_update_notification",
                exception);
        }
    }

    /// <summary>
    /// Listens to `CharacterAuthoring.PropertyChanged` and is detached in
    /// `DisposeUpdateOrchestration`. Only changes to `Draft` matter. The user who owns an open
    /// draft is recorded, and the record is cleared when no draft is open. When the draft closes, a
    /// pending post-save cleanup runs if one was recorded; otherwise the recovery check simply runs
    /// again.
    /// </summary>
    private void TrackUpdateDraftOwner(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(CharacterAuthoringSession.Draft))
        {
            return;
        }

        _updateDraftUserId = CharacterAuthoring.HasDraft
            ? _authSession?.User.Id
            : null;
        if (!CharacterAuthoring.HasDraft &&
            _savedRecoveryCleanup is { } cleanup)
        {
            // The pending cleanup is cleared before its task starts, so a second `Draft`
            // notification cannot run the same cleanup twice.
            _savedRecoveryCleanup = null;
            // Fire-and-forget: the returned task is discarded, so this call relies on the method's
            // own catch blocks for all error handling.
            _ = CompleteUpdateRecoveryAfterSaveAsync(
                cleanup.CharacterId,
                cleanup.Scope,
                cleanup.OperationId);
        }
        else if (!CharacterAuthoring.HasDraft)
        {
            _ = CheckRecoveryDraftSafelyAsync();
        }
    }

    /// <summary>
    /// Wraps the recovery check for fire-and-forget callers. Cancellation caused by shutdown is
    /// swallowed silently. Any other exception, including a cancellation not tied to shutdown,
    /// becomes the recovery status text.
    /// </summary>
    private async Task CheckRecoveryDraftSafelyAsync()
    {
        try
        {
            await CheckRecoveryDraftAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            await DispatchAsync(() =>
                Updates.RecoveryStatus =
                "一時保存内容を読み込めませんでした: " + exception.Message)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Marks the saved character's recovery record complete under `_updateRecoveryGate`, then
    /// releases the gate before re-checking for recovery drafts. Failures go only to diagnostics,
    /// because the caller discards this task.
    /// </summary>
    private async Task CompleteUpdateRecoveryAfterSaveAsync(
        string characterId,
        string scope,
        Guid? operationId)
    {
        try
        {
            // The wait sits inside the outer try, so a shutdown cancellation during the wait is
            // caught by the filtered catch below instead of faulting a task nobody observes.
            await _updateRecoveryGate.WaitAsync(_shutdown.Token).ConfigureAwait(false);
            try
            {
                await _updateRecoveryStore.CompleteAsync(
                    scope,
                    characterId,
                    operationId,
                    _shutdown.Token).ConfigureAwait(false);
            }
            finally
            {
                _updateRecoveryGate.Release();
            }

            await CheckRecoveryDraftSafelyAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            DiagnosticsBootstrap.CaptureHandledException(
                "desktop_update_recovery_cleanup",
                exception);
        }
    }

    /// <summary>
    /// Detaches the two handlers that the update orchestration registered, so this view model stops
    /// reacting to compatibility and draft changes after disposal.
    /// </summary>
    private void DisposeUpdateOrchestration()
    {
        _updates.Context.Changed -= OnUpdateCompatibilityChanged;
        CharacterAuthoring.PropertyChanged -= TrackUpdateDraftOwner;
    }

    private void CancelLoginInProgress()
    {
        try
        {
            // The login may finish and dispose its source at the same moment, which is why
            // `ObjectDisposedException` is tolerated here.
            _loginCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The login has already completed and disposed the source; nothing to cancel.
        }
    }

    /// <summary>
    /// Both paths wait on the pending session-loss chain, because discarding the login session can
    /// itself raise a session-lost event. On failure, the warning is set only after that chain
    /// settles, so the loss handler's own status cannot follow it.
    /// </summary>
    private async Task CleanupCanceledLoginAsync(AuthLoginResult loginResult)
    {
        try
        {
            // The session epoch prevents an old login from wiping a newer, valid session.
            await _auth
                .DiscardLoginSessionIfCurrentAsync(loginResult.SessionEpoch)
                .ConfigureAwait(false);
            await GetPendingAuthSessionLossTask().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            DiagnosticsBootstrap.CaptureHandledException(
                "desktop_canceled_login_cleanup",
                exception);
            await GetPendingAuthSessionLossTask().ConfigureAwait(false);
            SetStatus(
                "中断したログインの認証情報を削除できませんでした: "
                + exception.Message,
                NotificationType.Warning);
        }
    }

    /// <summary>
    /// Every loss first cancels an in-progress login, even after disposal. An explicit logout is
    /// ignored while a stop with `clearCredentials` is running, because that stop resets the UI
    /// itself. The disposed flag is checked again inside the lock so no new work is chained once
    /// disposal is seen.
    /// </summary>
    private void OnAuthSessionLost(object? sender, AuthSessionLostEventArgs eventArgs)
    {
        CancelLoginInProgress();
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        if (eventArgs.Reason == AuthSessionLossReason.ExplicitLogout &&
            Volatile.Read(ref _suppressExplicitAuthSessionLost) != 0)
        {
            // An explicit logout already owns this transition and resets the UI itself.
            return;
        }

        lock (_authSessionLossTaskSync)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            // Each new loss awaits the previous one. Example: losses A then B arrive; B's task
            // waits for A to finish, logs A's fault if it had one, then handles B.
            _authSessionLossTask = ContinueAuthSessionLossAsync(
                _authSessionLossTask,
                eventArgs);
        }
    }

    private async Task ContinueAuthSessionLossAsync(
        Task previousTask,
        AuthSessionLostEventArgs eventArgs)
    {
        try
        {
            // A fault in earlier handling is logged and never propagated, so one failure cannot
            // stop later losses from being handled.
            await previousTask.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            DiagnosticsBootstrap.CaptureHandledException(
                "desktop_previous_auth_session_lost",
                exception);
        }

        await HandleAuthSessionLostAsync(eventArgs).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the tail of the chain under the same lock that appends to it, so the caller sees the
    /// newest chained handler.
    /// </summary>
    private Task GetPendingAuthSessionLossTask()
    {
        lock (_authSessionLossTaskSync)
        {
            return _authSessionLossTask;
        }
    }

    /// <summary>
    /// Credentials are not cleared here, since the auth service has already lost the session. The
    /// expiry warning is set only for the two refresh-related reasons; other reasons leave whatever
    /// status the stop produced.
    /// </summary>
    private async Task HandleAuthSessionLostAsync(AuthSessionLostEventArgs eventArgs)
    {
        try
        {
            await StopAuthenticatedUserSessionAsync(
                    ToUserSessionStopReason(eventArgs.Reason),
                    clearCredentials: false)
                .ConfigureAwait(false);
            if (eventArgs.Reason is
                    AuthSessionLossReason.MissingRefreshToken or
                    AuthSessionLossReason.RefreshRejected)
            {
                SetStatus(
                    "ログインセッションの有効期限が切れました。"
                    + "もう一度ログインしてください。",
                    NotificationType.Warning);
            }
        }
        catch (Exception exception)
        {
            DiagnosticsBootstrap.CaptureHandledException(
                "desktop_auth_session_lost",
                exception);
            SetStatus(
                "ログインセッションの停止に失敗しました: " + exception.Message,
                NotificationType.Error);
        }
    }

    /// <summary>
    /// Registered with `allowDuringDispose: false`: once disposed, the non-generic tracker returns
    /// a completed task and the start never runs.
    /// </summary>
    private Task StartAuthenticatedUserSessionAsync(CancellationToken cancellationToken)
    {
        return TrackUserSessionTransitionAsync(
            () => StartAuthenticatedUserSessionCoreAsync(cancellationToken),
            allowDuringDispose: false);
    }

    private async Task StartAuthenticatedUserSessionCoreAsync(
        CancellationToken cancellationToken)
    {
        // The gate is waited on with the caller's token, so a start can be cancelled before it
        // takes the gate. The early return for a missing auth session leaves generation and
        // snapshot state untouched.
        await _userSessionTransitionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        long agentUserSessionGeneration;
        long transitionGeneration;
        Task agentStartTask;
        try
        {
            if (_authSession is null)
            {
                return;
            }

            // A running VAD test must be ended before any new session starts.
            await StopVadTestOrThrowAsync(cancellationToken).ConfigureAwait(false);

            // The generation is bumped only after the VAD test stop succeeds, so a failed VAD stop
            // leaves the generation as it was.
            _userSessionTransitionGeneration++;
            transitionGeneration = _userSessionTransitionGeneration;
            // Snapshot acceptance is switched off while the expected agent generation is replaced
            // and switched back on only after it holds the new value.
            Interlocked.Exchange(ref _acceptAgentSnapshots, 0);
            // Only the call is made under the gate. Its task is awaited after release, so a logout
            // can take the gate while the agent is still starting.
            agentStartTask = _agent.StartUserSessionAsync(cancellationToken);
            agentUserSessionGeneration = _agent.UserSessionGeneration;
            Volatile.Write(
                ref _expectedAgentUserSessionGeneration,
                agentUserSessionGeneration);
            Interlocked.Exchange(ref _acceptAgentSnapshots, 1);
        }
        finally
        {
            _userSessionTransitionGate.Release();
        }

        try
        {
            await agentStartTask.ConfigureAwait(false);
            // The snapshot is published for the generation captured at start time, not whatever
            // generation the agent holds now.
            _agent.PublishUserSessionSnapshot(agentUserSessionGeneration);
        }
        catch
        {
            // Roll back only if a newer logout/start transition has not already
            // replaced this in-flight startup sequence.
            await _userSessionTransitionGate
                .WaitAsync(CancellationToken.None)
                .ConfigureAwait(false);
            try
            {
                // Example: this start bumps the generation to 5. A logout while the agent is
                // starting bumps it to 6. When this start then fails, it sees 6 ≠ 5 and leaves the
                // logout's UI state alone.
                if (_userSessionTransitionGeneration == transitionGeneration)
                {
                    Interlocked.Exchange(ref _acceptAgentSnapshots, 0);
                    await DispatchAsync(ResetUserSessionUi).ConfigureAwait(false);
                }
            }
            finally
            {
                _userSessionTransitionGate.Release();
            }

            // The original failure is rethrown after any rollback, so the caller still sees why
            // the start failed.
            throw;
        }
    }

    /// <summary>
    /// Allowed during disposal, so teardown can still run. With `allowDuringDispose: true` the
    /// generic tracker always gets a marker, so this call never throws `ObjectDisposedException`.
    /// </summary>
    private Task<bool> StopAuthenticatedUserSessionAsync(
        UserSessionStopReason reason,
        bool clearCredentials)
    {
        return TrackUserSessionTransitionAsync(
            () => StopAuthenticatedUserSessionCoreAsync(reason, clearCredentials),
            allowDuringDispose: true);
    }

    private async Task<bool> StopAuthenticatedUserSessionCoreAsync(
        UserSessionStopReason reason,
        bool clearCredentials)
    {
        // The gate is waited on with `CancellationToken.None`, so a stop cannot be cancelled.
        // Every teardown failure is collected in `failures` by the local `BestEffortStopAsync`
        // rather than thrown.
        await _userSessionTransitionGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        var failures = new List<Exception>();
        try
        {
            // Bumping the generation makes any in-flight start skip its rollback. Snapshot
            // acceptance is turned off and stays off until the next start.
            _userSessionTransitionGeneration++;
            Interlocked.Exchange(ref _acceptAgentSnapshots, 0);
            Task agentStopTask;
            try
            {
                // Start the agent stop first so it cannot sit behind a local stall.
                agentStopTask = _agent.StopUserSessionAsync(
                    reason,
                    CancellationToken.None);
            }
            catch (Exception exception)
            {
                // A synchronous throw is wrapped in a faulted task, so it is reported at the
                // agent-session step like any other failure.
                agentStopTask = Task.FromException(exception);
            }

            // The agent stop, both preview stops and the VAD stop all start before the first
            // await, so they run at the same time. The await order below only fixes the order in
            // which failures are recorded and in which the later UI steps run.
            Task editorPreviewStopTask =
                StartStopTaskSafely(CharacterEditor.StopCharacterEditorPreviewAsync);
            Task wizardPreviewStopTask =
                StartStopTaskSafely(CharacterWizard.StopCharacterWizardPreviewAsync);
            Task vadTestStopTask = StopVadTestOrThrowAsync(CancellationToken.None);

            await BestEffortStopAsync("vad-test", () => vadTestStopTask)
                .ConfigureAwait(false);
            await BestEffortStopAsync(
                    "character-editor-preview",
                    () => editorPreviewStopTask)
                .ConfigureAwait(false);
            await BestEffortStopAsync(
                    "character-wizard-preview",
                    () => wizardPreviewStopTask)
                .ConfigureAwait(false);
            // The UI is reset before character windows are closed and display state is cleared
            // with `closeWindows: true`. Each step is best-effort, so a failed step does not skip
            // the ones after it.
            await BestEffortStopAsync("session-ui-reset", () =>
                    DispatchAsync(() =>
                    {
                        IsChatOverlayVisible = false;
                        ResetUserSessionUi();
                    }))
                .ConfigureAwait(false);
            await BestEffortStopAsync("character-windows-close", () =>
                    DispatchAsync(() => CharacterWindowsCloseRequested?.Invoke()))
                .ConfigureAwait(false);
            await BestEffortStopAsync(
                    "character-display",
                    () => ClearCharacterDisplayStateAsync(
                        closeWindows: true,
                        "logout"))
                .ConfigureAwait(false);
            // The agent stop is awaited last among the stops because it has been running alongside
            // all of the local teardown.
            await BestEffortStopAsync("agent-session", () => agentStopTask)
                .ConfigureAwait(false);

            // Report pending display analytics while the account token is still valid.
            await BestEffortStopAsync(
                    "character-display-analytics",
                    FlushCharacterDisplayAnalyticsBeforeLogoutAsync)
                .ConfigureAwait(false);
        }
        finally
        {
            // Local credentials are removed after remote reporting so that
            // reporting can still use the current token.
            if (clearCredentials)
            {
                // A counter rather than a flag. While it is positive, `OnAuthSessionLost` ignores
                // `ExplicitLogout`. The decrement sits in a finally, so the counter stays balanced
                // whatever the logout does.
                Interlocked.Increment(ref _suppressExplicitAuthSessionLost);
                try
                {
                    await BestEffortStopAsync("auth-credentials", () => _auth.LogoutAsync())
                        .ConfigureAwait(false);
                }
                finally
                {
                    Interlocked.Decrement(ref _suppressExplicitAuthSessionLost);
                }
            }

            // The explicit logout's own session-lost event is suppressed above, so the auth UI is
            // reset here on both paths.
            await BestEffortStopAsync("auth-ui", () =>
                    DispatchAsync(() => ApplyAuthSession(null, true)))
                .ConfigureAwait(false);

            // Released only after credentials and auth UI are handled, so a start waiting on the
            // gate sees the fully signed-out state.
            _userSessionTransitionGate.Release();
        }

        // Only the first recorded failure is shown; every failure was already logged separately.
        // Example: if both preview stops fail, the count is 2, the status shows the editor
        // preview's message because it was awaited first, and the result is false.
        if (failures.Count > 0)
        {
            SetStatus(
                "ログアウトしましたが、一部の停止処理に失敗しました: "
                + failures[0].Message,
                NotificationType.Warning);
            return false;
        }

        return true;

        // Runs one teardown step and records its failure instead of throwing. The boundary name is
        // appended to the diagnostics key so each step's failures can be told apart.
        async Task BestEffortStopAsync(string boundary, Func<Task> stopAsync)
        {
            try
            {
                await stopAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                failures.Add(exception);
                DiagnosticsBootstrap.CaptureHandledException(
                    "desktop_signout_teardown_failure_" + boundary,
                    exception);
            }
        }
    }

    /// <summary>
    /// A `false` result from the stop is turned into an exception, which aborts a start but counts
    /// only as a recorded failure during a stop. If the VAD settings screen is showing, the test
    /// screen is re-entered after stopping.
    /// </summary>
    private async Task StopVadTestOrThrowAsync(CancellationToken cancellationToken)
    {
        if (!await VadSettings.Test
            .StopAndDiscardAsync(cancellationToken)
            .ConfigureAwait(false))
        {
            throw new InvalidOperationException("VADテストの停止に失敗しました。");
        }

        if (IsVadSettingsScreen)
        {
            await VadSettings.Test
                .EnterScreenAsync(cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Both callers run this through `DispatchAsync`, so it runs on the UI thread. It clears
    /// per-account chat, marketplace, transcript, character and voice state back to signed-out
    /// values.
    /// </summary>
    private void ResetUserSessionUi()
    {
        _chatPresentationRequests.Invalidate();
        // A subsequent account must be able to reopen its own first-run guidance.
        Onboarding.CloseForSessionStop();
        ConversationChat.ResetForUserSessionStop();
        WorkChat.ResetForUserSessionStop();
        Marketplace.ResetForUserSessionStop();
        Transcript.Clear();
        // Raised after the transcript is cleared, so bindings re-read the copy availability
        // against the emptied transcript.
        OnPropertyChanged(nameof(HasCopyableTranscript));
        CharactersHome.ApplyCharacters(Array.Empty<CharacterSummaryView>());
        CharactersHome.SetSelectedCharacter(null);
        CharactersHome.SetRunningCharacterId(null);
        AgentStatusText = "未ログイン";
        VoiceStatusText = "停止";
        IsVoiceListening = false;
        IsVoiceCaptureBusy = false;
        IsVoiceSpeaking = false;
        IsVoiceInterruptAvailable = false;
        VoiceInputLevel = 0;
        VoiceInputMeterValue = 0;
        VoiceInputLevelText = "入力 0%";
        IsChatOverlayVisible = false;
        CanSkipConversationHistory = true;
        IsWorkAssistantCharacter = false;
        _workerResultPresentationTracker.Reset();
        _workerAttentionCoordinator.Reset();
        // Recomputed after all voice flags are reset, so the mic button reflects the signed-out
        // state.
        UpdateMicButtonState();
    }

    /// <summary>
    /// The two refresh failures map to `AuthenticationExpired`; any other reason, including future
    /// ones, maps to `Logout`.
    /// </summary>
    private static UserSessionStopReason ToUserSessionStopReason(
        AuthSessionLossReason reason)
    {
        return reason is AuthSessionLossReason.MissingRefreshToken
            or AuthSessionLossReason.RefreshRejected
                ? UserSessionStopReason.AuthenticationExpired
                : UserSessionStopReason.Logout;
    }

    /// <summary>
    /// With no marker (disposed and not allowed), the transition is skipped and a completed task is
    /// returned, since there is no result to provide.
    /// </summary>
    private Task TrackUserSessionTransitionAsync(
        Func<Task> transition,
        bool allowDuringDispose = true)
    {
        TaskCompletionSource? marker = RegisterUserSessionTransition(
            allowDuringDispose);
        if (marker is null)
        {
            return Task.CompletedTask;
        }

        return RunTrackedUserSessionTransitionAsync(marker, transition);
    }

    /// <summary>
    /// Unlike the non-generic overload, there is no result to return without running the
    /// transition, so a missing marker throws `ObjectDisposedException`.
    /// </summary>
    private Task<T> TrackUserSessionTransitionAsync<T>(
        Func<Task<T>> transition,
        bool allowDuringDispose = true)
    {
        TaskCompletionSource? marker = RegisterUserSessionTransition(
            allowDuringDispose);
        if (marker is null)
        {
            throw new ObjectDisposedException(nameof(MainWindowViewModel));
        }

        return RunTrackedUserSessionTransitionAsync(marker, transition);
    }

    /// <summary>
    /// Registers the transition before its first await.
    /// </summary>
    private TaskCompletionSource? RegisterUserSessionTransition(bool allowDuringDispose)
    {
        // Registered before the transition starts, so a waiter that copies the set afterwards
        // already sees it. Asynchronous continuations keep waiters from running inline inside
        // `TrySetResult`.
        var marker = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_userSessionTransitionTaskSync)
        {
            if (!allowDuringDispose && Volatile.Read(ref _disposed) != 0)
            {
                return null;
            }

            // The marker is tracked, not the transition itself. Markers always complete
            // successfully, so `Task.WhenAll` in the wait never throws because a transition
            // failed.
            _userSessionTransitionTasks.Add(marker.Task);
        }

        return marker;
    }

    private async Task RunTrackedUserSessionTransitionAsync(
        TaskCompletionSource marker,
        Func<Task> transition)
    {
        try
        {
            await transition().ConfigureAwait(false);
        }
        finally
        {
            // The finally completes and removes the marker even when the transition throws, so
            // waiters cannot hang on a failed transition.
            CompleteUserSessionTransition(marker);
        }
    }

    private async Task<T> RunTrackedUserSessionTransitionAsync<T>(
        TaskCompletionSource marker,
        Func<Task<T>> transition)
    {
        try
        {
            return await transition().ConfigureAwait(false);
        }
        finally
        {
            CompleteUserSessionTransition(marker);
        }
    }

    private void CompleteUserSessionTransition(TaskCompletionSource marker)
    {
        // The marker is completed before it is removed, so a waiter holding the earlier array
        // still sees it finish.
        marker.TrySetResult();
        lock (_userSessionTransitionTaskSync)
        {
            _userSessionTransitionTasks.Remove(marker.Task);
        }
    }

    /// <summary>
    /// Loops because new transitions can register while waiting. Example: A is running and the copy
    /// is [A]; B registers; after A finishes the next copy is [B], then [], and the method returns.
    /// </summary>
    private async Task WaitForUserSessionTransitionsAsync()
    {
        while (true)
        {
            Task[] activeTransitions;
            lock (_userSessionTransitionTaskSync)
            {
                activeTransitions = _userSessionTransitionTasks.ToArray();
            }

            if (activeTransitions.Length == 0)
            {
                return;
            }

            await Task.WhenAll(activeTransitions).ConfigureAwait(false);
        }
    }

    private void SetStatus(string message)
    {
        // The notification type is inferred from the message text by `ResolveStatusType`.
        SetStatus(message, ResolveStatusType(message));
    }

    private void SetStatus(string message, NotificationType type)
    {
        Dispatch(() => ApplyStatus(message, type));
    }

    private void RequestUserAlert(
        string title,
        string message,
        NotificationType statusType = NotificationType.Error)
    {
        // The status is applied before alert handlers run, inside the same dispatched action, so
        // handlers see the updated status.
        Dispatch(() =>
        {
            ApplyStatus(message, statusType);
            UserAlertRequested?.Invoke(new UserAlertView(title, message));
        });
    }

    private void ApplyStatus(string message, NotificationType type)
    {
        StatusMessage = message;
        StatusType = type;
    }

    public void NotifyVoiceInputError(string message)
    {
        SetStatus(message, NotificationType.Error);
    }

    public void NotifyTranscriptCopySucceeded()
    {
        SetStatus("会話履歴をクリップボードにコピーしました。", NotificationType.Success);
    }

    public void NotifyTranscriptCopyUnavailable()
    {
        SetStatus("コピーできる会話履歴がありません。", NotificationType.Warning);
    }

    public void NotifyTranscriptCopyFailed(string message)
    {
        SetStatus("会話履歴コピーに失敗しました: " + message, NotificationType.Error);
    }

    public string BuildCopyableTranscriptText()
    {
        return FormatTranscriptForCopy(Transcript);
    }

    private void Dispatch(Action action)
    {
        _uiDispatcher.Dispatch(action);
    }

    private void NotifyCommandsCanExecuteChanged(Action action)
    {
        Dispatch(action);
    }

    private static void SyncCollection<T>(ObservableCollection<T> target, IReadOnlyCollection<T> source)
    {
        // An `IReadOnlyList` is passed straight through; any other collection is copied to an
        // array first.
        IncrementalCollectionSync.Apply(
            target,
            source is IReadOnlyList<T> readOnlyList ? readOnlyList : source.ToArray());
    }

    /// <summary>
    /// Removes `System` entries first, then sets `ErrorAfterUser` on each `Error` entry according
    /// to whether the entry just before it in the filtered list is a `User`. Example: [User,
    /// System, Error] becomes [User, Error] with the flag true. A `with` copy is made only when the
    /// flag changes, and the source is never modified.
    /// </summary>
    internal static IReadOnlyCollection<TranscriptEntry> FilterVisibleTranscript(
        IReadOnlyCollection<TranscriptEntry> source)
    {
        TranscriptEntry[] entries = source
            .Where(static entry => entry.Role != TranscriptRole.System)
            .ToArray();
        for (var index = 0; index < entries.Length; index++)
        {
            TranscriptEntry entry = entries[index];
            if (entry.Role != TranscriptRole.Error)
            {
                continue;
            }
            bool afterHumanUser = index > 0
                && entries[index - 1].Role == TranscriptRole.User;
            if (entry.ErrorAfterUser != afterHumanUser)
            {
                entries[index] = entry with { ErrorAfterUser = afterHumanUser };
            }
        }
        return entries;
    }

    /// <summary>
    /// Skips `System` entries and formats each remaining entry as "[local time] role", then a
    /// newline and the text with trailing whitespace trimmed. Blocks are separated by a blank line,
    /// so an empty source gives an empty string. The invariant culture keeps the timestamp format
    /// the same on every machine.
    /// </summary>
    public static string FormatTranscriptForCopy(IEnumerable<TranscriptEntry> source)
    {
        string[] blocks = source
            .Where(entry => entry.Role != TranscriptRole.System)
            .Select(entry =>
            {
                string timestamp = entry.CreatedAt
                    .ToLocalTime()
                    .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                string role = FormatTranscriptRole(entry.Role);
                return $"[{timestamp}] {role}{Environment.NewLine}{entry.Text.TrimEnd()}";
            })
            .ToArray();

        return string.Join(Environment.NewLine + Environment.NewLine, blocks);
    }

    private static string FormatTranscriptRole(TranscriptRole role)
    {
        // Any role not listed here falls back to the system label.
        return role switch
        {
            TranscriptRole.User => "ユーザー",
            TranscriptRole.Assistant => "アシスタント",
            TranscriptRole.Error => "エラー",
            _ => "システム",
        };
    }

    private void UpdateVoiceInputMeterText()
    {
        // The meter value is shown rounded to a whole percent, and only while listening; otherwise
        // the text reads 0%.
        VoiceInputLevelText = IsVoiceListening
            ? $"入力 {VoiceInputMeterValue:0}%"
            : "入力 0%";
    }

    private static double NormalizeInputLevelForMeter(double inputLevel)
    {
        // An input level of 0.12 counts as full scale. Example: 0.06 gives 0.5, shown as 50; 0.2
        // is clamped to 1, giving 100; a negative level gives 0.
        const double fullScaleLevel = 0.12;
        return Math.Clamp(inputLevel / fullScaleLevel, 0, 1) * 100;
    }

    /// <summary>
    /// A stop that throws before returning its task is turned into a faulted task, so the caller
    /// can start every stop first and collect the failures when awaiting them.
    /// </summary>
    private static Task StartStopTaskSafely(Func<Task> stop)
    {
        try
        {
            return stop();
        }
        catch (Exception ex)
        {
            return Task.FromException(ex);
        }
    }

    private Task DispatchAsync(Action action)
    {
        return _uiDispatcher.DispatchAsync(action);
    }

    private static NotificationType ResolveStatusType(string message)
    {
        // The groups are checked in order (error, then warning, then success), and the first match
        // wins, with all checks case-insensitive. Example: "queued transfer failed" matches
        // `failed` first and is an error. A message matching no word is `Information`.
        if (message.Contains("failed", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("error", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("rejected", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("invalid", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("not found", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("失敗", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("見つかりません", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("利用できません", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("未対応", StringComparison.OrdinalIgnoreCase))
        {
            return NotificationType.Error;
        }

        if (message.Contains("stopped", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("exited", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("中断", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("無効", StringComparison.OrdinalIgnoreCase))
        {
            return NotificationType.Warning;
        }

        if (message.Contains("registered", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("launched", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("listening", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("downloaded", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("queued", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("moved", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("loaded", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("playing", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("completed", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("transfer", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("キュー", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("追加しました", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("再生", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("ダウンロード済み", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("ありません", StringComparison.OrdinalIgnoreCase))
        {
            return NotificationType.Success;
        }

        return NotificationType.Information;
    }
}
