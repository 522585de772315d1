/*
 * Manages the small windows that sit around the desktop character: the control dock, the chat
 * overlays, the Windows taskbar controls window and the macOS menu bar control surface. A
 * control-surface session starts the recovery surface for the platform. On Windows, a timer
 * repeatedly resolves the taskbar placement on a worker thread, behind a timeout and a refresh
 * gate. On macOS, the menu bar service reports layouts back. Session and taskbar generation
 * counters are bumped on start and end, so late async results are dropped. Dock visibility is
 * always derived from the shared surface state, and overlay positions are recomputed from the view
 * model's saved character position.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using AvaloniaWindow = Avalonia.Controls.Window;
using Taldevan.Desktop.Features.Shell.WindowOrchestration;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Views;
using Taldevan.Desktop.Features.Shell.ViewModels;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Shell.Models;
using Taldevan.Desktop.Features.Diagnostics.Analytics;
using Taldevan.Desktop.Features.Diagnostics.Services;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using Velopack;

namespace Taldevan.Desktop.Features.Shell.Views;

public partial class MainWindow : AvaloniaWindow
{
    /// <summary>
    /// Checks the contact point against the screen rectangle grown by the tolerance on every side,
    /// with inclusive edges. For example, bounds X=0, Width=1920 and tolerance 2 accept X from -2
    /// to 1922, and reject 1923. Empty bounds or a negative tolerance always return false.
    /// </summary>
    internal static bool IsPhysicalContactPointWithinScreen(
        PixelRect screenBounds,
        PixelPoint contactPoint,
        int tolerancePhysical)
    {
        if (screenBounds.Width <= 0 || screenBounds.Height <= 0 || tolerancePhysical < 0)
        {
            return false;
        }

        // The edges are computed in long so that X + Width + tolerance cannot wrap around when a
        // screen sits near the int range limits.
        var left = (long)screenBounds.X - tolerancePhysical;
        var top = (long)screenBounds.Y - tolerancePhysical;
        var right = (long)screenBounds.X + screenBounds.Width + tolerancePhysical;
        var bottom = (long)screenBounds.Y + screenBounds.Height + tolerancePhysical;

        return contactPoint.X >= left
               && contactPoint.X <= right
               && contactPoint.Y >= top
               && contactPoint.Y <= bottom;
    }

    /// <summary>
    /// Prefers the native platform handle, which must be non-zero and carry a descriptor, and falls
    /// back to the trimmed display name. Returns false with an empty identity when neither is
    /// usable. A null screen throws.
    /// </summary>
    private static bool TryCreateScreenIdentity(
        Screen screen,
        out string identity)
    {
        ArgumentNullException.ThrowIfNull(screen);

        var platformHandle = screen.TryGetPlatformHandle();
        if (platformHandle is not null
            && platformHandle.Handle != IntPtr.Zero
            && !string.IsNullOrWhiteSpace(platformHandle.HandleDescriptor))
        {
            // The unchecked ulong reinterpretation keeps negative handle values unsigned, so the
            // X16 format always gives exactly 16 hex digits. For example, handle 0x1A2B becomes
            // 0000000000001A2B.
            var handle = unchecked((ulong)platformHandle.Handle.ToInt64());
            identity = $"avalonia-screen:{platformHandle.HandleDescriptor.Trim()}:{handle:X16}";
            return true;
        }

        if (!string.IsNullOrWhiteSpace(screen.DisplayName))
        {
            identity = "avalonia-screen-name:" + screen.DisplayName.Trim();
            return true;
        }

        identity = string.Empty;
        return false;
    }

    /// <summary>
    /// Each axis is rounded independently and clamped to at least 1 pixel. For example, 101 × 0.4
    /// at scaling 1.25 gives 126.25 → 126 and 0.5 → 0 (round-half-to-even), which is then clamped
    /// to 1.
    /// </summary>
    private static PixelSize CreatePhysicalSize(
        double logicalWidth,
        double logicalHeight,
        double scaling)
    {
        return new PixelSize(
            Math.Max(1, (int)Math.Round(logicalWidth * scaling)),
            Math.Max(1, (int)Math.Round(logicalHeight * scaling)));
    }

    /// <summary>
    /// Returns the first candidate that is finite and strictly positive, skipping NaN, infinities,
    /// zero and negatives. For example, (NaN, 0, 640) yields 640, and an empty or all-invalid list
    /// yields 1.
    /// </summary>
    private static double ResolvePositiveLength(params double[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (double.IsFinite(candidate) && candidate > 0)
            {
                return candidate;
            }
        }

        return 1;
    }

    /// <summary>
    /// Grounding readiness and the landing receipt are switched off before any window is hidden.
    /// Each hidden notice goes to the view model only for a window that was actually visible, so
    /// already-hidden windows produce no duplicate notices. The work chat window is left alone
    /// unless hideWorkChat is set.
    /// </summary>
    private void HideCharacterOverlayWindows(bool hideWorkChat)
    {
        MarkDesktopGroundingWindowNotReady();
        SetNativeWindowLandingPresentationReceiptEnabled(false);

        if (_characterDisplay?.IsVisible ?? false)
        {
            _viewModel.NotifyCharacterDisplayWindowVisible(false);
        }
        _characterDisplay?.HideOverlay();
        if (_chatOverlay?.IsVisible ?? false)
        {
            _viewModel.NotifyIndependentScreenHidden(DesktopIndependentScreen.ConversationChatOverlay);
        }
        _chatOverlay?.Hide();
        if (hideWorkChat)
        {
            if (_workChatWindow?.IsVisible ?? false)
            {
                _viewModel.NotifyIndependentScreenHidden(DesktopIndependentScreen.WorkChatWindow);
            }
            HideWorkChatWindow();
        }
        _controlDock?.HideOverlay();
    }

    /// <summary>
    /// The state change comes first because ApplyControlDockVisibility reads ShouldShowDock from
    /// that state.
    /// </summary>
    private void OnControlDockDismissRequested(object? sender, EventArgs e)
    {
        _characterControlSurfaceState.DismissDock();
        ApplyControlDockVisibility();
    }

    /// <summary>
    /// Only desktop-target requests are handled. The real check runs later on the UI thread, where
    /// every condition is re-read. The request must still be the renderer's current one, and the
    /// dock must exist and be hidden, so a stale or repeated menu request never re-shows the dock.
    /// </summary>
    private void OnCharacterContextMenuRequested(
        RendererCharacterContextMenuRequestEvent request)
    {
        if (request.Target != CharacterRendererTarget.Desktop)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (_windowShutdownUiCompleted ||
                !_viewModel.Renderer.IsCurrentRendererCharacterContextMenuRequest(request) ||
                !_viewModel.IsCharacterDisplayActive ||
                !_characterControlSurfaceState.IsSessionActive ||
                _controlDock is null ||
                _controlDock.IsVisible)
            {
                return;
            }

            RestoreControlDock();
        });
    }

    private void OnRecoverySurfaceRestoreDockRequested(object? sender, EventArgs e)
    {
        RestoreControlDock();
    }

    /// <summary>
    /// Order matters here: the state is restored first so that ShouldShowDock can become true. The
    /// dock is moved to the saved character position before it is shown, so it does not appear at
    /// its old place. Topmost is enforced last, after the new window is visible.
    /// </summary>
    private void RestoreControlDock()
    {
        _characterControlSurfaceState.RestoreDock();
        PositionControlDockFromSavedCharacterPosition();
        ApplyControlDockVisibility();
        EnforceCharacterWindowsTopmost();
    }

    /// <summary>
    /// This is the single place that maps surface state to the dock window. Show is skipped when
    /// the dock is already visible, so repeated calls are harmless.
    /// </summary>
    private void ApplyControlDockVisibility()
    {
        if (_controlDock is null)
        {
            return;
        }

        if (_characterControlSurfaceState.ShouldShowDock)
        {
            if (!_controlDock.IsVisible)
            {
                _controlDock.Show();
            }
        }
        else
        {
            _controlDock.HideOverlay();
        }
    }

    /// <summary>
    /// Idempotent while a session is active. The generation increments only when a new session
    /// actually begins, and it is the value handed to the macOS menu bar service.
    /// </summary>
    private void BeginCharacterControlSurfaceSession()
    {
        if (_characterControlSurfaceState.IsSessionActive)
        {
            return;
        }

        _characterControlSurfaceState.BeginSession();
        _characterControlSurfaceSessionGeneration++;
    }

    /// <summary>
    /// Windows uses the taskbar controls path. macOS uses the menu bar service, but only when the
    /// service exists and the character display is active. Other platforms get no recovery surface.
    /// The layout returned by StartSession is applied at once rather than waiting for a change
    /// callback.
    /// </summary>
    private void StartCharacterControlRecoverySurface()
    {
        if (!_characterControlSurfaceState.IsSessionActive)
        {
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            StartTaskbarControlsRefresh();
            return;
        }

        if (!OperatingSystem.IsMacOS() ||
            _macMenuBarControlSurfaceService is null ||
            !_viewModel.IsCharacterDisplayActive)
        {
            return;
        }

        var layout = _macMenuBarControlSurfaceService.StartSession(
            _characterControlSurfaceSessionGeneration,
            CaptureMacMenuBarControlSurfaceSnapshot(),
            new MacMenuBarControlSurfaceCallbacks(
                ExecuteMacMenuBarMicrophoneAction,
                ExecuteMacMenuBarChatAction,
                RestoreControlDock));
        ApplyMacMenuBarControlSurfaceLayout(layout);
    }

    /// <summary>
    /// The taskbar generation is bumped only when the timer goes from stopped to running, which
    /// invalidates requests left over from an earlier run. A refresh is queued immediately as well,
    /// so placement does not wait for the first tick.
    /// </summary>
    private void StartTaskbarControlsRefresh()
    {
        if (!OperatingSystem.IsWindows() || !_characterControlSurfaceState.IsSessionActive)
        {
            return;
        }

        if (!_taskbarControlsRefreshTimer.IsEnabled)
        {
            _taskbarControlsSessionGeneration++;
            _taskbarControlsRefreshTimer.Start();
        }

        QueueTaskbarControlsPlacementRefreshSafely();
    }

    /// <summary>
    /// Both generations are bumped before the state ends, so any placement still in flight fails
    /// CanApplyTaskbarControlsPlacement when it returns and is discarded.
    /// </summary>
    private void EndCharacterControlSurfaceSession()
    {
        _taskbarControlsRefreshTimer.Stop();
        _taskbarControlsSessionGeneration++;
        _characterControlSurfaceSessionGeneration++;
        _characterControlSurfaceState.EndSession();
        _macMenuBarControlSurfaceService?.StopSession();
        CloseTaskbarControlsWindow();
    }

    /// <summary>
    /// A fixed fallback label is used when the view model's mic text is blank. The microphone entry
    /// counts as enabled while listening or while a voice interrupt is available.
    /// </summary>
    private MacMenuBarControlSurfaceSnapshot CaptureMacMenuBarControlSurfaceSnapshot()
    {
        return new MacMenuBarControlSurfaceSnapshot(
            string.IsNullOrWhiteSpace(_viewModel.MicButtonText)
                ? "マイクを切り替える"
                : _viewModel.MicButtonText,
            _viewModel.IsVoiceListening || _viewModel.IsVoiceInterruptAvailable,
            _viewModel.IsVoiceListening,
            _viewModel.IsActiveChatSurfaceVisible);
    }

    /// <summary>
    /// Only the four properties that feed the snapshot are forwarded, and only while a macOS menu
    /// bar session is active and shutdown has not completed.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_windowShutdownUiCompleted ||
            _macMenuBarControlSurfaceService is not { IsSessionActive: true } ||
            e.PropertyName is not (
                nameof(MainWindowViewModel.MicButtonText) or
                nameof(MainWindowViewModel.IsVoiceListening) or
                nameof(MainWindowViewModel.IsVoiceInterruptAvailable) or
                nameof(MainWindowViewModel.IsActiveChatSurfaceVisible)))
        {
            return;
        }

        _macMenuBarControlSurfaceService.UpdateSnapshot(
            CaptureMacMenuBarControlSurfaceSnapshot());
    }

    private void OnMacMenuBarControlSurfaceLayoutChanged(
        MacMenuBarControlSurfaceLayout layout)
    {
        ApplyMacMenuBarControlSurfaceLayout(layout);
    }

    /// <summary>
    /// Only the MenuBar and OffScreenRecovery layouts mark the recovery surface as available; any
    /// other layout marks it unavailable. Dock visibility is then recomputed from the updated
    /// state.
    /// </summary>
    private void ApplyMacMenuBarControlSurfaceLayout(
        MacMenuBarControlSurfaceLayout layout)
    {
        if (_windowShutdownUiCompleted ||
            !_characterControlSurfaceState.IsSessionActive ||
            !OperatingSystem.IsMacOS())
        {
            return;
        }

        _characterControlSurfaceState.SetRecoverySurfaceAvailable(
            layout is MacMenuBarControlSurfaceLayout.MenuBar or
                MacMenuBarControlSurfaceLayout.OffScreenRecovery);
        ApplyControlDockVisibility();
    }

    /// <summary>
    /// The command runs only when CanExecute allows it, so menu bar clicks made while the command
    /// is disabled are ignored.
    /// </summary>
    private void ExecuteMacMenuBarMicrophoneAction()
    {
        var command = _viewModel.ToggleVoiceCaptureCommand;
        if (command.CanExecute(null))
        {
            command.Execute(null);
        }
    }

    private void ExecuteMacMenuBarChatAction()
    {
        // The RecoverySurface origin is passed to both CanExecute and Execute, so the command can
        // tell this invocation apart from others.
        var command = _viewModel.ToggleChatCommand;
        var origin = CharacterControlInvocationOrigin.RecoverySurface;
        if (command.CanExecute(origin))
        {
            command.Execute(origin);
        }
    }

    /// <summary>
    /// Each tick re-asserts the character z-order and then re-resolves the taskbar placement, so
    /// the controls follow taskbar moves and monitor changes.
    /// </summary>
    private void OnTaskbarControlsRefreshTick(object? sender, EventArgs e)
    {
        ReassertWindowsCharacterZOrder("periodic");
        QueueTaskbarControlsPlacementRefreshSafely();
    }

    /// <summary>
    /// Any exception from the liveness check or from queueing is recorded and turned into the
    /// unavailable fallback, so a timer tick never throws out of its handler.
    /// </summary>
    private void QueueTaskbarControlsPlacementRefreshSafely()
    {
        try
        {
            ReconcileTaskbarControlsWindowLiveness();
            QueueTaskbarControlsPlacementRefresh();
        }
        catch (Exception exception)
        {
            DiagnosticsBootstrap.CaptureHandledException(
                "desktop_taskbar_controls",
                exception);
            ApplyUnavailableTaskbarPlacement();
        }
    }

    /// <summary>
    /// Outside an active Windows session with a visible character, the controls are hidden and
    /// nothing is resolved.
    /// </summary>
    private void QueueTaskbarControlsPlacementRefresh()
    {
        if (!OperatingSystem.IsWindows()
            || !_characterControlSurfaceState.IsSessionActive
            || !_viewModel.IsCharacterDisplayActive)
        {
            _taskbarControls?.Hide();
            return;
        }

        var targetScreen = ResolveCharacterTaskbarScreen();
        if (targetScreen is null)
        {
            ApplyUnavailableTaskbarPlacement();
            return;
        }

        // When the character has moved to a monitor other than the one the controls were last
        // placed on, the controls are hidden before the new resolve starts, so they do not linger
        // on the old monitor.
        if (_taskbarControlsMonitorBounds is { } cachedMonitorBounds
            && cachedMonitorBounds != targetScreen.Bounds)
        {
            ApplyUnavailableTaskbarPlacement();
        }

        // When the gate refuses to begin, no new resolve is started; the request it issues carries
        // the current generation and target bounds for the later staleness check.
        if (!_taskbarControlsRefreshGate.TryBegin(
                _taskbarControlsSessionGeneration,
                targetScreen.Bounds,
                out var request))
        {
            return;
        }

        // Fire-and-forget is used here because RefreshTaskbarControlsPlacementAsync catches its
        // own exceptions and always completes the gate.
        _ = RefreshTaskbarControlsPlacementAsync(request);
    }

    /// <summary>
    /// Discovery runs on the thread pool and races a timeout. ConfigureAwait(true) resumes on the
    /// captured UI context, so the window work after each await stays on the UI thread. The gate is
    /// completed in finally, and only after the discovery task itself finishes, even on timeout.
    /// Because of this, a hung discovery keeps the gate busy and no second discovery overlaps it.
    /// </summary>
    private async Task RefreshTaskbarControlsPlacementAsync(
        WindowsTaskbarControlPlacementRequest request)
    {
        try
        {
            var placementTask = Task.Run(() =>
                WindowsTaskbarControlPlacementService.ResolvePlacement(
                    request.TargetMonitorBounds));
            var completedTask = await Task
                .WhenAny(placementTask, Task.Delay(TaskbarControlsRefreshTimeout))
                .ConfigureAwait(true);
            // On timeout, the controls are closed and marked unavailable only if this request is
            // still current, so a newer session is not disturbed.
            if (completedTask != placementTask)
            {
                DiagnosticsBootstrap.CaptureHandledException(
                    "desktop_taskbar_controls_timeout",
                    new TimeoutException(
                        "Windows taskbar control placement discovery timed out."));
                if (CanApplyTaskbarControlsPlacement(request))
                {
                    CloseTaskbarControlsWindow();
                    ApplyUnavailableTaskbarPlacement();
                }

                // Preserve exception ownership if the shell returns after the UI
                // refresh has moved to its ordinary fallback path.
                await placementTask.ConfigureAwait(true);
                return;
            }

            var placement = await placementTask
                .ConfigureAwait(true);
            // Session, display or monitor state may have changed while discovery ran, so the
            // result is checked again before it is applied.
            if (!CanApplyTaskbarControlsPlacement(request))
            {
                return;
            }

            ApplyTaskbarControlsPlacement(
                placement,
                request.TargetMonitorBounds);
        }
        catch (Exception exception)
        {
            DiagnosticsBootstrap.CaptureHandledException(
                "desktop_taskbar_controls",
                exception);
            if (CanApplyTaskbarControlsPlacement(request))
            {
                ApplyUnavailableTaskbarPlacement();
            }
        }
        finally
        {
            _taskbarControlsRefreshGate.Complete();
        }
    }

    /// <summary>
    /// Local shutdown and session guards come first. The gate then compares the request's
    /// generation and monitor bounds with the current generation and the screen the character is on
    /// now.
    /// </summary>
    private bool CanApplyTaskbarControlsPlacement(
        WindowsTaskbarControlPlacementRequest request)
    {
        if (_windowShutdownUiCompleted ||
            !_characterControlSurfaceState.IsSessionActive ||
            !_viewModel.IsCharacterDisplayActive)
        {
            return false;
        }

        return WindowsTaskbarControlPlacementRefreshGate.CanApply(
            request,
            _taskbarControlsSessionGeneration,
            ResolveCharacterTaskbarScreen()?.Bounds,
            true);
    }

    /// <summary>
    /// A temporarily hidden taskbar keeps the recovery surface available but hides the controls. An
    /// unavailable placement falls back entirely. Otherwise the window is recreated for a new owner
    /// if needed, then positioned and shown. It is shown at opacity 0 first, so a native handle
    /// exists for the ownership and position calls, and becomes opaque only after both succeed.
    /// </summary>
    private void ApplyTaskbarControlsPlacement(
        WindowsTaskbarControlPlacement placement,
        PixelRect targetMonitorBounds)
    {
        if (placement.IsTemporarilyHidden)
        {
            _characterControlSurfaceState.SetRecoverySurfaceAvailable(true);
            _taskbarControls?.Hide();
            ApplyControlDockVisibility();
            return;
        }

        if (!placement.IsAvailable)
        {
            ApplyUnavailableTaskbarPlacement();
            return;
        }

        _characterControlSurfaceState.SetRecoverySurfaceAvailable(true);
        RecreateTaskbarControlsWindowForOwnerIfNeeded(
            placement.TaskbarHandle);
        EnsureTaskbarControlsWindow();
        if (_taskbarControls is null)
        {
            return;
        }

        _taskbarControls.SetMoveOnly(
            placement.Layout == WindowsTaskbarControlLayout.MoveOnly);
        _taskbarControls.Position = new PixelPoint(
            placement.Bounds.X,
            placement.Bounds.Y);

        if (!_taskbarControls.IsVisible)
        {
            _taskbarControls.Opacity = 0;
            _taskbarControls.Show();
        }

        // Owner is creation-only. For an existing managed window, retain mount identity and
        // update presentation geometry/z-/non-activation policy in place.
        var canAdoptOrCreateOwner = _taskbarControlsOwnerHandle == placement.TaskbarHandle
            ? WindowsTaskbarControlPlacementService.IsWindowOwnedByTaskbar(
                _taskbarControls.TryGetPlatformHandle(),
                placement.TaskbarHandle)
            : WindowsTaskbarControlPlacementService.ApplyWindowProperties(
                _taskbarControls.TryGetPlatformHandle(),
                placement.TaskbarHandle);
        if (canAdoptOrCreateOwner)
        {
            _taskbarControlsOwnerHandle = placement.TaskbarHandle;
        }

        var canPlace = canAdoptOrCreateOwner
            && WindowsTaskbarControlPlacementService.ApplyPosition(
                _taskbarControls.TryGetPlatformHandle(),
                placement.Bounds);
        // A failure to own or to position leaves an invisible window behind, so it is closed and
        // the unavailable fallback applied.
        if (!canAdoptOrCreateOwner || !canPlace)
        {
            CloseTaskbarControlsWindow();
            ApplyUnavailableTaskbarPlacement();
            return;
        }

        _taskbarControls.Opacity = 1;
        // The monitor bounds are cached here; QueueTaskbarControlsPlacementRefresh compares
        // against them to detect a monitor change.
        _taskbarControlsMonitorBounds = targetMonitorBounds;
        ApplyControlDockVisibility();
        ReassertWindowsCharacterZOrder("taskbar-control-placement");
    }

    /// <summary>
    /// The recovery surface is marked unavailable first, so the dock visibility recomputed
    /// afterwards reflects the loss of the taskbar controls.
    /// </summary>
    private void ApplyUnavailableTaskbarPlacement()
    {
        _characterControlSurfaceState.SetRecoverySurfaceAvailable(false);
        _taskbarControls?.Hide();
        ApplyControlDockVisibility();
    }

    /// <summary>
    /// A window with no recorded owner, or one no longer owned by that owner, is closed and marked
    /// unavailable before the next placement is queued.
    /// </summary>
    private void ReconcileTaskbarControlsWindowLiveness()
    {
        if (_taskbarControls is null)
        {
            return;
        }

        if (_taskbarControlsOwnerHandle == IntPtr.Zero ||
            !WindowsTaskbarControlPlacementService.IsWindowOwnedByTaskbar(
                _taskbarControls.TryGetPlatformHandle(),
                _taskbarControlsOwnerHandle))
        {
            CloseTaskbarControlsWindow();
            ApplyUnavailableTaskbarPlacement();
        }
    }

    /// <summary>
    /// Closes the current window when the owner differs or the recorded ownership no longer holds.
    /// The EnsureTaskbarControlsWindow call that follows then builds a fresh window.
    /// </summary>
    private void RecreateTaskbarControlsWindowForOwnerIfNeeded(nint taskbarOwnerHandle)
    {
        if (_taskbarControls is null)
        {
            return;
        }

        if (_taskbarControlsOwnerHandle != taskbarOwnerHandle ||
            !WindowsTaskbarControlPlacementService.IsWindowOwnedByTaskbar(
                _taskbarControls.TryGetPlatformHandle(),
                _taskbarControlsOwnerHandle))
        {
            // Changing an owned HWND owner after creation is unsafe. Recreate once per owner.
            CloseTaskbarControlsWindow();
        }
    }

    /// <summary>
    /// Creates the window lazily with the view model as its data context, wires push-to-talk, and
    /// subscribes to restore and close events. Ownership and position are applied later by
    /// ApplyTaskbarControlsPlacement.
    /// </summary>
    private void EnsureTaskbarControlsWindow()
    {
        if (_taskbarControls is not null)
        {
            return;
        }

        _taskbarControls = new CharacterTaskbarControlsWindow
        {
            DataContext = _viewModel
        };
        AttachLocalPushToTalkWindow(_taskbarControls);
        _taskbarControls.RestoreDockRequested += OnRecoverySurfaceRestoreDockRequested;
        _taskbarControls.Closed += OnTaskbarControlsWindowClosed;
    }

    /// <summary>
    /// Covers windows closed by other means. CloseTaskbarControlsWindow removes this handler before
    /// closing, so it does not reach here. The fields are cleared only if the closed window is
    /// still the current one.
    /// </summary>
    private void OnTaskbarControlsWindowClosed(object? sender, EventArgs e)
    {
        if (sender is CharacterTaskbarControlsWindow window)
        {
            window.RestoreDockRequested -= OnRecoverySurfaceRestoreDockRequested;
            window.Closed -= OnTaskbarControlsWindowClosed;
        }

        if (ReferenceEquals(_taskbarControls, sender))
        {
            _taskbarControls = null;
            _taskbarControlsOwnerHandle = IntPtr.Zero;
            _taskbarControlsMonitorBounds = null;
            ApplyUnavailableTaskbarPlacement();
        }
    }

    private void CloseTaskbarControlsWindow()
    {
        if (_taskbarControls is null)
        {
            return;
        }

        // The field and handlers are cleared before Close, so OnTaskbarControlsWindowClosed does
        // not also run its fallback. Exceptions from Close are recorded rather than rethrown.
        var taskbarControls = _taskbarControls;
        _taskbarControls = null;
        _taskbarControlsOwnerHandle = IntPtr.Zero;
        _taskbarControlsMonitorBounds = null;
        taskbarControls.RestoreDockRequested -= OnRecoverySurfaceRestoreDockRequested;
        taskbarControls.Closed -= OnTaskbarControlsWindowClosed;
        try
        {
            taskbarControls.Close();
        }
        catch (Exception exception)
        {
            DiagnosticsBootstrap.CaptureHandledException(
                "desktop_taskbar_controls_close",
                exception);
        }
    }

    private void CloseControlDockWindow()
    {
        if (_controlDock is null)
        {
            return;
        }

        // The handler is detached before Close, and the field is nulled afterwards, so later
        // visibility and positioning calls see no dock.
        _controlDock.DismissRequested -= OnControlDockDismissRequested;
        _controlDock.Close();
        _controlDock = null;
    }

    private void PositionOverlayWindows()
    {
        PositionOverlayWindows(initializeChatPosition: false);
    }

    private void PositionOverlayWindows(SettleOrigin origin)
    {
        // The settle origin is accepted to match the callback signature and is discarded;
        // positioning is the same for every origin.
        _ = origin;
        PositionOverlayWindows(initializeChatPosition: false);
    }

    /// <summary>
    /// Needs an active character display plus both the chat overlay and the dock. The saved logical
    /// position is resolved to a visible origin, normalized, and reported to the grounding host
    /// when the geometry changed. During a drag hold, the presentation origin may differ from that
    /// origin. Dock bounds are dropped during a live drag without auto grounding, so the dock is
    /// then unconstrained.
    /// </summary>
    private void PositionOverlayWindows(bool initializeChatPosition)
    {
        if (!_viewModel.IsCharacterDisplayActive)
        {
            return;
        }

        if (_chatOverlay == null || _controlDock == null)
        {
            return;
        }

        var previousSavedPosition = GetLogicalCharacterWindowPosition();
        var characterScreen = ResolveCharacterScreen(previousSavedPosition);
        var workingArea = characterScreen?.WorkingArea;
        var scaling = ResolveCharacterWindowScaling(characterScreen);

        var hasLiveDragHoldState = _viewModel.IsCharacterWindowDragActive;
        var autoGroundingEnabled = _viewModel.IsAutoGroundingEnabledForPlacement;

        var overlayOrigin = ResolveVisibleCharacterWindowPosition(
            previousSavedPosition,
            characterScreen,
            scaling);
        NormalizeCharacterWindowPositionIfNeeded(overlayOrigin);
        if (ObserveLogicalCharacterWindowGeometry(overlayOrigin))
        {
            _groundingRuntimeHost?.RecordWindowGeometryChanged();
        }

        var presentationOrigin = ResolvePresentationCharacterWindowPosition(
            overlayOrigin,
            scaling,
            hasLiveDragHoldState);
        PositionCharacterWindow(presentationOrigin);

        var characterWindowScreenSize = ResolveCharacterWindowScreenSize();
        var dockPlacementBounds = ResolveDockPlacementBounds(
            workingArea,
            hasLiveDragHoldState,
            autoGroundingEnabled);
        var dockPlacementMode = autoGroundingEnabled
            ? DockPlacementMode.ReleaseWarmWorkArea
            : DockPlacementMode.TransientWarmScreen;

        // The visual-top report is latched only when no drag is held. During a drag, the dock
        // keeps using the last applied report.
        if (!hasLiveDragHoldState)
        {
            _appliedCharacterVisualTop = _characterVisualTop;
        }

        // The anchor defaults to the presentation top. It is replaced by the visual-top anchor
        // only when auto grounding is on and that anchor resolves.
        double visualTopDockAnchorY = presentationOrigin.Y;
        var visualTopDockAnchorUsed = false;
        var appliedWindowOffsetY = 0;
        var coordinateSystemGeneration = 0;

        if (autoGroundingEnabled &&
            _appliedCharacterVisualTop is { } appliedReport &&
            TryResolveCharacterVisualTopDockAnchor(
                appliedReport,
                presentationOrigin,
                characterWindowScreenSize,
                scaling,
                hasLiveDragHoldState,
                out appliedWindowOffsetY,
                out var visualTopAnchor,
                out coordinateSystemGeneration))
        {
            visualTopDockAnchorY = visualTopAnchor;
            visualTopDockAnchorUsed = true;
        }

        // The dock placement uses the normalized origin and the visual-top anchor. The chat
        // placement below uses the presentation origin without the anchor, and reuses this result
        // when both origins are equal.
        var overlayPlacement = OverlayPositioningService.Calculate(
            overlayOrigin.X,
            overlayOrigin.Y,
            characterWindowScreenSize.Width,
            characterWindowScreenSize.Height,
            dockPlacementBounds,
            scaling,
            dockPlacementMode,
            _controlDock.Width,
            visualTopDockAnchorY);

        var presentationOverlayPlacement = presentationOrigin == overlayOrigin
            ? overlayPlacement
            : OverlayPositioningService.Calculate(
                presentationOrigin.X,
                presentationOrigin.Y,
                characterWindowScreenSize.Width,
                characterWindowScreenSize.Height,
                dockPlacementBounds,
                scaling,
                dockPlacementMode,
                _controlDock.Width);

        // The chat overlay is positioned only once per initialization, and only while visible, so
        // later calls never pull it away from where the user moved it.
        if (initializeChatPosition
            && !_chatOverlayPositionInitialized
            && _chatOverlay.IsVisible)
        {
            _chatOverlay.Position = presentationOverlayPlacement.ChatPosition;
            _chatOverlayPositionInitialized = true;
        }

        _controlDock.Position = overlayPlacement.DockPosition;
        TraceCharacterVisualTopDockPlacement(
            visualTopDockAnchorUsed,
            appliedWindowOffsetY,
            coordinateSystemGeneration,
            overlayPlacement.DockPosition,
            _controlDock.Height,
            scaling);
        // Z-order is not re-asserted during a drag hold; only the frame sync runs then.
        SyncCharacterWindowFrames(hasLiveDragHoldState);
        if (!hasLiveDragHoldState)
        {
            ReassertWindowsCharacterZOrder("overlay-position");
        }
    }

    /// <summary>
    /// A lighter placement that uses the raw saved position and the view-model size (each clamped
    /// to at least 1) with no visual-top anchor. It moves only the dock, and syncs the macOS follow
    /// panel frame when that mode is used.
    /// </summary>
    private void PositionControlDockFromSavedCharacterPosition()
    {
        if (!_viewModel.IsCharacterDisplayActive)
        {
            return;
        }

        if (_controlDock is null)
        {
            return;
        }

        var savedPosition = GetLogicalCharacterWindowPosition();
        var characterScreen = ResolveCharacterScreen(savedPosition);
        var hasLiveDragHoldState = _viewModel.IsCharacterWindowDragActive;
        var autoGroundingEnabled = _viewModel.IsAutoGroundingEnabledForPlacement;
        var dockPlacementBounds = ResolveDockPlacementBounds(
            characterScreen?.WorkingArea,
            hasLiveDragHoldState,
            autoGroundingEnabled);
        var dockPlacementMode = autoGroundingEnabled
            ? DockPlacementMode.ReleaseWarmWorkArea
            : DockPlacementMode.TransientWarmScreen;
        var placement = OverlayPositioningService.Calculate(
            savedPosition.X,
            savedPosition.Y,
            Math.Max(1, _viewModel.WindowWidth),
            Math.Max(1, _viewModel.WindowHeight),
            dockPlacementBounds,
            ResolveCharacterWindowScaling(characterScreen),
            dockPlacementMode,
            _controlDock.Width);

        _controlDock.Position = placement.DockPosition;
        if (UsesMacFollowActiveDesktopPanel())
        {
            _controlDock.SyncFollowActiveDesktopFrame(
                liveDrag: hasLiveDragHoldState);
        }
    }

    /// <summary>
    /// Returns null only for a live drag without auto grounding. For example, (drag, no auto) gives
    /// null, while (drag, auto) and (no drag, any) give the working area.
    /// </summary>
    internal static PixelRect? ResolveDockPlacementBounds(
        PixelRect? workingArea,
        bool liveDrag,
        bool autoGroundingEnabled)
    {
        return liveDrag && !autoGroundingEnabled
            ? null
            : workingArea;
    }

    /// <summary>
    /// The native presentation host is tried first, and the Avalonia Position is set only when it
    /// declines. Size comes from the view model, clamped to at least 1. Topmost is skipped in the
    /// macOS follow-active-desktop panel mode.
    /// </summary>
    private void PositionCharacterWindow(PixelPoint position)
    {
        if (_characterDisplay is null)
        {
            return;
        }

        var characterWidth = Math.Max(1, _viewModel.WindowWidth);
        var characterHeight = Math.Max(1, _viewModel.WindowHeight);
        if (!_nativeWindowPresentationHost.TryApplyPosition(
            _characterDisplay,
            position))
        {
            _characterDisplay.Position = position;
        }
        _characterDisplay.Width = characterWidth;
        _characterDisplay.Height = characterHeight;

        if (!UsesMacFollowActiveDesktopPanel())
        {
            _characterDisplay.Topmost = true;
        }
    }

    /// <summary>
    /// Math.Round uses round-half-to-even here. For example, WindowX 10.5 gives 10 and 11.5 gives
    /// 12.
    /// </summary>
    private PixelPoint GetLogicalCharacterWindowPosition()
    {
        return new PixelPoint(
            (int)Math.Round(_viewModel.WindowX),
            (int)Math.Round(_viewModel.WindowY));
    }

    /// <summary>
    /// Clears every motion, visual-top and native landing field, together with the geometry flag,
    /// so the next placement starts without stale reports.
    /// </summary>
    private void ResetCharacterWindowPresentationState()
    {
        _motionWindowPresentation = null;
        _appliedMotionWindowPresentation = null;
        _characterVisualTop = null;
        _appliedCharacterVisualTop = null;
        _lastNativeWindowPresentationFrame = null;
        _nativeWindowLandingPresentationRequest = null;
        _nativeWindowLandingPresentationRequestWindowGeneration = 0;
        _nativeWindowLandingPresentationRequestObservationRevisionHighWater = 0;
        _nativeWindowLandingReadbackRetryCount = 0;
        _hasLogicalCharacterWindowGeometry = false;
    }

    /// <summary>
    /// A no-op without a pending request. Otherwise the request is traced with the reason and
    /// reported as unavailable.
    /// </summary>
    private void InvalidateNativeWindowLandingPresentationRequest(string reason)
    {
        var request = _nativeWindowLandingPresentationRequest;
        if (request == null)
        {
            return;
        }

        TraceNativeWindowLandingReceipt(
            request,
            "unavailable-environment-changed",
            reason);
        ReportNativeWindowLandingPresentationUnavailable(request);
    }

    private long NextPresentationObservationRevision()
    {
        _nativeWindowPresentationObservationRevision = NextLocalGeneration(
            _nativeWindowPresentationObservationRevision);
        return _nativeWindowPresentationObservationRevision;
    }

    /// <summary>
    /// Never returns 0 or a negative value, so 0 can mean "no revision". For example, 0 → 1, 41 →
    /// 42, and long.MaxValue → 1 (it wraps instead of overflowing).
    /// </summary>
    private static long NextLocalGeneration(long current)
    {
        if (current <= 0 || current >= long.MaxValue)
        {
            return 1;
        }

        return current + 1;
    }

    /// <summary>
    /// Disabling also drops any pending landing request and its counters. The view model is enabled
    /// only when native presentation is used, the character window is visible and a grounding host
    /// exists.
    /// </summary>
    private void SetNativeWindowLandingPresentationReceiptEnabled(bool enabled)
    {
        if (!enabled)
        {
            _nativeWindowLandingPresentationRequest = null;
            _nativeWindowLandingPresentationRequestWindowGeneration = 0;
            _nativeWindowLandingPresentationRequestObservationRevisionHighWater = 0;
            _nativeWindowLandingReadbackRetryCount = 0;
        }

        _viewModel.SetNativeWindowLandingPresentationReceiptEnabled(
            enabled &&
            UsesNativeWindowPresentation() &&
            _characterDisplay is { IsVisible: true } &&
            _groundingRuntimeHost is not null);
    }

}
