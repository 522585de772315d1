/*
 * Runs the main window's push-to-talk lifecycle and opens or closes the work-chat and
 * voicepacket-creation windows. Global shortcut events are posted onto the UI thread at input
 * priority. Local key events come through the window input router. Both paths lead to
 * HandlePushToTalkPressed and HandlePushToTalkReleased. Each press gets a new edge generation
 * number, and that number tags the begin task, the capture flag, the remembered screen, the hold
 * watchdog and the indicator, so async work from an older press sees a mismatch and stops.
 * TerminatePushToTalkHold resets this shared state when settings, sign-in, character display or
 * the watchdog force a stop, and it can set an ignore flag that holds until a native release.
 * InitializePushToTalkUi must run before InitializePushToTalkNativeAsync, which attaches the
 * service the first one created.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Controls.Shapes;
using FluentIcons.Common;
using LiveMarkdown.Avalonia;
using Taldevan.Desktop;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.Diagnostics.Analytics;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.Updates.Services;
using Taldevan.Desktop.Features.WorkChat.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;
using Taldevan.Desktop.Features.Shell.ViewModels;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Views;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Views;
using Taldevan.Desktop.Features.Voice.ViewModels;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.WorkChat.ViewModels;
using Taldevan.Desktop.Features.WorkChat.Views;
using System;

namespace Taldevan.Desktop.Features.Shell.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the work-chat window on the first visible request and reuses it afterwards. On a hide
    /// request, the hidden notification is sent only if the window was showing, so hiding a window
    /// that is already hidden or was never built sends nothing.
    /// </summary>
    private void OpenWorkChatWindow(ChatWindowPresentationRequest request)
    {
        if (!request.Visible)
        {
            if (_workChatWindow?.IsVisible == true)
            {
                _viewModel.NotifyIndependentScreenHidden(DesktopIndependentScreen.WorkChatWindow);
            }

            HideWorkChatWindow();
            return;
        }

        // Key routing and the user-hide handler are attached only when the window is first built,
        // so reusing it never subscribes them twice.
        if (_workChatWindow is null)
        {
            _workChatWindow = new WorkChatWindow
            {
                DataContext = _viewModel.WorkChat
            };
            AttachLocalPushToTalkWindow(_workChatWindow);
            _workChatWindow.HiddenByUser += OnWorkChatWindowHiddenByUser;
        }

        ApplyWorkChatStayVisibleBehavior();
        ShowWorkChatWindow();
        // The shown notification goes out only when Show really left the window visible.
        if (_workChatWindow.IsVisible)
        {
            _viewModel.NotifyIndependentScreenShown(DesktopIndependentScreen.WorkChatWindow);
        }

        if (request.ActivateWindow)
        {
            ActivateWindow(_workChatWindow);
        }
    }

    /// <summary>
    /// Unlike the work-chat window, this window is closed rather than hidden. Its Closed handler
    /// drops the reference, so the next visible request builds a new window. Any exception while
    /// showing is put on the creation draft as a general error and is not rethrown.
    /// </summary>
    private void PresentVoicepacketCreationWindow(bool visible)
    {
        try
        {
            if (!visible)
            {
                // Closing an existing window runs OnVoicepacketCreationWindowClosed, which sends
                // the hidden notification, so this branch returns without sending it again. With
                // no window, the notification is sent directly.
                if (_voicepacketCreationWindow is not null)
                {
                    _voicepacketCreationWindow.CloseForApprovedExit();
                    return;
                }

                _viewModel.NotifyIndependentScreenHidden(DesktopIndependentScreen.VoicepacketCreationWindow);
                return;
            }

            if (_voicepacketCreationWindow is null)
            {
                _voicepacketCreationWindow = new VoicepacketCreationWindow
                {
                    DataContext = _viewModel.Voicepackets.Creation
                };
                AttachLocalPushToTalkWindow(_voicepacketCreationWindow);
                _voicepacketCreationWindow.Closed += OnVoicepacketCreationWindowClosed;
                // The position is set before the first Show, so the new window opens already
                // centered on the main window's screen.
                CenterVoicepacketCreationWindowOnMainScreen(_voicepacketCreationWindow);
                _voicepacketCreationWindow.Show();
            }
            else if (!_voicepacketCreationWindow.IsVisible)
            {
                // A window that exists but is hidden is shown again in place, without being
                // centered again.
                _voicepacketCreationWindow.Show();
            }

            _viewModel.NotifyIndependentScreenShown(DesktopIndependentScreen.VoicepacketCreationWindow);

            // A minimized window is restored first, so the activation that follows brings it
            // forward.
            if (_voicepacketCreationWindow.WindowState == WindowState.Minimized)
            {
                _voicepacketCreationWindow.WindowState = WindowState.Normal;
            }

            ActivateWindow(_voicepacketCreationWindow);
        }
        catch (Exception ex)
        {
            // The exception message is added to the end of the fixed user-facing text.
            _viewModel.Voicepackets.Creation.VoicepacketCreateDraft.SetError(
                "ボイス作成ウィンドウを表示できませんでした。" + ex.Message,
                VoicepacketCreateDraftErrorTarget.General);
        }
    }

    /// <summary>
    /// The handler unsubscribes before the field is cleared, so the closed instance keeps no
    /// handler pointing back at this window.
    /// </summary>
    private void OnVoicepacketCreationWindowClosed(object? sender, EventArgs e)
    {
        if (_voicepacketCreationWindow is not null)
        {
            _voicepacketCreationWindow.Closed -= OnVoicepacketCreationWindowClosed;
        }

        _voicepacketCreationWindow = null;
        _viewModel.NotifyIndependentScreenHidden(DesktopIndependentScreen.VoicepacketCreationWindow);
    }

    /// <summary>
    /// Width and Height are in device-independent units, while WorkingArea and Position are in
    /// physical pixels, so the size is scaled first. Example: a window 600 wide at scaling 1.5 is
    /// 900 px, and in a 1920 px working area starting at X=0 it lands at (1920-900)/2 = 510.
    /// Math.Max pins an oversized window to the area's top-left. With no screen found, the position
    /// is left unchanged.
    /// </summary>
    private void CenterVoicepacketCreationWindowOnMainScreen(Window window)
    {
        var mainScreen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (mainScreen is null)
        {
            return;
        }

        var physicalWidth = (int)Math.Round(window.Width * mainScreen.Scaling);
        var physicalHeight = (int)Math.Round(window.Height * mainScreen.Scaling);
        var workingArea = mainScreen.WorkingArea;
        window.Position = new PixelPoint(
            workingArea.X + Math.Max(0, (workingArea.Width - physicalWidth) / 2),
            workingArea.Y + Math.Max(0, (workingArea.Height - physicalHeight) / 2));
    }

    /// <summary>
    /// The visibility flag is synced from the real window state before the hidden notification is
    /// sent.
    /// </summary>
    private void OnWorkChatWindowHiddenByUser(object? sender, EventArgs e)
    {
        SynchronizeWorkChatWindowVisibility();
        _viewModel.NotifyIndependentScreenHidden(DesktopIndependentScreen.WorkChatWindow);
    }

    private void SynchronizeWorkChatWindowVisibility()
    {
        _viewModel.NotifyWorkChatWindowVisible(_workChatWindow?.IsVisible == true);
    }

    /// <summary>
    /// The finally block reports the actual IsVisible to the view model even if Show throws, so the
    /// flag always matches the window.
    /// </summary>
    private void ShowWorkChatWindow()
    {
        try
        {
            _workChatWindow?.Show();
        }
        finally
        {
            SynchronizeWorkChatWindowVisibility();
        }
    }

    /// <summary>
    /// As with showing, the finally block keeps the view model's visibility flag in step even if
    /// Hide throws.
    /// </summary>
    private void HideWorkChatWindow()
    {
        try
        {
            _workChatWindow?.Hide();
        }
        finally
        {
            SynchronizeWorkChatWindowVisibility();
        }
    }

    private async void ShowUserAlert(UserAlertView alert)
    {
        // ConfigureAwait(true) resumes on the UI thread, because the alert is a window-bound UI
        // call.
        await ShowWindowAlertAsync(alert).ConfigureAwait(true);
    }

    private void InitializePushToTalkUi()
    {
        // The service is only created and subscribed here. InitializePushToTalkNativeAsync
        // attaches it to the window later.
        _globalPushToTalkShortcutService = GlobalPushToTalkShortcutServiceFactory.CreateForCurrentPlatform();
        _globalPushToTalkShortcutService.Pressed += OnGlobalPushToTalkPressed;
        _globalPushToTalkShortcutService.Released += OnGlobalPushToTalkReleased;
        // The router sends preview key down and up, plus host deactivation, to the handlers below.
        // Other windows join it through AttachLocalPushToTalkWindow.
        _localPushToTalkInputRouter = new Taldevan.Desktop.Features.Shell.WindowOrchestration.Services.LocalPushToTalkWindowInputRouter(
            OnPushToTalkPreviewKeyDown,
            OnPushToTalkPreviewKeyUp,
            OnPushToTalkHostDeactivated);
        _localPushToTalkInputRouter.Attach(this);

        _pushToTalkIndicatorViewModel = new PushToTalkIndicatorViewModel
        {
            ReduceMotionEnabled = _viewModel.ReduceMotion
        };
        // The timer drives indicator sampling. Only ShowPushToTalkIndicator starts it, and
        // HidePushToTalkIndicator stops it.
        _pushToTalkIndicatorTimer = new DispatcherTimer { Interval = PushToTalkIndicatorSampleInterval };
        _pushToTalkIndicatorTimer.Tick += OnPushToTalkIndicatorTimerTick;
        _viewModel.PushToTalk.StateChanged += OnPushToTalkSettingsStateChanged;
        _viewModel.PushToTalk.AttachShortcutApplyHandler(ApplyPushToTalkShortcutAsync);
        _viewModel.PropertyChanged += OnPushToTalkHostViewModelPropertyChanged;

        // The observed mode and shortcut flag are seeded from the startup state, so the first
        // StateChanged compares against these values.
        var initialSettings = _viewModel.PushToTalk.CurrentState;
        _observedVoiceInputMode = initialSettings.InputMode;
        _observedGlobalShortcutEnabled = initialSettings.EnableGlobalShortcut;
        // The mode generation is bumped so any mode transition still pending is replaced. Entering
        // push-to-talk runs without being awaited, using this generation.
        var modeGeneration = Interlocked.Increment(ref _pushToTalkModeGeneration);
        var enablePushToTalk = string.Equals(
            initialSettings.InputMode,
            "push-to-talk",
            StringComparison.Ordinal);
        _viewModel.SetPushToTalkModeEnabled(enablePushToTalk);
        if (enablePushToTalk)
        {
            _ = EnterPushToTalkModeCoreAsync(modeGeneration);
        }
    }

    /// <summary>
    /// This returns without effect if the service was never created or shutdown has begun. The
    /// attach result is stored because ApplyPushToTalkShortcutAsync refuses to register after a
    /// failed attach.
    /// </summary>
    private async Task InitializePushToTalkNativeAsync()
    {
        var service = _globalPushToTalkShortcutService;
        if (service is null || Volatile.Read(ref _pushToTalkUiShutdown) != 0)
        {
            return;
        }

        _globalPushToTalkAttachResult = service.Attach(this);
        if (!_globalPushToTalkAttachResult.IsSuccess)
        {
            // On a failed attach, the message becomes the registration error and registration is
            // never tried.
            _viewModel.PushToTalk.SetShortcutRegistrationError(_globalPushToTalkAttachResult.Message);
            return;
        }

        try
        {
            // Registration exceptions are logged and shown as the shortcut error instead of
            // propagating.
            await _viewModel.PushToTalk.InitializeShortcutRegistrationAsync(CancellationToken.None)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiagnosticsBootstrap.CaptureHandledException("push_to_talk_shortcut_initialize", ex);
            _viewModel.PushToTalk.SetShortcutRegistrationError("ショートカットを登録できませんでした: " + ex.Message);
        }
    }

    /// <summary>
    /// This is the handler the settings view model calls through AttachShortcutApplyHandler. All
    /// the work is synchronous, and Task.FromResult wraps each result. The order is: check
    /// cancellation, check the service and shutdown, end any active hold, then either unregister or
    /// register.
    /// </summary>
    private Task<PushToTalkShortcutApplyResult> ApplyPushToTalkShortcutAsync(
        PushToTalkShortcut shortcut,
        bool shouldRegister,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var service = _globalPushToTalkShortcutService;
        if (service is null || Volatile.Read(ref _pushToTalkUiShutdown) != 0)
        {
            return Task.FromResult(PushToTalkShortcutApplyResult.Failed(
                "ショートカット機能を開始できませんでした。"));
        }

        // Ending the hold with waitForPhysicalRelease sets the ignore flag, so the release of the
        // old key cannot start a fresh press under the new shortcut.
        if (ShouldTerminatePushToTalkBeforeShortcutApply(
                _isPushToTalkPhysicalKeyDown,
                _isPushToTalkCaptureActive))
        {
            // A held microphone must not remain open under a replacement policy.
            TerminatePushToTalkHold(waitForPhysicalRelease: true, cancelCapture: true);
        }

        if (!shouldRegister)
        {
            // Unregistering reports Applied even if attaching had failed.
            service.Unregister();
            return Task.FromResult(PushToTalkShortcutApplyResult.Applied);
        }

        if (!_globalPushToTalkAttachResult.IsSuccess)
        {
            return Task.FromResult(PushToTalkShortcutApplyResult.Failed(
                _globalPushToTalkAttachResult.Message));
        }

        // The registration outcome is mapped one-to-one: success becomes Applied, and failure
        // becomes Failed with the service's message.
        var result = service.TryRegister(shortcut);
        return Task.FromResult(result.IsSuccess
            ? PushToTalkShortcutApplyResult.Applied
            : PushToTalkShortcutApplyResult.Failed(result.Message));
    }

    internal static bool ShouldTerminatePushToTalkBeforeShortcutApply(
        bool isPhysicalKeyDown,
        bool isCaptureActive)
    {
        // Example: key already released but capture still running (false, true) gives true, so the
        // hold is ended.
        return isPhysicalKeyDown || isCaptureActive;
    }

    private void OnGlobalPushToTalkPressed()
    {
        // Posting at input priority keeps every push-to-talk state field on the dispatcher thread.
        Dispatcher.UIThread.Post(HandlePushToTalkPressed, DispatcherPriority.Input);
    }

    private void OnGlobalPushToTalkReleased(GlobalPushToTalkShortcutReleaseOrigin origin)
    {
        // The release origin is carried through, because only native releases clear the ignore
        // flag.
        Dispatcher.UIThread.Post(() => HandlePushToTalkReleased(origin), DispatcherPriority.Input);
    }

    /// <summary>
    /// Only local-shortcut mode with a held key is handled. The decision is posted at background
    /// priority and re-evaluated when it runs, because focus may by then sit on another routed
    /// window.
    /// </summary>
    private void OnPushToTalkHostDeactivated(object? sender, EventArgs e)
    {
        if (!_viewModel.PushToTalk.CurrentState.EnableGlobalShortcut &&
            _isPushToTalkPhysicalKeyDown)
        {
            Dispatcher.UIThread.Post(
                CancelLocalPushToTalkAfterHostDeactivation,
                DispatcherPriority.Background);
        }
    }

    private void CancelLocalPushToTalkAfterHostDeactivation()
    {
        if (Volatile.Read(ref _pushToTalkUiShutdown) != 0)
        {
            return;
        }

        // The conditions are checked again with current values, because the settings or key state
        // may have changed since the post.
        if (ShouldCancelLocalPushToTalkAfterHostDeactivation(
                _viewModel.PushToTalk.CurrentState.EnableGlobalShortcut,
                _isPushToTalkPhysicalKeyDown,
                _localPushToTalkInputRouter?.HasActiveWindow == true))
        {
            TerminatePushToTalkHold(
                waitForPhysicalRelease: true,
                cancelCapture: true);
        }
    }

    internal static bool ShouldCancelLocalPushToTalkAfterHostDeactivation(
        bool globalShortcutEnabled,
        bool isPhysicalKeyDown,
        bool hasActiveDaldalixWindow)
    {
        // A global shortcut observes the physical key independently of daldalix's
        // focus; do not cancel a valid system-wide hold while escaping elsewhere.
        return !globalShortcutEnabled && isPhysicalKeyDown && !hasActiveDaldalixWindow;
    }

    /// <summary>
    /// A press is ignored during shutdown, outside push-to-talk mode, when signed out, when the
    /// character display is off, while the shortcut is being recorded in settings, while the ignore
    /// flag set by a forced stop is active, and while the key is already down, which drops repeated
    /// press events.
    /// </summary>
    private void HandlePushToTalkPressed()
    {
        var settings = _viewModel.PushToTalk.CurrentState;
        if (Volatile.Read(ref _pushToTalkUiShutdown) != 0 ||
            settings.InputMode != "push-to-talk" ||
            !_viewModel.IsAuthenticated ||
            !_viewModel.IsCharacterDisplayActive ||
            _viewModel.PushToTalk.IsShortcutCaptureOpen ||
            _ignorePushToTalkPressUntilRelease ||
            _isPushToTalkPhysicalKeyDown)
        {
            return;
        }

        _isPushToTalkPhysicalKeyDown = true;
        // The new edge generation tags this press. Example: if the last value was 4, this press is
        // 5, and the physical generation, screen snapshot, watchdog and begin task all carry 5.
        var generation = Interlocked.Increment(ref _pushToTalkEdgeGeneration);
        _pushToTalkPhysicalGeneration = generation;
        _pushToTalkPressedShortcut = _viewModel.PushToTalk.CurrentState.Shortcut;
        // The screen is captured at press time, so the indicator appears where the press happened
        // even if starting the recording takes a while.
        CapturePushToTalkIndicatorScreen(generation);
        // The watchdog fires after the maximum hold duration and acts only if press 5 (its
        // captured generation) is still held.
        DispatcherTimer.RunOnce(
            () => OnPushToTalkHoldWatchdogExpired(generation),
            PushToTalkCaptureLimits.MaximumHoldDuration,
            DispatcherPriority.Background);
        _pushToTalkBeginTask = BeginPushToTalkCoreAsync(generation);
    }

    /// <summary>
    /// After the await, capture is marked active only if this press is still current: the edge
    /// generation is unchanged, the key is still down, and the physical generation matches. If the
    /// key was released during the await, the release already bumped the edge generation, so only
    /// started is returned and CompletePushToTalkCoreAsync can still finish the recording. An
    /// exception returns false, so completion is skipped.
    /// </summary>
    private async Task<bool> BeginPushToTalkCoreAsync(long generation)
    {
        try
        {
            var started = await _viewModel.BeginPushToTalkAsync(generation).ConfigureAwait(true);
            if (!started ||
                generation != Volatile.Read(ref _pushToTalkEdgeGeneration) ||
                !_isPushToTalkPhysicalKeyDown ||
                _pushToTalkPhysicalGeneration != generation)
            {
                return started;
            }

            _isPushToTalkCaptureActive = true;
            _pushToTalkCaptureGeneration = generation;
            if (_viewModel.PushToTalk.CurrentState.ShowIndicator)
            {
                TryShowPushToTalkIndicator(generation);
            }

            return true;
        }
        catch (Exception ex)
        {
            DiagnosticsBootstrap.CaptureHandledException("push_to_talk_begin", ex);
            _viewModel.NotifyVoiceInputError("音声入力を開始できませんでした: " + ex.Message);
            return false;
        }
    }

    private void HandlePushToTalkReleased(
        GlobalPushToTalkShortcutReleaseOrigin origin =
            GlobalPushToTalkShortcutReleaseOrigin.NativeInput)
    {
        // Only a native release clears the ignore flag. Releases from any other origin leave it
        // set.
        if (_ignorePushToTalkPressUntilRelease)
        {
            if (origin == GlobalPushToTalkShortcutReleaseOrigin.NativeInput)
            {
                _ignorePushToTalkPressUntilRelease = false;
                _pushToTalkPressedShortcut = null;
            }
        }

        if (!_isPushToTalkPhysicalKeyDown)
        {
            return;
        }

        // The generation is read before the fields are cleared. Bumping the edge generation stops
        // a begin still in progress from marking capture active.
        var generation = _pushToTalkPhysicalGeneration;
        _isPushToTalkPhysicalKeyDown = false;
        _pushToTalkPhysicalGeneration = 0;
        _pushToTalkPressedShortcut = null;
        Interlocked.Increment(ref _pushToTalkEdgeGeneration);
        // Capture state is cleared only if it belongs to this press, so a newer capture is left
        // alone.
        if (_pushToTalkCaptureGeneration == generation)
        {
            _isPushToTalkCaptureActive = false;
            _pushToTalkCaptureGeneration = 0;
        }

        HidePushToTalkIndicator();

        // The begin task is handed to completion and the field is cleared, so no later press or
        // termination reuses it.
        var beginTask = _pushToTalkBeginTask;
        _pushToTalkBeginTask = null;
        _ = CompletePushToTalkCoreAsync(beginTask, generation);
    }

    /// <summary>
    /// Completion waits for the begin result. It completes only if begin reported started and
    /// shutdown has not begun. A null begin task means no completion is attempted. The finally
    /// block always ends this generation's UI state.
    /// </summary>
    private async Task CompletePushToTalkCoreAsync(Task<bool>? beginTask, long generation)
    {
        try
        {
            var shouldComplete = beginTask is not null;
            if (shouldComplete)
            {
                shouldComplete = await beginTask!.ConfigureAwait(true);
            }

            if (shouldComplete && Volatile.Read(ref _pushToTalkUiShutdown) == 0)
            {
                await _viewModel.CompletePushToTalkAsync(generation).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            DiagnosticsBootstrap.CaptureHandledException("push_to_talk_complete", ex);
        }
        finally
        {
            EndPushToTalkUiGeneration(generation);
        }
    }

    private void OnPushToTalkSettingsStateChanged(PushToTalkSettingsState settings)
    {
        if (Volatile.Read(ref _pushToTalkUiShutdown) != 0)
        {
            return;
        }

        var previousInputMode = _observedVoiceInputMode;
        var previousGlobalShortcutEnabled = _observedGlobalShortcutEnabled;
        // The mode generation is bumped only when the input mode changed. That invalidates any
        // enter-mode transition still pending for the old mode, which sees a different current
        // generation.
        var modeGeneration = previousInputMode == settings.InputMode
            ? Volatile.Read(ref _pushToTalkModeGeneration)
            : Interlocked.Increment(ref _pushToTalkModeGeneration);
        _observedVoiceInputMode = settings.InputMode;
        _observedGlobalShortcutEnabled = settings.EnableGlobalShortcut;

        var enablePushToTalk = string.Equals(
            settings.InputMode,
            "push-to-talk",
            StringComparison.Ordinal);
        _viewModel.SetPushToTalkModeEnabled(enablePushToTalk);
        // An active hold ends when the global-shortcut toggle flips or the shortcut no longer
        // matches the one held down, so the old key is not left holding the microphone.
        if ((previousGlobalShortcutEnabled != settings.EnableGlobalShortcut ||
             (_pushToTalkPressedShortcut.HasValue &&
              _pushToTalkPressedShortcut.Value != settings.Shortcut)) &&
            (_isPushToTalkPhysicalKeyDown || _isPushToTalkCaptureActive))
        {
            TerminatePushToTalkHold(
                waitForPhysicalRelease: true,
                cancelCapture: true);
        }

        // The enter step runs only on the move into push-to-talk, not on every settings update
        // while already in that mode.
        if (!string.Equals(previousInputMode, "push-to-talk", StringComparison.Ordinal) &&
            enablePushToTalk)
        {
            _ = EnterPushToTalkModeCoreAsync(modeGeneration);
        }

        // Any other mode unregisters the global shortcut and ends any hold, setting the ignore
        // flag until release.
        if (settings.InputMode != "push-to-talk")
        {
            _globalPushToTalkShortcutService?.Unregister();
            TerminatePushToTalkHold(
                waitForPhysicalRelease: true,
                cancelCapture: true);
        }

        if (!settings.ShowIndicator)
        {
            HidePushToTalkIndicator();
            return;
        }

        // Turning the indicator on mid-capture shows it right away for the current capture
        // generation.
        if (_isPushToTalkCaptureActive)
        {
            TryShowPushToTalkIndicator(_pushToTalkCaptureGeneration);
        }
    }

    /// <summary>
    /// An indicator failure is logged and the indicator is hidden while recording continues. A
    /// failure to send the notification is also logged, so this method does not rethrow.
    /// </summary>
    private void TryShowPushToTalkIndicator(long generation)
    {
        try
        {
            ShowPushToTalkIndicator(generation);
        }
        catch (Exception ex)
        {
            // A visual failure must not be reported as a naked recording failure.
            DiagnosticsBootstrap.CaptureHandledException("push_to_talk_indicator_show", ex);
            HidePushToTalkIndicator();
            try
            {
                _viewModel.NotifyVoiceInputError(
                    "録音は継続していますが、音声入力インジケータを表示できませんでした: " + ex.Message);
            }
            catch (Exception notificationException)
            {
                DiagnosticsBootstrap.CaptureHandledException(
                    "push_to_talk_indicator_show_notification",
                    notificationException);
            }
        }
    }

    private void ShowPushToTalkIndicator(long generation)
    {
        // It returns silently if initialization has not run or shutdown has begun.
        if (_pushToTalkIndicatorViewModel is null ||
            _pushToTalkIndicatorTimer is null ||
            Volatile.Read(ref _pushToTalkUiShutdown) != 0)
        {
            return;
        }

        var screen = ResolvePushToTalkIndicatorScreen(generation);
        if (screen is null)
        {
            return;
        }

        _pushToTalkIndicatorViewModel.ReduceMotionEnabled = _viewModel.ReduceMotion;
        // The view model is reset before showing, so samples from a previous hold do not carry
        // over. The window is built once and reused.
        _pushToTalkIndicatorViewModel.Reset();
        _pushToTalkIndicatorWindow ??= new PushToTalkIndicatorWindow
        {
            DataContext = _pushToTalkIndicatorViewModel
        };
        // Placement is calculated from the chosen screen's working area and scaling.
        var placement = PushToTalkIndicatorPlacementService.Calculate(
            screen.WorkingArea,
            screen.Scaling);
        _pushToTalkIndicatorWindow.ShowIndicator(placement.HostPosition);
        _pushToTalkIndicatorTimer.Start();
    }

    /// <summary>
    /// Bounds are stored instead of the Screen object, and the later lookup matches them against
    /// the current screens.
    /// </summary>
    private void CapturePushToTalkIndicatorScreen(long generation)
    {
        var screen = ResolveCurrentPushToTalkIndicatorScreen();
        _pushToTalkPressedScreenGeneration = generation;
        _pushToTalkPressedScreenBounds = screen?.Bounds;
    }

    /// <summary>
    /// The screen recorded for this generation is used if a screen with the same bounds still
    /// exists. Otherwise, such as after a display layout change, the current pointer-based screen
    /// is used.
    /// </summary>
    private Screen? ResolvePushToTalkIndicatorScreen(long generation)
    {
        if (_pushToTalkPressedScreenGeneration == generation &&
            _pushToTalkPressedScreenBounds is { } pressedBounds)
        {
            foreach (var screen in Screens.All)
            {
                if (screen.Bounds == pressedBounds)
                {
                    return screen;
                }
            }
        }

        return ResolveCurrentPushToTalkIndicatorScreen();
    }

    private Screen? ResolveCurrentPushToTalkIndicatorScreen()
    {
        // The Mac helper is tried first, then the Windows helper. Whichever reports a pointer
        // position picks the screen under it, with the primary screen as fallback.
        if (MacWindowInputInterop.TryGetMouseScreenPosition(Screens, out var macMousePosition))
        {
            return Screens.ScreenFromPoint(macMousePosition) ?? Screens.Primary;
        }

        if (WindowsWindowInterop.TryGetMouseGlobalPoint(out var mouseX, out var mouseY))
        {
            // The checked casts throw OverflowException if a rounded coordinate falls outside the
            // int range.
            var mouseScreenPosition = new PixelPoint(
                checked((int)Math.Round(mouseX)),
                checked((int)Math.Round(mouseY)));
            return Screens.ScreenFromPoint(mouseScreenPosition) ?? Screens.Primary;
        }

        // With no pointer position, the order is the window's screen, then the screen at its
        // position, then the primary screen.
        return Screens.ScreenFromWindow(this) ??
               Screens.ScreenFromPoint(Position) ??
               Screens.Primary;
    }

    /// <summary>
    /// The tick hides the indicator itself once capture has ended or the indicator is turned off,
    /// which also stops the timer.
    /// </summary>
    private void OnPushToTalkIndicatorTimerTick(object? sender, EventArgs e)
    {
        if (!_isPushToTalkCaptureActive ||
            !_viewModel.PushToTalk.CurrentState.ShowIndicator ||
            _pushToTalkIndicatorViewModel is null)
        {
            HidePushToTalkIndicator();
            return;
        }

        // The meter value is scaled by 1/100, so a meter value of 75 is sampled as 0.75.
        _pushToTalkIndicatorViewModel.Sample(_viewModel.VoiceInputMeterValue / 100d);
    }

    /// <summary>
    /// The three cleanups run separately, so a failure in one is logged and does not skip the
    /// others.
    /// </summary>
    private void HidePushToTalkIndicator()
    {
        RunPushToTalkIndicatorCleanup("push_to_talk_indicator_timer_stop", () => _pushToTalkIndicatorTimer?.Stop());
        RunPushToTalkIndicatorCleanup("push_to_talk_indicator_view_model_reset", () => _pushToTalkIndicatorViewModel?.Reset());
        RunPushToTalkIndicatorCleanup("push_to_talk_indicator_hide", () => _pushToTalkIndicatorWindow?.HideIndicator());
    }

    private static void RunPushToTalkIndicatorCleanup(string diagnosticOperation, Action cleanup)
    {
        try
        {
            cleanup();
        }
        catch (Exception ex)
        {
            DiagnosticsBootstrap.CaptureHandledException(diagnosticOperation, ex);
        }
    }

    private void OnPushToTalkHoldWatchdogExpired(long generation)
    {
        // An expiry is ignored if this press was already released or a newer press has replaced
        // it.
        if (Volatile.Read(ref _pushToTalkUiShutdown) != 0 ||
            !_isPushToTalkPhysicalKeyDown ||
            _pushToTalkPhysicalGeneration != generation)
        {
            return;
        }

        TerminatePushToTalkHoldAfterForcedCaptureStop(
            cancelCapture: true,
            globalShortcutEnabled: _viewModel.PushToTalk.CurrentState.EnableGlobalShortcut);
    }

    private void TerminatePushToTalkHoldAfterForcedCaptureStop(
        bool cancelCapture,
        bool globalShortcutEnabled)
    {
        // Ending the hold sets the ignore flag. If the global service then resets its pressed
        // state, the flag and the remembered shortcut are cleared, so the next press is accepted
        // without waiting for a native release.
        TerminatePushToTalkHold(
            waitForPhysicalRelease: true,
            cancelCapture: cancelCapture);
        if (globalShortcutEnabled &&
            _globalPushToTalkShortcutService?.TryResetPressedState() == true)
        {
            _ignorePushToTalkPressUntilRelease = false;
            _pushToTalkPressedShortcut = null;
        }
    }

    private void OnPushToTalkHostViewModelPropertyChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (Volatile.Read(ref _pushToTalkUiShutdown) != 0)
        {
            return;
        }

        // Losing sign-in or turning off the character display ends any hold and cancels capture.
        var shouldTerminate = e.PropertyName == nameof(MainWindowViewModel.IsAuthenticated) &&
                              !_viewModel.IsAuthenticated;
        shouldTerminate |= e.PropertyName == nameof(MainWindowViewModel.IsCharacterDisplayActive) &&
                           !_viewModel.IsCharacterDisplayActive;
        // A status text equal to the fixed stop text while capture is active means the capture was
        // stopped elsewhere.
        var shouldFinalizeForcedStop = e.PropertyName == nameof(MainWindowViewModel.VoiceStatusText) &&
                                       string.Equals(
                                           _viewModel.VoiceStatusText,
                                           "停止",
                                           StringComparison.Ordinal) &&
                                       _isPushToTalkCaptureActive;
        if (shouldTerminate)
        {
            TerminatePushToTalkHold(
                waitForPhysicalRelease: true,
                cancelCapture: true);
        }
        else if (shouldFinalizeForcedStop)
        {
            // The view model already stopped the recorder; clear only the physical/UI mutex.
            TerminatePushToTalkHoldAfterForcedCaptureStop(
                cancelCapture: false,
                globalShortcutEnabled: _viewModel.PushToTalk.CurrentState.EnableGlobalShortcut);
        }
    }

    /// <summary>
    /// This uses the physical generation, or the capture generation if the key is already up.
    /// Example: key released (physical 0) but capture 7 still active uses 7. With both at zero,
    /// only the indicator is hidden.
    /// </summary>
    private void TerminatePushToTalkHold(bool waitForPhysicalRelease, bool cancelCapture)
    {
        var generation = _pushToTalkPhysicalGeneration != 0
            ? _pushToTalkPhysicalGeneration
            : _pushToTalkCaptureGeneration;
        if (generation == 0)
        {
            HidePushToTalkIndicator();
            return;
        }

        // The ignore flag is OR-ed, so a flag that is already set is never cleared here.
        _ignorePushToTalkPressUntilRelease |= waitForPhysicalRelease;
        if (!waitForPhysicalRelease)
        {
            _pushToTalkPressedShortcut = null;
        }

        _isPushToTalkPhysicalKeyDown = false;
        _isPushToTalkCaptureActive = false;
        _pushToTalkPhysicalGeneration = 0;
        _pushToTalkCaptureGeneration = 0;
        // Bumping the edge generation stops a begin still in progress from marking capture active
        // afterwards.
        Interlocked.Increment(ref _pushToTalkEdgeGeneration);
        _pushToTalkBeginTask = null;
        HidePushToTalkIndicator();
        ClearPushToTalkPressedScreen(generation);
        if (cancelCapture)
        {
            // Cancellation runs without being awaited, using the chosen generation.
            _ = CancelPushToTalkCoreAsync(generation);
        }
    }

    private void EndPushToTalkUiGeneration(long generation)
    {
        // A completion from an older press clears only its own screen snapshot. Example: press 5
        // finishing after press 6 started leaves capture 6 active.
        if (_pushToTalkCaptureGeneration != generation)
        {
            ClearPushToTalkPressedScreen(generation);
            return;
        }

        _isPushToTalkCaptureActive = false;
        _pushToTalkCaptureGeneration = 0;
        HidePushToTalkIndicator();
        ClearPushToTalkPressedScreen(generation);
    }

    private void ClearPushToTalkPressedScreen(long generation)
    {
        // The snapshot is cleared only if this generation owns it, so a newer press keeps its
        // saved screen.
        if (_pushToTalkPressedScreenGeneration != generation)
        {
            return;
        }

        _pushToTalkPressedScreenGeneration = 0;
        _pushToTalkPressedScreenBounds = null;
    }

    private async Task CancelPushToTalkCoreAsync(long generation)
    {
        try
        {
            // Cancellation failures are only logged, because this runs without being awaited and
            // nothing observes it.
            await _viewModel.CancelPushToTalkAsync(generation).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiagnosticsBootstrap.CaptureHandledException("push_to_talk_cancel", ex);
        }
    }

    private async Task EnterPushToTalkModeCoreAsync(long modeGeneration)
    {
        try
        {
            // The callback lets the view model check during the transition whether this mode
            // change is still current.
            await _viewModel
                .EnterPushToTalkModeAsync(() => IsCurrentPushToTalkModeTransition(modeGeneration))
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiagnosticsBootstrap.CaptureHandledException("push_to_talk_mode_enter", ex);
            _viewModel.NotifyVoiceInputError(
                "Push-to-Talkへの切り替え時にマイクを停止できませんでした: " + ex.Message);
        }
    }

    private bool IsCurrentPushToTalkModeTransition(long modeGeneration)
    {
        // Shutdown is checked here, and the captured generation, the current generation and the
        // current input mode are passed to the static overload.
        return Volatile.Read(ref _pushToTalkUiShutdown) == 0 &&
               IsCurrentPushToTalkModeTransition(
                   modeGeneration,
                   Volatile.Read(ref _pushToTalkModeGeneration),
                   _viewModel.PushToTalk.CurrentState.InputMode);
    }
}
