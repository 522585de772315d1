/*
 * These are the shell commands of the main window view model: opening the usage guide and profile
 * in the browser, stopping the character display, resetting display and lighting settings, logging
 * in and out, and disposing the shell. Closing the display takes the close gate and clears voice
 * capture, the display lifecycle, the analytics session and the marketplace leases. It then resets
 * view state on the dispatcher only if its closure is still current. A rollback path does the same
 * for a failed launch, re-checking the launch lease between steps. Display setting changes are
 * debounced by version counters and saved one at a time under a save gate. DisposeAsync runs once,
 * flushes pending saves and telemetry, cancels _shutdown, drains the display gates and then
 * disposes owned services in a fixed order.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Taldevan.Desktop.Features.Auth.Models;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.Characters.Library.ViewModels;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Wizard.ViewModels;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Diagnostics.Models;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.Display.Models;
using Taldevan.Desktop.Features.Display.Services;
using Taldevan.Desktop.Features.Marketplace.Models;
using Taldevan.Desktop.Features.Marketplace.Services;
using Taldevan.Desktop.Features.Marketplace.ViewModels;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Desktop.Features.Onboarding.Models;
using Taldevan.Desktop.Features.Onboarding.Services;
using Taldevan.Desktop.Features.Onboarding.ViewModels;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Updates.Models;
using Taldevan.Desktop.Features.Updates.ViewModels;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Voice.ViewModels;
using SoundFlow.Providers;
using SoundFlow.Structs;
using SoundFlow.Enums;
using Taldevan.Shared.BackendDesktop.Observability;
using LipSyncSharp;
using SileroVadSharp;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

public partial class MainWindowViewModel : IShellNavigator, IUserNotificationService, IVoicepacketAuthService, ICharacterPreviewHost, ICharacterStageService, ICharacterAuthoringCoordinator, IAuthoringInterruptionGuard, IAsyncDisposable
{
    [RelayCommand]
    private void OpenUsageGuide()
    {
        // A failure to launch the browser is reported in the status bar rather than thrown out of
        // the command.
        try
        {
            _browserLauncher.Open(UsageGuideUri);
            SetStatus("使い方ガイドをブラウザで開きました。", Avalonia.Controls.Notifications.NotificationType.Information);
        }
        catch (Exception ex)
        {
            SetStatus($"使い方ガイドをブラウザで開けませんでした: {ex.Message}", Avalonia.Controls.Notifications.NotificationType.Error);
        }
    }

    [RelayCommand]
    private async Task StopCharacterRendererAsync()
    {
        // The user-facing stop passes showStoppedStatus true, which adds the stopped message after
        // closing and changes the label used in the error text.
        await CloseCharacterDisplayCoreAsync(showStoppedStatus: true, "user_stopped").ConfigureAwait(false);
    }

    private async Task CloseCharacterDisplayAsync(string stopReason = "user_stopped")
    {
        // This internal close runs the same sequence without the stopped message, and the caller
        // picks the stop reason passed on to the analytics session (default "user_stopped").
        await CloseCharacterDisplayCoreAsync(showStoppedStatus: false, stopReason).ConfigureAwait(false);
    }

    private async Task CloseCharacterDisplayCoreAsync(
        bool showStoppedStatus,
        string stopReason)
    {
        try
        {
            // The close gate serializes closures so two closes cannot interleave their state
            // clearing; DisposeAsync later takes this gate itself, so no close runs during
            // teardown.
            await _desktopDisplayCloseGate.WaitAsync(_shutdown.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Once shutdown is requested the close is dropped silently, with no state clearing and
            // no status, and DisposeAsync prepares the display for exit on its own path.
            return;
        }

        try
        {
            // closeWindows true asks subscribers of CharacterWindowsCloseRequested to close the
            // windows, but only if the closure is still current.
            DesktopDisplayClosure closure = await ClearCharacterDisplayStateAsync(
                closeWindows: true,
                stopReason).ConfigureAwait(false);
            try
            {
                // Overlay visibility is set for this specific closure; cancellation is ignored,
                // other failures only produce a status message, and the stopped status below still
                // appears.
                await SetChatOverlayVisibleForClosureAsync(closure).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // The label depends on the caller: the stop command reports the chat view, and an
                // internal close reports the character view.
                string label = showStoppedStatus ? "チャット表示" : "キャラクター表示";
                SetStatus($"{label}を閉じられませんでした: {ex.Message}", Avalonia.Controls.Notifications.NotificationType.Error);
            }
            if (showStoppedStatus)
            {
                SetStatus("キャラクター表示を停止しました。");
            }
        }
        finally
        {
            // Released in finally so a failure while clearing state cannot leave later closes, and
            // DisposeAsync, blocked on this gate.
            _desktopDisplayCloseGate.Release();
        }
    }

    /// <summary>
    /// Teardown runs in this order: cancel pending presentation, stop voice capture, deactivate the
    /// lifecycle on the UI thread to get a closure token, end the analytics session, drop the
    /// marketplace leases, then reset view state. The returned closure lets callers act only on the
    /// closure they started.
    /// </summary>
    private async Task<DesktopDisplayClosure> ClearCharacterDisplayStateAsync(bool closeWindows, string stopReason)
    {
        CancelPendingCharacterDisplayPresentation();
        try
        {
            // A failure to stop the microphone is recorded and shown, but the rest of the teardown
            // still runs.
            await _agent.StopVoiceCaptureForCharacterDisplayStopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticsBootstrap.CaptureHandledException("character_display_voice_capture_stop", ex);
            SetStatus($"マイクを停止できませんでした: {ex.Message}", Avalonia.Controls.Notifications.NotificationType.Error);
        }
        DesktopDisplayClosure closure = default;
        // DeactivateDesktopDisplayLifecycle runs on the UI thread, and its result is captured into
        // the local through the lambda.
        await DispatchAsync(() => closure = DeactivateDesktopDisplayLifecycle()).ConfigureAwait(false);
        await StopCharacterDisplaySessionAsync(stopReason).ConfigureAwait(false);
        // Interlocked.Exchange takes each lease out of its field exactly once, so a rollback or
        // DisposeAsync exchanging the same field cannot dispose it a second time.
        Interlocked.Exchange(ref _activeMarketplaceVrmLease, null)?.Dispose();
        Interlocked.Exchange(ref _activeMarketplaceVoiceUsageLease, null)?.Dispose();
        await DispatchAsync(() =>
        {
            // If a newer display start has replaced this closure, the view state belongs to that
            // start and is left untouched.
            if (!IsCurrentDesktopDisplayClosure(closure))
            {
                return;
            }
            ActiveCharacterId = null;
            IsCharacterDisplayActive = false;
            IsChatOverlayVisible = false;
            CharactersHome.SetRunningCharacterId(null);
            if (closeWindows)
            {
                CharacterWindowsCloseRequested?.Invoke();
            }
        }).ConfigureAwait(false);
        return closure;
    }

    /// <summary>
    /// Undoes a launch that failed partway: it cancels presentation for that lease, disposes the
    /// marketplace leases, stops analytics with reason "window_closed", resets UI state and hides
    /// the chat overlay. Each step is wrapped, so a failure is recorded and the next step still
    /// runs.
    /// </summary>
    private async Task ClearRolledBackDesktopDisplayStateAsync(DesktopDisplayLaunchLease launch)
    {
        // Re-check between awaits so a replacement start is never touched by this rollback.
        if (!IsCurrentRolledBackDesktopDisplayLaunch(launch))
        {
            return;
        }

        try
        {
            CancelPendingCharacterDisplayPresentation(launch);
        }
        catch (Exception ex)
        {
            // Presentation cancellation is best effort; failures are still recorded.
            DiagnosticsBootstrap.CaptureHandledException("character_display_rollback_presentation", ex);
        }

        // Lease disposal is wrapped as a completed task so it goes through the same fault
        // recording as the async steps.
        await RunCharacterDisplayRollbackStepSafelyAsync(
            "marketplace-vrm-lease",
            () =>
            {
                Interlocked.Exchange(ref _activeMarketplaceVrmLease, null)?.Dispose();
                return Task.CompletedTask;
            }).ConfigureAwait(false);
        await RunCharacterDisplayRollbackStepSafelyAsync(
            "marketplace-voice-lease",
            () =>
            {
                Interlocked.Exchange(ref _activeMarketplaceVoiceUsageLease, null)?.Dispose();
                return Task.CompletedTask;
            }).ConfigureAwait(false);

        await RunCharacterDisplayRollbackStepSafelyAsync(
            "analytics",
            () => StopCharacterDisplaySessionAsync("window_closed")).ConfigureAwait(false);
        // The analytics stop was awaited, so another start may have taken over in the meantime;
        // the launch is checked again before any UI is touched.
        if (!IsCurrentRolledBackDesktopDisplayLaunch(launch))
        {
            return;
        }

        // UI properties are changed on the dispatcher, and each action inside re-checks the lease
        // once more.
        await RunCharacterDisplayRollbackStepSafelyAsync(
            "ui-dispatch",
            () => DispatchAsync(() => ClearRolledBackDesktopDisplayUiStateSafely(launch))).ConfigureAwait(false);
        if (!IsCurrentRolledBackDesktopDisplayLaunch(launch))
        {
            return;
        }
        // This is the last step, and the overlay is hidden only on behalf of this rolled-back
        // launch.
        await RunCharacterDisplayRollbackStepSafelyAsync(
            "chat-visibility",
            () => SetChatOverlayVisibleForRolledBackLaunchAsync(launch)).ConfigureAwait(false);
    }

    private void ClearRolledBackDesktopDisplayUiStateSafely(DesktopDisplayLaunchLease launch)
    {
        // Each action re-checks the launch and is isolated, so one failing action does not
        // prevent the remaining ones from running.
        RunCharacterDisplayRollbackUiActionSafely(
            launch,
            "active-character-id",
            () => ActiveCharacterId = null);
        RunCharacterDisplayRollbackUiActionSafely(
            launch,
            "display-active",
            () => IsCharacterDisplayActive = false);
        RunCharacterDisplayRollbackUiActionSafely(
            launch,
            "chat-overlay",
            () => IsChatOverlayVisible = false);
        RunCharacterDisplayRollbackUiActionSafely(
            launch,
            "running-character",
            () => CharactersHome.SetRunningCharacterId(null));
        // GetInvocationList takes a snapshot of the subscribers so each close handler can be run
        // and guarded on its own, unlike a multicast call that stops at the first exception.
        Delegate[]? closeDelegates = CharacterWindowsCloseRequested?.GetInvocationList();
        if (closeDelegates is null)
        {
            return;
        }
        // Invoke each subscriber separately so a failing window does not stop the others.
        for (int index = 0; index < closeDelegates.Length; index++)
        {
            // Only Action-typed delegates are invoked, and the index becomes part of the operation
            // name; for example, the third subscriber is recorded as "window-close-2".
            if (closeDelegates[index] is Action closeWindow)
            {
                RunCharacterDisplayRollbackUiActionSafely(
                    launch,
                    $"window-close-{index}",
                    closeWindow);
            }
        }
    }

    /// <summary>
    /// Runs one UI reset only while the launch is still the current rolled-back one, and records a
    /// failure under "character_display_rollback_ui_" plus the operation name instead of rethrowing
    /// it.
    /// </summary>
    private void RunCharacterDisplayRollbackUiActionSafely(
        DesktopDisplayLaunchLease launch,
        string operation,
        Action action)
    {
        if (!IsCurrentRolledBackDesktopDisplayLaunch(launch))
        {
            return;
        }
        try
        {
            action();
        }
        catch (Exception ex)
        {
            DiagnosticsBootstrap.CaptureHandledException(
                $"character_display_rollback_ui_{operation}",
                ex);
        }
    }

    /// <summary>
    /// Runs one rollback step and records a failure under "character_display_rollback_" plus the
    /// operation; for example, the analytics step is recorded as
    /// "character_display_rollback_analytics".
    /// </summary>
    private async Task RunCharacterDisplayRollbackStepSafelyAsync(
        string operation,
        Func<Task> step)
    {
        // Cancellation caused by shutdown is expected and is not reported.
        try
        {
            await step().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            DiagnosticsBootstrap.CaptureHandledException(
                $"character_display_rollback_{operation}",
                ex);
        }
    }

    [RelayCommand]
    private void ResetDisplaySettings()
    {
        ApplyDisplaySettings(DisplaySettingsState.Default);
        // The save starts at once, without the debounce; the returned task is not awaited, and
        // save failures are recorded inside PersistDisplaySettingsOnlyAsync.
        PersistAndQueueDisplaySettingsAsync();
    }

    [RelayCommand]
    private void ArmMoveWindow()
    {
        IsMoveWindowArmed = true;
        WindowInteractionText = "Move armed: drag the character window.";
        // The view flag and hint text are set first, then the desktop renderer target is queued to
        // enter move-armed mode.
        _renderer.QueueApplyWindowInteraction(
            CharacterRendererTarget.Desktop,
            WindowInteractionMode.MoveArmed,
            true);
    }

    [RelayCommand]
    private void SelectGlobalLightingPreset(string presetId)
    {
        ApplyGlobalLightingSettings(LightingSettings.FromPreset(presetId), true);
    }

    [RelayCommand]
    private Task ToggleLoginAsync()
    {
        // After disposal has begun the command does nothing, so no new login or logout starts
        // during teardown.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return Task.CompletedTask;
        }
        // The transition is tracked so the user-session-transitions step in DisposeAsync can wait
        // for it to finish.
        return TrackUserSessionTransitionAsync(ToggleLoginCoreAsync, false);
    }

    private async Task ToggleLoginCoreAsync()
    {
        // IsAuthActionEnabled is false while another login or logout is running, so a second click
        // returns here; it is switched off below and back on in finally.
        if (!IsAuthActionEnabled)
        {
            return;
        }

        // Logout needs both confirmations, and declining either one leaves the user signed in with
        // nothing changed.
        if (IsAuthenticated)
        {
            // Confirm interruption of voice packet creation first, then of character authoring.
            if (!await Voicepackets.Creation.ConfirmVoicepacketCreationInterruptionForLogoutAsync().ConfigureAwait(false))
            {
                return;
            }
            if (!await ConfirmAuthoringInterruptionAsync(AuthoringInterruptionKind.Logout).ConfigureAwait(false))
            {
                return;
            }
        }

        IsAccountMenuOpen = false;
        IsAuthActionEnabled = false;
        // Tells catch and finally whether login-only UI, the progress flag and the welcome notice,
        // must be reset; it stays false on the logout path.
        bool isLoginAttempt = false;
        CancellationTokenSource? loginCts = null;
        AuthLoginResult? loginResult = null;
        try
        {
            if (IsAuthenticated)
            {
                // Logout stops the session and clears stored credentials; the status is set only
                // when the stop reports success, and finally still re-enables the button.
                if (await StopAuthenticatedUserSessionAsync(
                        UserSessionStopReason.Logout,
                        clearCredentials: true).ConfigureAwait(false))
                {
                    SetStatus("ログアウトしました。", Avalonia.Controls.Notifications.NotificationType.Information);
                }
                return;
            }

            isLoginAttempt = true;
            // Linked to the shutdown token so both CancelLogin, through _loginCts, and app
            // shutdown abort the browser login.
            loginCts = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
            _loginCts = loginCts;
            await DispatchAsync(() =>
            {
                IsLoginInProgress = true;
                WelcomeNoticeText = string.Empty;
                AuthStatusText = "ブラウザでログイン中";
                AuthUserText = string.Empty;
                AuthDisplayName = "ログイン中...";
                AuthAvatarInitials = "?";
                AuthAvatarImageSource = null;
                AuthActionText = "ログイン中...";
            }).ConfigureAwait(false);
            SetStatus("ブラウザで Cognito ログインを開いています。", Avalonia.Controls.Notifications.NotificationType.Information);
            loginResult = await _auth.LoginAsync(loginCts.Token).ConfigureAwait(false);
            // Cancellation that arrives after LoginAsync has returned still throws here, so the
            // catch cleans up the session that was obtained.
            loginCts.Token.ThrowIfCancellationRequested();
            // Disposal that began while the browser was open is turned into a cancellation, so the
            // catch discards the new session.
            if (Volatile.Read(ref _disposed) != 0)
            {
                throw new OperationCanceledException(loginCts.Token);
            }
            AuthSession session = loginResult.Session;
            // Pending voice packet work of the previous user must be saved or stopped before
            // switching to session.User.Id; if that fails, the new session is cleaned up and the
            // login is abandoned.
            if (!await Voicepackets.Creation.PrepareForAuthenticatedUserChangeAsync(
                    session.User.Id,
                    loginCts.Token).ConfigureAwait(false))
            {
                await CleanupCanceledLoginAsync(loginResult).ConfigureAwait(false);
                loginResult = null;
                SetStatus(
                    "前のユーザーのボイス収録を安全に保存または停止できなかったため、ログインを中止しました。",
                    Avalonia.Controls.Notifications.NotificationType.Error);
                return;
            }
            await DispatchAsync(() => ApplyAuthSession(session, true)).ConfigureAwait(false);
            // Abandon completion if the session changed while the agent was starting.
            await StartAgentAsync(loginCts.Token).ConfigureAwait(false);
            loginCts.Token.ThrowIfCancellationRequested();
            // If another login, logout or session loss replaced the session while the agent was
            // starting, this attempt ends quietly, without crash-report queuing or the success
            // message.
            if (!ReferenceEquals(_authSession, session)
                || !IsAuthenticated
                || _agent.UserSessionState != UserSessionState.Active)
            {
                return;
            }
            // Pending crash reports are queued only once the user session is active.
            await EnqueuePendingCrashReportsSafelyAsync(loginCts.Token).ConfigureAwait(false);
            loginCts.Token.ThrowIfCancellationRequested();
            SetStatus("ログインしました。", Avalonia.Controls.Notifications.NotificationType.Success);
        }
        catch (OperationCanceledException)
        {
            // A session obtained before cancellation is cleaned up; without one, nothing was
            // signed in, and the view only needs to return to the signed-out state.
            if (loginResult is not null)
            {
                await CleanupCanceledLoginAsync(loginResult).ConfigureAwait(false);
            }
            // Cancelled before the browser came back, nothing tears the session down, so the
            // signed-out view replaces "ログイン中..." here.
            else if (!IsAuthenticated)
            {
                await DispatchAsync(() => ApplyAuthSession(null)).ConfigureAwait(false);
            }
            // The warning appears only for a user cancellation; a cancellation caused by shutdown
            // stays silent.
            if (loginCts?.IsCancellationRequested == true && !_shutdown.IsCancellationRequested)
            {
                SetStatus("ログインを中断しました。", Avalonia.Controls.Notifications.NotificationType.Warning);
            }
        }
        catch (Exception ex)
        {
            // Other failures show the error in the account area; the action text follows the real
            // auth state, so a failed logout still offers logout.
            await DispatchAsync(() =>
            {
                AuthStatusText = "ログイン失敗";
                AuthUserText = ex.Message;
                AuthDisplayName = "ログイン失敗";
                AuthAvatarInitials = "?";
                AuthAvatarImageSource = null;
                AuthActionText = IsAuthenticated ? "ログアウト" : "ログイン";
                if (isLoginAttempt)
                {
                    WelcomeNoticeText = "ログインに失敗しました。もう一度お試しください";
                }
            }).ConfigureAwait(false);
            SetStatus($"ログインに失敗しました: {ex.Message}", Avalonia.Controls.Notifications.NotificationType.Error);
        }
        finally
        {
            // Runs for every path inside the try, the logout path and early returns included, so
            // the auth button is re-enabled and its text matches the final auth state.
            await DispatchAsync(() =>
            {
                IsAuthActionEnabled = true;
                if (isLoginAttempt)
                {
                    IsLoginInProgress = false;
                }
                AuthActionText = IsAuthenticated ? "ログアウト" : "ログイン";
            }).ConfigureAwait(false);
            // The field is cleared only if it still holds this attempt's source, so a newer
            // attempt's source is not dropped.
            if (ReferenceEquals(_loginCts, loginCts))
            {
                _loginCts = null;
            }
            // Disposed only after the shared field no longer points at it.
            loginCts?.Dispose();
        }
    }

    [RelayCommand]
    private void OpenProfile()
    {
        // Does nothing while signed out or while a login or logout is in progress.
        if (!IsAuthenticated || !IsAuthActionEnabled)
        {
            return;
        }

        try
        {
            _auth.OpenProfileEditor();
            SetStatus("プロフィール編集をブラウザで開きました。", Avalonia.Controls.Notifications.NotificationType.Information);
        }
        catch (Exception ex)
        {
            SetStatus($"プロフィール画面をブラウザで開けませんでした: {ex.Message}", Avalonia.Controls.Notifications.NotificationType.Error);
        }
    }

    [RelayCommand]
    private void CancelLogin() { CancelLoginInProgress(); }

    public async ValueTask DisposeAsync()
    {
        // The exchange lets disposal run once: later calls return at once, and other methods
        // detect disposal through Volatile.Read of _disposed.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        SetNativeWindowLandingPresentationReceiptEnabled(false);
        try { _stableConvergenceRelayLifetime?.Dispose(); }
        catch (Exception ex) { DiagnosticsBootstrap.CaptureHandledException("desktop_dispose_stable_convergence_relay", ex); }
        // Agent snapshots are refused, and the session-loss and snapshot handlers detached, before
        // anything is awaited, so no new agent or auth state arrives during teardown.
        Interlocked.Exchange(ref _acceptAgentSnapshots, 0);
        _chatPresentationRequests.Invalidate();
        _auth.SessionLost -= OnAuthSessionLost;
        _agent.SnapshotChanged -= ApplyAgentSnapshot;
        // A running browser login is cancelled before the user-session-transitions step waits for
        // the tracked transitions.
        CancelLoginInProgress();
        await DisposeStep("vad-test-stop", async () =>
        {
            await VadSettings.Test.PrepareToLeaveScreenAsync(CancellationToken.None).ConfigureAwait(false);
        }).ConfigureAwait(false);
        // Pending session-loss handling and login or logout transitions are awaited before the
        // character display is prepared for exit.
        await DisposeStep(
            "pending-auth-session-loss",
            GetPendingAuthSessionLossTask).ConfigureAwait(false);
        await DisposeStep(
            "user-session-transitions",
            WaitForUserSessionTransitionsAsync).ConfigureAwait(false);
        await DisposeStep(
            "character-display-exit",
            PrepareCharacterDisplayForAppExitAsync).ConfigureAwait(false);
        // Screen and display analytics are completed before the telemetry scheduler is stopped and
        // flushed below.
        CompleteScreenAnalyticsForAppExit();
        DisposeCharacterDisplayAnalytics();
        // Handlers are detached before the services are disposed, so late events from the
        // renderer, updates or child view models cannot call back into a disposing view model.
        _renderer.WindowMoved -= OnCharacterWindowMoved;
        _renderer.RendererDomDragStateChanged -= OnRendererDomDragStateChanged;
        _renderer.CharacterDisplayScaleRequested -= OnCharacterDisplayScaleRequested;
        _renderer.TransportResetStarted -= OnRendererTransportResetStarted;
        _motionSourceActivation.Activated -= OnRendererMotionSourceActivated;
        _modelContextHost.TerminalObserved -= OnModelContextTerminalObserved;
        _renderer.WindowInteractionStateChanged -= SetWindowInteractionState;
        _renderer.VrmLoadStateChanged -= OnVrmLoadStateChanged;
        _updates.StatusChanged -= SetStatus;
        _renderer.StatusChanged -= SetStatus;
        DisposeActualThemeVariantTracking();
        _entitlements.PremiumActivated -= OnPremiumActivated;
        CharacterAuthoring.PropertyChanged -= OnCharacterAuthoringSessionPropertyChanged;
        CharactersHome.PropertyChanged -= OnCharacterDialogBlurRelevantPropertyChanged;
        CharacterEditor.PropertyChanged -= OnCharacterDialogBlurRelevantPropertyChanged;
        WorkChat.PropertyChanged -= OnCharacterDialogBlurRelevantPropertyChanged;
        PushToTalk.PropertyChanged -= OnCharacterDialogBlurRelevantPropertyChanged;
        CharacterWizard.CharacterSaved -= OnCharacterEditorSaved;
        CharacterEditor.CharacterSaved -= OnCharacterEditorSaved;
        CharacterEditor.ExplicitModelReplacementSaved -= OnCharacterEditorExplicitModelReplacementSaved;
        Onboarding.CreateCharacterRequested -= OnOnboardingCreateCharacterRequested;
        // Stopping and flushing telemetry share one two-second budget; running out of time is not
        // recorded, while other failures are.
        using var telemetryShutdown = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            if (_telemetryDeliveryScheduler is not null)
            {
                await _telemetryDeliveryScheduler.StopAsync(telemetryShutdown.Token).ConfigureAwait(false);
                await _telemetryDeliveryScheduler.FlushAsync(telemetryShutdown.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (telemetryShutdown.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            DiagnosticsBootstrap.CaptureHandledException("desktop_telemetry_shutdown", ex);
        }
        // Pending settings saves are flushed while _shutdown is still uncancelled, because the
        // token is cancelled right after.
        await DisposeStep(
            "push-to-talk-settings-save",
            () => PushToTalk.FlushPendingSavesAsync()).ConfigureAwait(false);
        await DisposeStep(
            "vad-settings-save",
            () => VadSettings.SealAndFlushPendingSavesAsync()).ConfigureAwait(false);
        await DisposeStep(
            "worker-attention-settings-flush",
            () => WorkerAttention.FlushPendingSavesAsync()).ConfigureAwait(false);
        // From here on, debounce delays, display-settings saves and close requests that use
        // _shutdown.Token stop; CloseCharacterDisplayCoreAsync and the debounce methods return
        // quietly.
        _shutdown.Cancel();
        bool desktopStartGateAcquired = false;
        bool desktopCloseGateAcquired = false;
        try
        {
            // Both display gates are taken without a token, start before close, so disposal waits
            // for a running start or close to finish; the flags record which gates must be
            // released at the end.
            await _desktopDisplayStartGate.WaitAsync().ConfigureAwait(false);
            desktopStartGateAcquired = true;
            await _desktopDisplayCloseGate.WaitAsync().ConfigureAwait(false);
            desktopCloseGateAcquired = true;
            // Operations holding the chat visibility gate are drained before that gate is disposed
            // below.
            await _desktopChatVisibilityGate.DrainAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticsBootstrap.CaptureHandledException("desktop_dispose_operation_drain", ex);
        }
        DisposeCleanup("screen-analytics", DisposeScreenAnalytics);
        DisposeCleanup("onboarding", Onboarding.Dispose);
        DisposeCleanup("updates-orchestration", DisposeUpdateOrchestration);
        await DisposeStepHandled("updates-monitor", _updates.DisposeAsync).ConfigureAwait(false);
        DisposeCleanup("updates", Updates.Dispose);
        DisposeCleanup("vad-settings", VadSettings.Dispose);
        DisposeCleanup("debug", Debug.Dispose);
        DisposeCleanup("conversation-chat", ConversationChat.Dispose);
        DisposeCleanup("work-chat", WorkChat.Dispose);
        DisposeCleanup("marketplace", Marketplace.Dispose);
        // Leases are exchanged out as in the close path, so one already taken by a close or
        // rollback is not disposed again.
        DisposeCleanup(
            "marketplace-vrm",
            () => Interlocked.Exchange(
                ref _activeMarketplaceVrmLease,
                null)?.Dispose());
        DisposeCleanup(
            "marketplace-voice",
            () => Interlocked.Exchange(
                ref _activeMarketplaceVoiceUsageLease,
                null)?.Dispose());
        DisposeCleanup("marketplace-motion-playback", _marketplaceMotionPlaybackLifetime.Dispose);
        DisposeCleanup("marketplace-downloads", _marketplaceDownloads.Dispose);
        DisposeCleanup("push-to-talk-settings", PushToTalk.Dispose);
        DisposeCleanup("worker-attention-settings", WorkerAttention.Dispose);
        DisposeCleanup("character-wizard", CharacterWizard.Dispose);
        DisposeCleanup("character-editor", CharacterEditor.Dispose);
        await DisposeStepHandled("voicepackets", Voicepackets.DisposeAsync).ConfigureAwait(false);
        // The drag release transactions are disposed on the UI dispatcher.
        await DisposeStep(
            "drag-release-transactions",
            () => _uiDispatcher.DispatchAsync(_dragReleaseTransactions.Dispose)).ConfigureAwait(false);
        DisposeCleanup("drag-release-docking-runtime", () =>
        {
            _dragReleaseDockingRuntimeLifetime?.Dispose();
            return;
        });
        DisposeCleanup("grounding-projection-port", _groundingProjectionLifetime.Dispose);
        DisposeCleanup("model-context-host", _modelContextHost.Dispose);
        await DisposeStepHandled("body-motion", _bodyMotion.DisposeAsync).ConfigureAwait(false);
        DisposeCleanup("telemetry-client", () =>
        {
            _telemetryClientLifetime?.Dispose();
            return;
        });
        DisposeCleanup("billing-client", _billingClient.Dispose);
        DisposeCleanup("voicepacket-client", _voicepacketClient.Dispose);
        DisposeCleanup("vrm-model-cache", _officialVrmModelCache.Dispose);
        DisposeCleanup("vrm-model-client", _vrmModelClient.Dispose);
        await DisposeStepHandled("agent", _agent.DisposeAsync).ConfigureAwait(false);
        // After the agent is disposed, its audio services get three seconds; past that, WaitAsync
        // throws TimeoutException into the DisposeStep wrapper.
        await DisposeStep(
            "agent-audio-services",
            () => _agent.EnsureAudioServicesDisposedAsync()
                .WaitAsync(TimeSpan.FromSeconds(3))).ConfigureAwait(false);
        DisposeCleanup("auth", _auth.Dispose);
        DisposeCleanup("memory-client", _memoryClient.Dispose);
        DisposeCleanup("llm-observability-client", _llmObservabilityClient.Dispose);
        await DisposeStepHandled("renderer", _renderer.DisposeAsync).ConfigureAwait(false);
        // _shutdown is disposed only after the services above have been disposed.
        DisposeCleanup("shutdown", _shutdown.Dispose);
        DisposeCleanup("display-settings-gate", _displaySettingsSaveGate.Dispose);
        DisposeCleanup("appearance-settings-gate", _appearanceSettingsSaveGate.Dispose);
        DisposeCleanup("desktop-chat-visibility-gate", _desktopChatVisibilityGate.Dispose);
        // Each gate is released only if this method acquired it and is then disposed; close is
        // released before start, the reverse of the order in which they were acquired.
        if (desktopCloseGateAcquired)
        {
            _desktopDisplayCloseGate.Release();
        }
        DisposeCleanup("desktop-display-close-gate", _desktopDisplayCloseGate.Dispose);
        if (desktopStartGateAcquired)
        {
            _desktopDisplayStartGate.Release();
        }
        DisposeCleanup("desktop-display-start-gate", _desktopDisplayStartGate.Dispose);
    }

    /// <summary>
    /// Returns true only when the telemetry sink accepted the batch; it returns false when no
    /// telemetry is configured, when the caller cancelled, or on a fault.
    /// </summary>
    private async Task<bool> EnqueueAnalyticsSafelyAsync(
        DesktopAnalyticsEventsRequest request,
        CancellationToken cancellationToken)
    {
        // Read into a local so the null check and the call use the same instance.
        var telemetry = _telemetry;
        if (telemetry is null)
        {
            return false;
        }
        try
        {
            DesktopTelemetryEnqueueResult result = await telemetry
                .EnqueueAnalyticsAsync(request, cancellationToken)
                .ConfigureAwait(false);
            if (result.IsEnqueued)
            {
                // An accepted batch asks the delivery scheduler, when there is one, for a flush.
                _telemetryDeliveryScheduler?.RequestFlush();
            }
            return result.IsEnqueued;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        // Analytics are advisory: an enqueue fault drops this batch and is recorded.
        catch (Exception ex)
        {
            DiagnosticsBootstrap.CaptureHandledException("desktop_analytics_enqueue", ex);
            return false;
        }
    }

    /// <summary>
    /// Wheel input over the character scales the display; the new scale is saved and sent to the
    /// renderer through the change handler of CharacterDisplayScale.
    /// </summary>
    private void OnCharacterDisplayScaleRequested(RendererCharacterDisplayScaleRequestEvent request)
    {
        // The renderer event is moved onto the UI thread, and a request that arrives after the
        // display has closed is ignored.
        _uiDispatcher.Dispatch(() =>
        {
            if (!IsCharacterDisplayActive)
            {
                return;
            }

            // ApplyWheelDelta works on float, so the current scale is narrowed and the result is
            // assigned back to CharacterDisplayScale.
            CharacterDisplayScale = CharacterDisplayScaleController.ApplyWheelDelta(
                (float)CharacterDisplayScale,
                request.WheelDelta);
        });
    }

    /// <summary>
    /// A value the renderer shows changed: unless the change comes from applying stored settings,
    /// it is saved and sent to the renderer after the debounce.
    /// </summary>
    private void OnDisplayValueChanged()
    {
        if (_suppressDisplayUpdates)
        {
            return;
        }

        SchedulePersistAndQueueDisplaySettings();
    }

    /// <summary>
    /// Only the last request within the debounce window runs; earlier ones see a newer version and
    /// stop.
    /// </summary>
    private async void SchedulePersistAndQueueDisplaySettings()
    {
        // Example: three changes within the delay take versions 5, 6 and 7; after its delay only
        // the task holding 7 still matches and saves, and the other two return.
        var version = Interlocked.Increment(ref _displaySettingsVersion);
        try
        {
            await Task.Delay(DisplaySettingsDebounceMilliseconds, _shutdown.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Shutdown cancels the delay, so no save is scheduled after DisposeAsync cancels
            // _shutdown.
            return;
        }

        if (version != Volatile.Read(ref _displaySettingsVersion))
        {
            return;
        }

        // The persist runs through the UI dispatcher; its task is discarded because
        // PersistDisplaySettingsOnlyAsync records its own failures.
        await DispatchAsync(() => _ = PersistAndQueueDisplaySettingsAsync()).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the same debounce with its own counter, but only saves and sends nothing to the
    /// renderer; the two counters do not cancel each other's requests.
    /// </summary>
    private async void SchedulePersistDisplaySettingsOnly()
    {
        var version = Interlocked.Increment(ref _displaySettingsSaveOnlyVersion);
        try
        {
            await Task.Delay(DisplaySettingsDebounceMilliseconds, _shutdown.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (version != Volatile.Read(ref _displaySettingsSaveOnlyVersion))
        {
            return;
        }

        await DispatchAsync(() => _ = PersistDisplaySettingsOnlyAsync()).ConfigureAwait(false);
    }

    /// <summary>
    /// The renderer gets the current values at once; the save follows.
    /// </summary>
    private Task PersistAndQueueDisplaySettingsAsync()
    {
        QueueDisplaySettings();
        return PersistDisplaySettingsOnlyAsync();
    }

    /// <summary>
    /// The values are read on the calling thread; saves run one at a time, and a failed save is
    /// recorded, not thrown.
    /// </summary>
    private async Task PersistDisplaySettingsOnlyAsync()
    {
        // The snapshot is taken before waiting on the gate, so a queued save writes the values as
        // they were when it was requested.
        var settings = ToDisplaySettings();
        try
        {
            await _displaySettingsSaveGate.WaitAsync(_shutdown.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // If shutdown cancels the wait, the gate was never acquired, so returning here avoids
            // a Release in finally.
            return;
        }

        try
        {
            // Cancellation from shutdown is swallowed; other failures, including cancellation not
            // caused by shutdown, are recorded.
            await _displaySettingsStore.SaveAsync(settings, _shutdown.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            DiagnosticsBootstrap.CaptureHandledException("display_settings_save", ex);
        }
        finally
        {
            _displaySettingsSaveGate.Release();
        }
    }

    /// <summary>
    /// A user lighting change marks lighting as changed and sets the profile version before the
    /// shared debounce. Changes made while settings are applied skip that marking, still reach
    /// OnDisplayValueChanged, and return there.
    /// </summary>
    private void OnGlobalLightingValueChanged()
    {
        if (!_suppressDisplayUpdates)
        {
            _hasGlobalLightingChanges = true;
            SetGlobalLightingProfileVersion(2);
        }
        OnDisplayValueChanged();
    }

    /// <summary>
    /// Raises the change so bindings re-read HasCharacterEditorDraft whenever the draft value
    /// changes.
    /// </summary>
    private void OnCharacterEditorDraftChanged(CharacterEditorDraftView? value) =>
        OnPropertyChanged(nameof(HasCharacterEditorDraft));

    /// <summary>
    /// Shared handler for the child view models: only the four dialog-open property names below
    /// affect IsCharacterDialogBlurActive, and every other property change is ignored.
    /// </summary>
    private void OnCharacterDialogBlurRelevantPropertyChanged(
        object? sender,
        PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CharactersHomeViewModel.IsCharacterDialogOpen)
            or nameof(CharacterEditorDetailsViewModel.IsCharacterEditorDialogOpen)
            or nameof(Taldevan.Desktop.Features.WorkChat.ViewModels.WorkChatViewModel.IsCodexPermissionModeConfirmationOpen)
            or nameof(PushToTalkSettingsViewModel.IsShortcutCaptureOpen))
        {
            OnPropertyChanged(nameof(IsCharacterDialogBlurActive));
        }
    }
}
