/*
 * Manages the character display, chat overlay and control dock windows for the main shell window:
 * it creates them on demand, shows and closes them, and connects the character display to a
 * desktop grounding runtime host. It also confirms pending native-window landing requests by
 * reading back the frame actually shown on screen and reporting either a receipt or unavailability
 * through the view model's receipt bridge. The pending request, its window generation, its
 * observation high-water mark and a retry counter are stored in fields. Those fields are set
 * together, read during confirmation and reset together on acceptance or unavailability. A
 * character window generation counter, advanced whenever a new character display is created, lets
 * stale requests be told apart from requests for the current window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.Diagnostics.Analytics;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.Shell.ViewModels;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Views;
using Taldevan.Desktop.Features.WorkChat.Views;

namespace Taldevan.Desktop.Features.Shell.Views;

public partial class MainWindow
{
    /// <summary>
    /// Runs the pending landing request through an ordered series of gates, tracing a reason tag at
    /// each exit. Every failure except "waiting-presentation" and a queued retry reports
    /// unavailable, which ends the request. Those two exits leave the request pending so a later
    /// call can try again. Only a fully accepted evaluation clears the state and reports a receipt.
    /// </summary>
    private void TryReportNativeWindowLandingPresentationReceipt()
    {
        // Captured once so every later step refers to this instance; the unavailable path only
        // clears the field while it still holds this same request.
        var request = _nativeWindowLandingPresentationRequest;
        if (request is null)
        {
            return;
        }

        // The request must belong to the current visible character window with an attached host.
        // Its recorded generation must be positive and equal the current one, so a request made
        // for generation 3 is reported unavailable once the window has been recreated as
        // generation 4.
        if (_windowShutdownUiCompleted ||
            !UsesNativeWindowPresentation() ||
            _characterDisplay is not { IsVisible: true } characterDisplay ||
            !ReferenceEquals(_groundingRuntimeWindow, characterDisplay) ||
            _groundingRuntimeHost is null ||
            _nativeWindowLandingPresentationRequestWindowGeneration <= 0 ||
            _nativeWindowLandingPresentationRequestWindowGeneration != _characterDisplayWindowGeneration)
        {
            TraceNativeWindowLandingReceipt(request, "unavailable-host",
                $"shutdown={_windowShutdownUiCompleted} nativePresentation={UsesNativeWindowPresentation()} visible={_characterDisplay?.IsVisible ?? false} windowMatch={ReferenceEquals(_groundingRuntimeWindow, _characterDisplay)} hostAttached={_groundingRuntimeHost is not null} requestWindowGeneration={_nativeWindowLandingPresentationRequestWindowGeneration} currentWindowGeneration={_characterDisplayWindowGeneration}");
            ReportNativeWindowLandingPresentationUnavailable(request);
            return;
        }

        // A readback taken while the user is dragging the window would not reflect the requested
        // landing, so the request is ended instead.
        if (_viewModel.IsCharacterWindowDragActive)
        {
            TraceNativeWindowLandingReceipt(request, "unavailable-drag-active", string.Empty);
            ReportNativeWindowLandingPresentationUnavailable(request);
            return;
        }

        var presentation = _appliedMotionWindowPresentation;
        // Waits rather than failing: the presentation must be active, for the same playback
        // (ordinal match), and strictly newer than the request's high-water mark. With a
        // high-water mark of 7, revision 7 keeps waiting and revision 8 proceeds.
        if (presentation is not { Active: true } ||
            !string.Equals(presentation.PlaybackId, request.PlaybackId, StringComparison.Ordinal) ||
            presentation.PresentationRevision <= request.PresentationRevisionHighWater)
        {
            TraceNativeWindowLandingReceipt(
                request,
                "waiting-presentation",
                $"active={presentation?.Active} playback={presentation?.PlaybackId ?? "(none)"} revision={presentation?.PresentationRevision.ToString() ?? "(none)"}");
            return;
        }

        // The logical snapshot supplies the expected physical size used to read the visible native
        // frame below.
        if (!_viewModel.TryCaptureNativeWindowLandingPresentationWindow(
                request,
                out var logicalFrame))
        {
            TraceNativeWindowLandingReceipt(request, "unavailable-logical-snapshot", string.Empty);
            ReportNativeWindowLandingPresentationUnavailable(request);
            return;
        }

        if (!_nativeWindowPresentationHost.TryReadVisibleFrame(
                characterDisplay,
                logicalFrame.PhysicalSize,
                out var visibleFrame))
        {
            TraceNativeWindowLandingReceipt(request, "unavailable-visible-frame", string.Empty);
            ReportNativeWindowLandingPresentationUnavailable(request);
            return;
        }

        // The contact point is derived from the visible frame together with the presentation's
        // viewport height and device pixel ratio, which are traced on failure.
        if (!NativeWindowLandingPresentationReceiptEvaluator.TryCalculateActualContactPoint(
                request,
                presentation,
                visibleFrame,
                out var actualContactPoint))
        {
            TraceNativeWindowLandingReceipt(
                request,
                "unavailable-contact-calculation",
                $"visible={visibleFrame.X},{visibleFrame.Y} size={visibleFrame.Width}x{visibleFrame.Height} viewport={presentation.ViewportHeightCssPx:0.###} dpr={presentation.DevicePixelRatio:0.###}");
            ReportNativeWindowLandingPresentationUnavailable(request);
            return;
        }

        // The screen under the contact point is accepted only if it carries the identity the
        // request expects.
        var landingScreen = ResolveScreenForPhysicalContactPoint(
            actualContactPoint,
            request.Surface.ScreenIdentity);
        if (landingScreen is null)
        {
            TraceNativeWindowLandingReceipt(request, "unavailable-visible-screen", string.Empty);
            ReportNativeWindowLandingPresentationUnavailable(request);
            return;
        }

        if (!TryCreateScreenIdentity(landingScreen, out var landingScreenIdentity))
        {
            TraceNativeWindowLandingReceipt(request, "unavailable-visible-screen-identity", string.Empty);
            ReportNativeWindowLandingPresentationUnavailable(request);
            return;
        }

        if (!TryGetValidScaling(landingScreen.Scaling, out var landingWindowScaling))
        {
            TraceNativeWindowLandingReceipt(request, "unavailable-visible-scaling", string.Empty);
            ReportNativeWindowLandingPresentationUnavailable(request);
            return;
        }

        // Each captured frame gets a fresh observation revision and is stamped with the current
        // window generation, which the evaluator compares against the request's generation and
        // high-water mark.
        var frameRevision = NextPresentationObservationRevision();
        var frame = new NativeWindowPresentationFrameSnapshot(
            visibleFrame,
            landingScreenIdentity,
            landingWindowScaling,
            _characterDisplayWindowGeneration,
            frameRevision);
        // Only ArgumentException from validation is turned into unavailability; any other
        // exception propagates to the caller.
        try
        {
            frame.Validate();
        }
        catch (ArgumentException ex)
        {
            TraceNativeWindowLandingReceipt(request, "unavailable-invalid-frame-snapshot", ex.Message);
            ReportNativeWindowLandingPresentationUnavailable(request);
            return;
        }

        // Stored once validated and before evaluation, so it stays the latest frame even when the
        // evaluation later retries or rejects.
        _lastNativeWindowPresentationFrame = frame;

        var evaluation = NativeWindowLandingPresentationReceiptEvaluator.Evaluate(
            request,
            presentation,
            logicalFrame,
            frame,
            _nativeWindowLandingPresentationRequestWindowGeneration,
            _characterDisplayWindowGeneration,
            _nativeWindowLandingPresentationRequestObservationRevisionHighWater,
            _viewModel.IsCharacterWindowDragActive);
        if (evaluation.ShouldRetry)
        {
            // Up to four readback retries per request: counts 0 to 3 each increment and queue a
            // retry, and a fifth ShouldRetry with the count at 4 ends the request as a contact
            // mismatch. The counter is reset only when the request is accepted or reported
            // unavailable.
            if (_nativeWindowLandingReadbackRetryCount < 4)
            {
                _nativeWindowLandingReadbackRetryCount++;
                TraceNativeWindowLandingReceipt(
                    request,
                    "waiting-visible-frame",
                    $"retry={_nativeWindowLandingReadbackRetryCount}/{4} actual={evaluation.ActualContactPoint.Y} delta={evaluation.ContactDeltaPhysical} visible={visibleFrame.X},{visibleFrame.Y} frameRevision={frameRevision}");
                QueueNativeWindowLandingPresentationReadbackRetry(request);
            }
            else
            {
                TraceNativeWindowLandingReceipt(
                    request,
                    "unavailable-contact-mismatch",
                    $"retries={_nativeWindowLandingReadbackRetryCount} actual={evaluation.ActualContactPoint.Y} delta={evaluation.ContactDeltaPhysical} visible={visibleFrame.X},{visibleFrame.Y} size={visibleFrame.Width}x{visibleFrame.Height} scaling={landingWindowScaling:0.###} viewport={presentation.ViewportHeightCssPx:0.###} dpr={presentation.DevicePixelRatio:0.###} frameRevision={frameRevision}");
                ReportNativeWindowLandingPresentationUnavailable(request);
            }

            return;
        }

        // A non-retryable rejection, such as a generation or revision mismatch found by the
        // evaluator, ends the request with the evaluator's failure traced.
        if (!evaluation.IsAccepted)
        {
            TraceNativeWindowLandingReceipt(
                request,
                "unavailable-correlation-mismatch",
                $"failure={evaluation.Failure} visible={visibleFrame.X},{visibleFrame.Y} size={visibleFrame.Width}x{visibleFrame.Height} scaling={landingWindowScaling:0.###} frameRevision={frameRevision}");
            ReportNativeWindowLandingPresentationUnavailable(request);
            return;
        }

        // The pending state is cleared before the receipt is reported, mirroring the reset in the
        // unavailable path.
        _nativeWindowLandingPresentationRequest = null;
        _nativeWindowLandingPresentationRequestWindowGeneration = 0;
        _nativeWindowLandingPresentationRequestObservationRevisionHighWater = 0;
        _nativeWindowLandingReadbackRetryCount = 0;
        TraceNativeWindowLandingReceipt(
            request,
            "accepted",
            $"actual={evaluation.ActualContactPoint.Y} visible={visibleFrame.X},{visibleFrame.Y} size={visibleFrame.Width}x{visibleFrame.Height} windowGeneration={_characterDisplayWindowGeneration} frameRevision={frameRevision}");
        _viewModel.NativeWindowLandingPresentationReceiptBridge.ReportReceipt(request);
    }

    /// <summary>
    /// Handles an inactive presentation event by ending the pending request, but only for the same
    /// playback and a revision newer than the request's high-water mark. Events for other playbacks
    /// or older revisions are ignored, so the request stays pending.
    /// </summary>
    private void ReportUnavailableForInactiveMotionWindowPresentation(
        MotionWindowPresentationEvent presentation)
    {
        if (_nativeWindowLandingPresentationRequest is not { } request ||
            !string.Equals(presentation.PlaybackId, request.PlaybackId, StringComparison.Ordinal) ||
            presentation.PresentationRevision <= request.PresentationRevisionHighWater)
        {
            return;
        }

        TraceNativeWindowLandingReceipt(
            request,
            "unavailable-inactive-presentation",
            $"revision={presentation.PresentationRevision}");
        ReportNativeWindowLandingPresentationUnavailable(request);
    }

    private void ReportNativeWindowLandingPresentationUnavailable(
        NativeWindowLandingPresentationRequest request)
    {
        // State is cleared only when this request is still the pending one, so reporting an older
        // request cannot cancel a newer pending request; the bridge is told in either case.
        if (ReferenceEquals(_nativeWindowLandingPresentationRequest, request))
        {
            _nativeWindowLandingPresentationRequest = null;
            _nativeWindowLandingPresentationRequestWindowGeneration = 0;
            _nativeWindowLandingPresentationRequestObservationRevisionHighWater = 0;
            _nativeWindowLandingReadbackRetryCount = 0;
        }

        _viewModel.NativeWindowLandingPresentationReceiptBridge.ReportUnavailable(request);
    }

    /// <summary>
    /// Creates whichever of the three windows are missing, giving each the view model as data
    /// context and push-to-talk attachment. When all three already exist it returns early, so
    /// behavior setup and host attachment are not repeated.
    /// </summary>
    private void CreateOverlayWindows()
    {
        var createdWindow = false;
        if (_characterDisplay is null)
        {
            // A new character window gets a new generation, which makes any landing request
            // recorded against the previous window fail the generation check.
            _characterDisplayWindowGeneration = NextLocalGeneration(_characterDisplayWindowGeneration);
            _characterDisplay = new CharacterDisplayWindow(
                _viewModel.Renderer,
                _viewModel.DockOverlayCapability)
            {
                DataContext = _viewModel
            };
            AttachLocalPushToTalkWindow(_characterDisplay);
            _characterDisplay.Closed += OnCharacterDisplayWindowClosed;
            _characterDisplay.ScalingChanged += OnCharacterDisplayScalingChanged;
            createdWindow = true;
        }

        if (_chatOverlay is null)
        {
            _chatOverlay = new ChatOverlayWindow
            {
                DataContext = _viewModel
            };
            AttachLocalPushToTalkWindow(_chatOverlay);
            // A freshly created chat overlay is marked as not yet positioned.
            _chatOverlayPositionInitialized = false;
            createdWindow = true;
        }

        if (_controlDock is null)
        {
            _controlDock = new CharacterControlDockWindow
            {
                DataContext = _viewModel
            };
            AttachLocalPushToTalkWindow(_controlDock);
            _controlDock.DismissRequested += OnControlDockDismissRequested;
            createdWindow = true;
        }

        if (!createdWindow)
        {
            return;
        }

        ApplyCharacterWindowBehavior();

        // Windows can be recreated after closing, but the view model events are subscribed only
        // once for the life of this object.
        if (!_overlayEventsHooked)
        {
            _overlayEventsHooked = true;
            _viewModel.OverlayPlacementChangedWithOrigin += PositionOverlayWindows;
            _viewModel.ChatOverlayVisibilityChanged += SetChatOverlayVisibility;
        }

        // Host attachment happens before native readiness.
        if (_characterDisplay is { } desktopGroundingCharacterDisplay)
        {
            // Attaching is a no-op when a host is already attached to this same window.
            AttachDesktopGroundingRuntimeHost(desktopGroundingCharacterDisplay);
        }
    }

    /// <summary>
    /// Shows the overlays when the view model wants the character display; otherwise it ends the
    /// control surface session and hides the overlays while leaving work chat as it is. The
    /// character window is shown before the chat overlay, positioning and the readiness notice.
    /// </summary>
    private void ShowCharacterWindows()
    {
        if (!_viewModel.IsCharacterDisplayShowing)
        {
            EndCharacterControlSurfaceSession();
            HideCharacterOverlayWindows(hideWorkChat: false);
            return;
        }

        BeginCharacterControlSurfaceSession();
        CreateOverlayWindows();
        _characterDisplay?.Show();
        // Show does not guarantee visibility, so receipt enabling and the visibility notice both
        // use the window's actual IsVisible state.
        SetNativeWindowLandingPresentationReceiptEnabled(_characterDisplay?.IsVisible == true);
        _viewModel.NotifyCharacterDisplayWindowVisible(_characterDisplay?.IsVisible == true);
        ApplyControlDockVisibility();
        EnforceCharacterWindowsTopmost();

        if (_viewModel.IsChatOverlayVisible)
        {
            _chatOverlay?.Show();
            // The shown event is only raised when the chat overlay actually became visible; the
            // hidden event is raised before Hide.
            if (_chatOverlay?.IsVisible == true)
            {
                _viewModel.NotifyIndependentScreenShown(DesktopIndependentScreen.ConversationChatOverlay);
            }
        }
        else
        {
            _viewModel.NotifyIndependentScreenHidden(DesktopIndependentScreen.ConversationChatOverlay);
            _chatOverlay?.Hide();
        }

        PositionOverlayWindows(initializeChatPosition: true);

        // Never publish before visibility.
        if (_characterDisplay?.IsVisible == true)
        {
            _viewModel.NotifyDesktopGroundingWindowReady();
            _desktopGroundingWindowReady = true;
        }

        StartCharacterControlRecoverySurface();
        BringCharacterWindowsToFront();
    }

    /// <summary>
    /// Tears down all overlay windows. Readiness, receipts and presentation state are reset first,
    /// then the windows are captured into locals so each step acts on these instances even if
    /// fields change meanwhile.
    /// </summary>
    private void CloseCharacterWindows()
    {
        MarkDesktopGroundingWindowNotReady();
        SetNativeWindowLandingPresentationReceiptEnabled(false);
        ResetCharacterWindowPresentationState();
        EndCharacterControlSurfaceSession();

        var characterDisplay = _characterDisplay;
        var chatOverlay = _chatOverlay;
        var workChatWindow = _workChatWindow;
        var controlDock = _controlDock;

        // Each step is independently fail-open.
        RunCharacterWindowCloseAction("character-hidden-analytics", () =>
        {
            // Visibility notices run before the matching hide, because after hiding IsVisible
            // would be false and the notice would be skipped.
            if (characterDisplay?.IsVisible == true)
            {
                _viewModel.NotifyCharacterDisplayWindowVisible(false);
            }
        });
        RunCharacterWindowCloseAction("character-hide", () => characterDisplay?.HideOverlay());
        RunCharacterWindowCloseAction("chat-hidden-analytics", () =>
        {
            if (chatOverlay?.IsVisible == true)
            {
                _viewModel.NotifyIndependentScreenHidden(DesktopIndependentScreen.ConversationChatOverlay);
            }
        });
        RunCharacterWindowCloseAction("chat-hide", () => chatOverlay?.Hide());
        RunCharacterWindowCloseAction("work-chat-hidden-analytics", () =>
        {
            if (workChatWindow?.IsVisible == true)
            {
                _viewModel.NotifyIndependentScreenHidden(DesktopIndependentScreen.WorkChatWindow);
            }
        });
        RunCharacterWindowCloseAction("work-chat-hide", HideWorkChatWindow);
        RunCharacterWindowCloseAction("control-dock-hide", () => controlDock?.HideOverlay());
        // Closing the character window can raise its Closed handler, which may already clear the
        // field and detach the host. The ReferenceEquals checks below only act if the fields still
        // hold the captured windows.
        RunCharacterWindowCloseAction("character-close", () => characterDisplay?.Close());

        if (ReferenceEquals(_groundingRuntimeWindow, characterDisplay))
        {
            DetachDesktopGroundingRuntimeHost();
        }

        if (ReferenceEquals(_characterDisplay, characterDisplay))
        {
            _characterDisplay = null;
        }

        RunCharacterWindowCloseAction("control-dock-close", () =>
        {
            if (controlDock is null)
            {
                return;
            }

            // The dismiss handler is removed before closing so the closing dock does not call back
            // into this window.
            controlDock.DismissRequested -= OnControlDockDismissRequested;
            controlDock.Close();
        });

        if (ReferenceEquals(_controlDock, controlDock))
        {
            _controlDock = null;
        }
    }

    /// <summary>
    /// Runs one teardown step and swallows any exception after reporting it with the step name
    /// appended. For example, a failing "chat-hide" step is reported as
    /// "desktop_character_windows_close_chat-hide", and the remaining steps still run.
    /// </summary>
    private static void RunCharacterWindowCloseAction(string operation, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            DiagnosticsBootstrap.CaptureHandledException("desktop_character_windows_close_" + operation, ex);
        }
    }

    /// <summary>
    /// Runs for any closed character window, including one closed by CloseCharacterWindows.
    /// Handlers are removed from the sender itself. Only when the sender is still the current
    /// display is the reference cleared, the session ended and the overlays hidden; the not-visible
    /// notice is sent either way.
    /// </summary>
    private void OnCharacterDisplayWindowClosed(object? sender, EventArgs e)
    {
        MarkDesktopGroundingWindowNotReady();
        SetNativeWindowLandingPresentationReceiptEnabled(false);
        ResetCharacterWindowPresentationState();
        if (sender is CharacterDisplayWindow closedWindow)
        {
            closedWindow.Closed -= OnCharacterDisplayWindowClosed;
            closedWindow.ScalingChanged -= OnCharacterDisplayScalingChanged;
            if (ReferenceEquals(_groundingRuntimeWindow, closedWindow))
            {
                DetachDesktopGroundingRuntimeHost();
            }
        }

        var ownsDisplayReference = ReferenceEquals(_characterDisplay, sender);
        if (ownsDisplayReference)
        {
            _characterDisplay = null;
        }

        _viewModel.NotifyCharacterDisplayWindowVisible(false);

        if (ownsDisplayReference)
        {
            EndCharacterControlSurfaceSession();
            HideCharacterOverlayWindows(hideWorkChat: false);
        }
    }

    /// <summary>
    /// Coalesces scaling changes into at most one queued re-evaluation per window. Events that
    /// arrive while one is pending for the same window are dropped, as are events from hidden,
    /// replaced or host-less windows.
    /// </summary>
    private void OnCharacterDisplayScalingChanged(object? sender, EventArgs e)
    {
        if (_windowShutdownUiCompleted)
        {
            return;
        }

        if (sender is not CharacterDisplayWindow { IsVisible: true } characterDisplay ||
            !ReferenceEquals(_characterDisplay, characterDisplay) ||
            !ReferenceEquals(_groundingRuntimeWindow, characterDisplay) ||
            ReferenceEquals(_pendingGroundingScalingReevaluationWindow, characterDisplay))
        {
            return;
        }

        _pendingGroundingScalingReevaluationWindow = characterDisplay;
        // The check is repeated inside the posted callback because the window may have closed,
        // hidden or been replaced before it runs.
        Dispatcher.UIThread.Post(() =>
        {
            // The pending marker is cleared first, so a later scaling change can schedule again
            // even when this run exits early.
            if (ReferenceEquals(_pendingGroundingScalingReevaluationWindow, characterDisplay))
            {
                _pendingGroundingScalingReevaluationWindow = null;
            }

            if (_windowShutdownUiCompleted ||
                !ReferenceEquals(_characterDisplay, characterDisplay) ||
                !ReferenceEquals(_groundingRuntimeWindow, characterDisplay) ||
                !characterDisplay.IsVisible)
            {
                return;
            }

            // A landing request measured under the old scaling is ended before placement is
            // recomputed for the changed screen configuration.
            InvalidateNativeWindowLandingPresentationRequest("scaling-changed");
            _viewModel.ReevaluateCharacterWindowPlacement(
                SettleOrigin.ScreensChanged);
        });
    }

    /// <summary>
    /// Idempotent for the same window with a live host. Otherwise any previous host is detached,
    /// which also disables receipts, and a new host is built whose callbacks read the window
    /// geometry and work areas and move the window through the view model. If the view model
    /// refuses it, the host is disposed and the fields stay cleared.
    /// </summary>
    private void AttachDesktopGroundingRuntimeHost(
        CharacterDisplayWindow characterDisplay)
    {
        if (ReferenceEquals(_groundingRuntimeWindow, characterDisplay) &&
            _groundingRuntimeHost is not null)
        {
            return;
        }

        DetachDesktopGroundingRuntimeHost();
        var host = new DesktopGroundingRuntimeHost(
            () => CaptureDesktopGroundingWindow(characterDisplay),
            CaptureDesktopGroundingWorkAreas,
            (position, origin) =>
                _viewModel.MoveCharacterWindowToScreenPosition(
                    position.X,
                    position.Y,
                    origin));
        if (!_viewModel.AttachDesktopGroundingRuntimeHost(host))
        {
            host.Dispose();
            return;
        }

        _groundingRuntimeHost = host;
        _groundingRuntimeWindow = characterDisplay;
    }

    private void DetachDesktopGroundingRuntimeHost()
    {
        // Fields are cleared before the view model is told and the host is disposed, so nothing
        // observes a host that is being torn down.
        SetNativeWindowLandingPresentationReceiptEnabled(false);
        var host = _groundingRuntimeHost;
        _groundingRuntimeHost = null;
        _groundingRuntimeWindow = null;
        if (host is null)
        {
            return;
        }

        _viewModel.DetachDesktopGroundingRuntimeHost(host);
        host.Dispose();
    }

    /// <summary>
    /// Returns null when the window is not the current one, is hidden, or has no identifiable
    /// screen.
    /// </summary>
    private DesktopGroundingWindowGeometry? CaptureDesktopGroundingWindow(
        CharacterDisplayWindow characterDisplay)
    {
        if (!ReferenceEquals(_characterDisplay, characterDisplay) ||
            !characterDisplay.IsVisible)
        {
            return null;
        }

        var logicalPosition = GetLogicalCharacterWindowPosition();

        // Client bounds first, then the window's own size, then the window
        // model's current size.
        var logicalWidth = ResolvePositiveLength(
            characterDisplay.ClientSize.Width,
            characterDisplay.Width,
            _viewModel.WindowWidth);
        var logicalHeight = ResolvePositiveLength(
            characterDisplay.ClientSize.Height,
            characterDisplay.Height,
            _viewModel.WindowHeight);

        // This scale is used only to pick a screen and falls back to 1.
        var scale = TryGetValidScaling(
            characterDisplay.DesktopScaling,
            out var normalizedScale)
            ? normalizedScale
            : 1d;
        var contextSize = CreatePhysicalSize(logicalWidth, logicalHeight, scale);
        var screen = ResolveScreenForPhysicalWindow(
            characterDisplay,
            logicalPosition,
            contextSize);
        if (screen is null ||
            !TryCreateScreenIdentity(screen, out var screenIdentity))
        {
            return null;
        }

        // The final scale falls back to the chosen screen's scaling instead of 1, and the reported
        // physical size uses this scale.
        var windowScale = TryGetValidScaling(
            characterDisplay.DesktopScaling,
            out normalizedScale)
            ? normalizedScale
            : ResolveCharacterWindowScaling(screen);

        return new DesktopGroundingWindowGeometry(
            logicalPosition,
            CreatePhysicalSize(logicalWidth, logicalHeight, windowScale),
            screenIdentity,
            windowScale);
    }

    /// <summary>
    /// Builds one observation per screen, using the screen identity for both identifier fields. Any
    /// screen with a failed identity, a failed scaling check or an identity already seen makes the
    /// whole result null, as does having no screens at all. For example, two screens reporting the
    /// same identity return null.
    /// </summary>
    private IReadOnlyList<WorkAreaScreenObservation>? CaptureDesktopGroundingWorkAreas()
    {
        var screens = Screens.All.ToArray();
        if (screens.Length == 0)
        {
            return null;
        }

        var identities = new System.Collections.Generic.HashSet<string>(
            StringComparer.Ordinal);
        var result = new WorkAreaScreenObservation[screens.Length];
        for (var index = 0; index < screens.Length; index++)
        {
            var screen = screens[index];
            if (!TryCreateScreenIdentity(screen, out var identity) ||
                !identities.Add(identity) ||
                !TryGetValidScaling(screen.Scaling, out var windowScale))
            {
                // Failed identity or scale capture invalidates the whole source.
                return null;
            }

            result[index] = new WorkAreaScreenObservation(
                identity,
                identity,
                screen.Bounds,
                screen.WorkingArea,
                windowScale);
        }

        return result;
    }

    private Screen? ResolveScreenForPhysicalWindow(
        CharacterDisplayWindow characterDisplay,
        PixelPoint position,
        PixelSize physicalSize)
    {
        // Prefer the monitor with the largest physical overlap.
        var screens = Screens.All;
        var overlapIndex = CharacterScreenSelectionService.SelectByLargestIntersection(
            new PixelRect(position, physicalSize),
            screens.Select(screen => screen.Bounds).ToArray());
        // Any index outside 0 to Count minus 1 falls through to the chain: the window's screen,
        // then the screen at the position, then the primary screen, then the first screen.
        if (overlapIndex >= 0 && overlapIndex < screens.Count)
        {
            return screens[overlapIndex];
        }

        return Screens.ScreenFromWindow(characterDisplay)
            ?? Screens.ScreenFromPoint(position)
            ?? Screens.Primary
            ?? screens.FirstOrDefault();
    }

    /// <summary>
    /// Returns the screen under the point when its identity matches the expected one. Otherwise it
    /// returns the first screen with that identity whose bounds pass
    /// IsPhysicalContactPointWithinScreen with argument 1. It returns null when none qualifies,
    /// which the receipt path reports as unavailable.
    /// </summary>
    private Screen? ResolveScreenForPhysicalContactPoint(
        PixelPoint contactPoint,
        string expectedScreenIdentity)
    {
        var selectedScreen = Screens.ScreenFromPoint(contactPoint);
        if (selectedScreen is not null &&
            TryCreateScreenIdentity(selectedScreen, out var selectedIdentity) &&
            string.Equals(
                selectedIdentity,
                expectedScreenIdentity,
                StringComparison.Ordinal))
        {
            return selectedScreen;
        }

        return Screens.All.FirstOrDefault(screen =>
            TryCreateScreenIdentity(screen, out var identity) &&
            string.Equals(identity, expectedScreenIdentity, StringComparison.Ordinal) &&
            IsPhysicalContactPointWithinScreen(
                screen.Bounds,
                contactPoint,
                1));
    }
}
