/*
 * Part of the main window that places, orders and traces the character display window and its
 * control dock, and handles several shell UI events. A logical position from the view model is
 * used to pick a screen and a valid scaling factor. It is then clamped, using a captured work-area
 * snapshot when auto-grounding allows it. When native window presentation is supported, it can
 * also be translated through a motion basis that stays fixed for the whole of a live drag. Z-order
 * is kept with a batched taskbar-aware native call on Windows, per-window enforcement elsewhere,
 * and frame syncing instead of raising when the macOS follow-active-desktop panel is in use.
 * Diagnostic lines go to standard error only when the trace environment variable is exactly "1".
 * The rest covers chat overlay visibility, menu and flyout clicks, focus clearing, the single
 * debug window, and worker attention notifications.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.VisualTree;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Diagnostics.Analytics;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.Characters.Library.ViewModels;
using Taldevan.Desktop.Features.Characters.Library.Views;
using Taldevan.Desktop.Features.Shell.ViewModels;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Views;
using Taldevan.Desktop.Features.Updates.Services;
using System.ComponentModel;
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using Velopack;

namespace Taldevan.Desktop.Features.Shell.Views;

public partial class MainWindow : Window
{
    private PixelPoint ResolvePresentationCharacterWindowPosition(
        PixelPoint logicalPosition,
        double surfaceCoordinateScale,
        bool liveDrag)
    {
        // Without native presentation, the logical and presented coordinates coincide, so the
        // position passes through unchanged.
        if (!UsesNativeWindowPresentation()) return logicalPosition;

        // A drag gesture can observe several intermediate positions before its
        // final one. Translate all of them through one consistent motion basis;
        // only an actual latest-motion update may replace that basis.
        if (!liveDrag) _appliedMotionWindowPresentation = _motionWindowPresentation;
        // During a live drag this is whatever basis the last non-drag call captured. If it is
        // null, no translation happens and the logical position is returned.
        var presentation = _appliedMotionWindowPresentation;
        // The calculation gets the view model's window height in DIPs along with the surface
        // scale. If it declines, the logical position below is used as the fallback.
        if (presentation is not null &&
            MotionCalibratedNativeWindowPresentation.TryCalculatePosition(
                logicalPosition,
                _viewModel.WindowHeight,
                surfaceCoordinateScale,
                presentation,
                out var presentedPosition))
        {
            return presentedPosition;
        }

        return logicalPosition;
    }

    private bool TryResolveCharacterVisualTopDockAnchor(
        CharacterVisualTopEvent visualTop,
        PixelPoint requestedPresentationPosition,
        (double Width, double Height) characterWindowSize,
        double scaling,
        bool liveDrag,
        out int visualTopY,
        out int dockAboveAnchorY,
        out int safetyMarginPhysical)
    {
        // The out values are zeroed first, so every false return leaves all three at 0.
        visualTopY = 0;
        dockAboveAnchorY = 0;
        safetyMarginPhysical = 0;
        if (!UsesNativeWindowPresentation()) return false;

        // This is the physical size derived from the DIP size and scaling. During a drag it serves
        // as the window size; otherwise it is handed to the native frame read as its fallback.
        var fallbackSize = CreatePhysicalSize(
            characterWindowSize.Width,
            characterWindowSize.Height,
            scaling);
        PixelPoint windowPosition;
        PixelSize windowSize;
        // A live drag anchors on the requested presentation position and the computed size instead
        // of reading the native frame.
        if (liveDrag)
        {
            windowPosition = requestedPresentationPosition;
            windowSize = fallbackSize;
        }
        else
        {
            // Outside a drag, the anchor rests on the frame the native host reports. A missing or
            // hidden character window, or a failed read, gives false.
            if (_characterDisplay is not { IsVisible: true } characterWindow ||
                !_nativeWindowPresentationHost.TryReadVisibleFrame(
                    characterWindow,
                    fallbackSize,
                    out var visibleFrame))
            {
                return false;
            }

            windowPosition = new PixelPoint(visibleFrame.X, visibleFrame.Y);
            windowSize = new PixelSize(visibleFrame.Width, visibleFrame.Height);
        }

        return CharacterVisualTopPresentation.TryCalculateDockAboveAnchorY(
            visualTop,
            windowPosition,
            windowSize,
            scaling,
            out visualTopY,
            out dockAboveAnchorY,
            out safetyMarginPhysical);
    }

    private bool ObserveLogicalCharacterWindowGeometry(PixelPoint position)
    {
        // Sizes are floored at 1 DIP, like the other geometry helpers here, so a zero or negative
        // view-model size is recorded as 1.
        var width = Math.Max(1d, _viewModel.WindowWidth);
        var height = Math.Max(1d, _viewModel.WindowHeight);
        // The first call always reports a change because nothing has been recorded yet. After
        // that, any difference in position or in either size counts. Math.Max passes NaN through,
        // and double.Equals treats NaN as equal to NaN, so a repeated NaN size is not a change.
        var changed = !_hasLogicalCharacterWindowGeometry ||
                      _lastLogicalCharacterWindowPosition != position ||
                      !_lastLogicalCharacterWindowWidth.Equals(width) ||
                      !_lastLogicalCharacterWindowHeight.Equals(height);
        // The snapshot is overwritten even when nothing changed, so the next call compares against
        // this observation.
        _hasLogicalCharacterWindowGeometry = true;
        _lastLogicalCharacterWindowPosition = position;
        _lastLogicalCharacterWindowWidth = width;
        _lastLogicalCharacterWindowHeight = height;
        return changed;
    }

    internal static bool HasCharacterWindowPlacementChanged(
        PixelPoint currentPosition,
        double currentWidth,
        double currentHeight,
        PixelPoint requestedPosition,
        double requestedWidth,
        double requestedHeight)
    {
        // This is an exact comparison with no tolerance: a width of 100 against 100.0000001 counts
        // as changed, while NaN against NaN does not.
        return currentPosition != requestedPosition ||
               !currentWidth.Equals(requestedWidth) ||
               !currentHeight.Equals(requestedHeight);
    }

    private void NormalizeCharacterWindowPositionIfNeeded(PixelPoint position)
    {
        // While a drag is in progress, the view model's position is left untouched so the gesture
        // is not rewritten midway.
        if (_viewModel.IsCharacterWindowDragActive)
        {
            return;
        }

        // The view model holds doubles. Math.Round uses round-half-to-even by default, so 10.5
        // becomes 10 and 11.5 becomes 12 before the comparison.
        var viewModelPosition = new PixelPoint(
            (int)Math.Round(_viewModel.WindowX),
            (int)Math.Round(_viewModel.WindowY));
        // When the positions already agree, only a no-op trace is written and the view model is
        // not asked to clamp.
        if (viewModelPosition == position)
        {
            TraceCharacterWindowClamp(viewModelPosition, position, clamped: false);
            return;
        }

        TraceCharacterWindowClamp(viewModelPosition, position, clamped: true);
        _viewModel.ClampCharacterWindowToScreenPosition(position.X, position.Y);
    }

    private static void TraceCharacterWindowClamp(
        PixelPoint current,
        PixelPoint target,
        bool clamped)
    {
        if (!IsWindowBehaviorTraceEnabled()) return;

        Console.Error.WriteLine(
            $"[window-behavior] clamp={clamped} current={current.X},{current.Y} target={target.X},{target.Y}");
    }

    private static void TraceCharacterVisualTopDockPlacement(
        bool usesVisualTopAnchor,
        int visualTopY,
        int safetyMarginPhysical,
        PixelPoint dockPosition,
        double dockHeightDip,
        double scaling)
    {
        if (!IsWindowBehaviorTraceEnabled() || !usesVisualTopAnchor) return;

        // Dock height in physical pixels: the DIP height is floored at 1, multiplied by scaling,
        // rounded away from zero and floored at 1 pixel. For example, 40 DIP at 1.25 gives 50, and
        // 41 DIP at 1.5 gives 61.5, which rounds to 62.
        var dockHeight = Math.Max(
            1,
            (int)Math.Round(
                Math.Max(1d, dockHeightDip) * scaling,
                MidpointRounding.AwayFromZero));
        // Widened to long so adding the height to a large Y cannot overflow int.
        var dockBottom = (long)dockPosition.Y + dockHeight;
        var visualGap = visualTopY - dockBottom;
        // Applied means the gap is exactly the safety margin. With visualTop 600, dockTop 530 and
        // height 62, the bottom is 592 and the gap is 8, so it counts as applied only when the
        // margin is 8.
        var applied = visualGap == safetyMarginPhysical;
        Console.Error.WriteLine(
            $"[window-behavior] dock-anchor=visual-top applied={applied} " +
            $"visualTop={visualTopY} dockTop={dockPosition.Y} " +
            $"dockBottom={dockBottom} safetyMargin={safetyMarginPhysical} " +
            $"visualGap={visualGap}");
    }

    private static void TraceNativeWindowLandingReceipt(
        NativeWindowLandingPresentationRequest request,
        string result,
        string detail)
    {
        if (!IsWindowBehaviorTraceEnabled()) return;

        Console.Error.WriteLine(
            $"[window-behavior] landing-receipt={result} " +
            $"playback={request.PlaybackId} generation={request.TargetGeneration} " +
            $"pose={request.WindowPoseRevision} highwater={request.PresentationRevisionHighWater} " +
            $"surface={request.Surface.ScreenIdentity}@{request.Surface.YPhysical} {detail}");
    }

    private static bool IsWindowBehaviorTraceEnabled()
    {
        // The variable is read on every call, not cached. Only the exact string "1" under ordinal
        // comparison enables tracing; "true", " 1" or an unset variable do not.
        return string.Equals(
            Environment.GetEnvironmentVariable(TraceEnvironmentVariable),
            "1",
            StringComparison.Ordinal);
    }

    private PixelPoint ResolveVisibleCharacterWindowPosition(PixelPoint position, Screen? screen, double scaling)
    {
        // During a drag the raw position is returned with no clamping.
        if (_viewModel.IsCharacterWindowDragActive)
        {
            return position;
        }

        // With no screen there is no working area to clamp against, so the position is kept.
        if (screen is null)
        {
            return position;
        }

        var autoGroundingEnabled = _viewModel.IsAutoGroundingEnabledForPlacement;
        (GroundingWorkAreaClampSnapshot WorkAreas, GroundingWindowClampInput Input)? groundingCapture = null;
        // A capture is attempted only when auto-grounding is on and the screen yields an identity.
        // If any step fails, groundingCapture stays null and the clamp falls back to the screen's
        // working area.
        if (autoGroundingEnabled &&
            TryCreateScreenIdentity(screen, out var screenIdentity) &&
            _viewModel.TryCaptureGroundingWindowClamp(
                position,
                screenIdentity,
                scaling,
                out var workAreas,
                out var input))
        {
            groundingCapture = (workAreas, input);
        }

        // When no dock window exists, 269 DIPs is used, matching the default parameter of the
        // clamp below.
        var dockWidthDip = _controlDock?.Width ?? 269d;

        // Grounding asks the settled environment policy where the lowest point
        // must stay visible. Turning that policy off removes only the grounding
        // rule; the full editor body remains on the selected workspace.
        return ClampCharacterWindowForPlacement(
            position,
            _viewModel.WindowWidth,
            _viewModel.WindowHeight,
            screen.WorkingArea,
            scaling,
            autoGroundingEnabled,
            groundingCapture,
            dockWidthDip);
    }

    /// <summary>
    /// Selects one of three clamps. With grounding off, it is the dock-bounds clamp against the
    /// given working area. With grounding on and a capture, it is the dock-bounds clamp against the
    /// captured work areas and input. With grounding on and no capture, it is the auto-grounding
    /// work-area clamp.
    /// </summary>
    internal static PixelPoint ClampCharacterWindowForPlacement(
        PixelPoint position,
        double characterWindowWidth,
        double characterWindowHeight,
        PixelRect workingArea,
        double scaling,
        bool autoGroundingEnabled,
        (GroundingWorkAreaClampSnapshot WorkAreas, GroundingWindowClampInput Input)? groundingCapture,
        double dockWidthDip = 269)
    {
        if (!autoGroundingEnabled)
        {
            return OverlayPositioningService.ClampCharacterWindowForDockBounds(
                position,
                characterWindowWidth,
                characterWindowHeight,
                workingArea,
                scaling,
                dockWidthDip);
        }

        if (groundingCapture is { } capture)
        {
            return OverlayPositioningService.ClampCharacterWindowForDockBounds(
                position,
                characterWindowWidth,
                characterWindowHeight,
                capture.WorkAreas,
                capture.Input,
                dockWidthDip);
        }

        // Without evidence from the actual window's current screen, use the
        // original complete WorkingArea edges rather than an older placement.
        return OverlayPositioningService.ClampCharacterWindowForAutoGroundingWorkArea(
            position,
            characterWindowWidth,
            characterWindowHeight,
            workingArea,
            scaling,
            dockWidthDip);
    }

    private void BringCharacterWindowsToFront()
    {
        // In macOS follow-active-desktop mode the two windows are not raised here; the call at the
        // end syncs their frames instead.
        if (!UsesMacFollowActiveDesktopPanel())
        {
            BringWindowToFront(_characterDisplay);
            BringWindowToFront(_controlDock);
        }
        // The chat overlay is activated through ActivateWindow, which clears its topmost flag
        // first.
        if (_viewModel.IsChatOverlayVisible) ActivateWindow(_chatOverlay);
        // This runs last so the character windows' topmost state and z-order are reasserted after
        // the activation above.
        ApplyCharacterWindowBehavior();
    }

    private static void BringWindowToFront(Window? window)
    {
        if (window is null || !window.IsVisible) return;

        // On Windows the flag is set and then enforced through the native handle, with no Activate
        // call.
        if (OperatingSystem.IsWindows())
        {
            window.Topmost = true;
            WindowsWindowInterop.EnforceTopmost(window.TryGetPlatformHandle());
        }
        else
        {
            // Elsewhere the flag is cleared and set again so the second assignment is a real
            // change, and then the window is activated.
            window.Topmost = false;
            window.Topmost = true;
            window.Activate();
        }
    }

    private void ApplyCharacterWindowBehavior()
    {
        // Both windows receive the same follow setting before the platform branch.
        var followsDesktop = _viewModel.CharacterFollowsActiveDesktop;
        _characterDisplay?.SetFollowActiveDesktop(followsDesktop);
        _controlDock?.SetFollowActiveDesktop(followsDesktop);

        // In macOS follow mode this returns after syncing frames, skipping both the topmost flags
        // and the Windows z-order pass.
        if (UsesMacFollowActiveDesktopPanel())
        {
            SyncCharacterWindowFrames(liveDrag: false);
            return;
        }

        if (_characterDisplay is { IsVisible: true })
        {
            _characterDisplay.Topmost = true;
            WindowsWindowInterop.EnforceTopmost(_characterDisplay.TryGetPlatformHandle());
        }

        // The dock only gets the Topmost flag here; its native handle takes part in the batched
        // z-order pass that follows.
        if (_controlDock is { IsVisible: true })
        {
            _controlDock.Topmost = true;
        }

        // This pass returns at once on non-Windows platforms.
        ReassertWindowsCharacterZOrder("window-behavior");
    }

    private void EnforceCharacterWindowsTopmost()
    {
        // On Windows the batched taskbar z-order pass replaces per-window enforcement.
        if (OperatingSystem.IsWindows())
        {
            ReassertWindowsCharacterZOrder("explicit");
            return;
        }

        // Elsewhere each window is enforced on its own; a missing window contributes a null
        // handle.
        WindowsWindowInterop.EnforceTopmost(_characterDisplay?.TryGetPlatformHandle());
        WindowsWindowInterop.EnforceTopmost(_controlDock?.TryGetPlatformHandle());
    }

    private void ReassertWindowsCharacterZOrder(string trigger)
    {
        // The pass is skipped off Windows, after the shutdown UI has completed, or when the
        // character display is missing or hidden.
        if (!OperatingSystem.IsWindows() ||
            _windowShutdownUiCompleted ||
            _characterDisplay is not { IsVisible: true } effectiveCharacterWindow)
        {
            return;
        }

        // The taskbar screen is the one whose full bounds contain the character's center, with a
        // fallback to the general screen choice.
        var taskbarScreen = ResolveCharacterTaskbarScreen();
        if (taskbarScreen is null)
        {
            TraceWindowsCharacterZOrder(trigger, null, "target-screen-unavailable");
            return;
        }

        try
        {
            var taskbarScreenRect = taskbarScreen.Bounds;
            var effectiveHandle = effectiveCharacterWindow.TryGetPlatformHandle();
            var controlDockHandle = _controlDock is { IsVisible: true } controlDock
                ? controlDock.TryGetPlatformHandle()
                : null;
            // Taskbar controls join only when they are visible with opacity above 0; otherwise a
            // null handle is passed.
            var taskbarControlsHandle = _taskbarControls is { IsVisible: true, Opacity: > 0 }
                ? _taskbarControls.TryGetPlatformHandle()
                : null;
            // One batch call orders the character, dock and taskbar-control windows relative to
            // the taskbar on that screen. Its per-window result is passed to the trace.
            var result = WindowsWindowInterop.EnforceDaldalixTaskbarZOrder(
                taskbarScreenRect,
                effectiveHandle,
                controlDockHandle,
                taskbarControlsHandle);
            TraceWindowsCharacterZOrder(trigger, result, string.Empty);
        }
        catch (Exception ex)
        {
            // The exception is reported as handled and traced but not rethrown, so callers such as
            // ApplyCharacterWindowBehavior carry on.
            DiagnosticsBootstrap.CaptureHandledException(
                "desktop_character_taskbar_zorder",
                ex);
            TraceWindowsCharacterZOrder(trigger, null, $"exception={ex.GetType().Name}");
        }
    }

    private static void TraceWindowsCharacterZOrder(
        string trigger,
        WindowsTaskbarZOrderBatchResult? result,
        string detail)
    {
        if (!IsWindowBehaviorTraceEnabled()) return;

        if (result is null)
        {
            Console.Error.WriteLine(
                "[window-behavior] character-taskbar-zorder trigger=" + trigger +
                " result=unavailable " + detail);
            return;
        }

        // One entry per window, with the handle in hexadecimal. Nullable topmost and above-taskbar
        // states print as "unknown" when no reading was available.
        var diagnostics = string.Join(";", result.Windows.Select(window =>
            window.Role + ":0x" + window.WindowHandle.ToInt64().ToString("X") +
            ":participating=" + window.IsParticipating +
            ":topmostSet=" + window.TopmostSetSucceeded +
            ":topmostError=" + window.NativeErrorCode +
            ":zOrderSet=" + window.ZOrderSetSucceeded +
            ":zOrderError=" + window.ZOrderNativeErrorCode +
            ":topmost=" + (window.IsTopmost?.ToString() ?? "unknown") +
            ":aboveTaskbar=" + (window.IsAboveTaskbar?.ToString() ?? "unknown") +
            ":failure=" + window.Failure));
        Console.Error.WriteLine(
            "[window-behavior] character-taskbar-zorder trigger=" + trigger +
            " applied=" + result.IsFullyApplied +
            " taskbar=0x" + result.Taskbar.TaskbarHandle.ToInt64().ToString("X") +
            " taskbarFailure=" + result.Taskbar.Failure +
            " daldalixOrder=" + (result.MatchesDaldalixOrder?.ToString() ?? "unknown") +
            " windows=" + diagnostics +
            " " + detail);
    }

    private bool UsesMacFollowActiveDesktopPanel()
    {
        return OperatingSystem.IsMacOS() && _viewModel.CharacterFollowsActiveDesktop;
    }

    private bool UsesNativeWindowPresentation()
    {
        // Both the platform host and the desktop renderer must support native presentation.
        return _nativeWindowPresentationHost.IsSupported
            && _viewModel.Renderer.UsesNativeWindowPresentation(CharacterRendererTarget.Desktop);
    }

    private void SyncCharacterWindowFrames(bool liveDrag)
    {
        // Frames are synced only in macOS follow-active-desktop mode.
        if (!UsesMacFollowActiveDesktopPanel()) return;

        _characterDisplay?.SyncFollowActiveDesktopFrame(liveDrag);
        _controlDock?.SyncFollowActiveDesktopFrame(liveDrag);
    }

    private static void ActivateWindow(Window? window)
    {
        if (window is null || !window.IsVisible) return;

        // Topmost is cleared before activation, so an activated window such as the chat overlay
        // does not stay pinned above other applications.
        window.Topmost = false;
        window.Activate();
    }

    private (double Width, double Height) ResolveCharacterWindowScreenSize()
    {
        var width = Math.Max(1d, _viewModel.WindowWidth);
        var height = Math.Max(1d, _viewModel.WindowHeight);
        return (width, height);
    }

    private double ResolveCharacterWindowScaling(Screen? screen)
    {
        // The order is the screen's scaling, then the character display's DesktopScaling, then 1.
        if (TryGetValidScaling(screen?.Scaling, out var scaling)) return scaling;
        if (TryGetValidScaling(_characterDisplay?.DesktopScaling, out scaling)) return scaling;

        return 1d;
    }

    private static bool TryGetValidScaling(double? candidate, out double scaling)
    {
        // Null, zero, negative, NaN and infinite candidates are all rejected.
        if (candidate is { } value && value > 0 && !double.IsNaN(value) && !double.IsInfinity(value))
        {
            scaling = value;
            return true;
        }

        // The out value is 1 on failure, so a caller that ignores the result still gets a usable
        // factor.
        scaling = 1d;
        return false;
    }

    private Screen? ResolveCharacterScreen(PixelPoint position)
    {
        var screens = Screens.All;
        // Scaling comes from the character display because the screen is not known yet.
        var scaling = TryGetValidScaling(_characterDisplay?.DesktopScaling, out var value) ? value : 1d;
        // The screen whose working area overlaps the window rectangle most is chosen. A negative
        // or out-of-range index means no match and falls through to the point lookups.
        var autoGroundingTargetIndex = CharacterScreenSelectionService.SelectByLargestIntersection(
            ResolveCharacterWindowRect(position, scaling),
            screens.Select(screen => screen.WorkingArea).ToArray());
        if (autoGroundingTargetIndex >= 0 && autoGroundingTargetIndex < screens.Count)
        {
            return screens[autoGroundingTargetIndex];
        }

        // The fallback chain is the screen under the character's center, then the one under the
        // main window's Position, then the primary screen, then the first listed screen.
        var centerPoint = ResolveCharacterCenterPoint(position, scaling);
        return Screens.ScreenFromPoint(centerPoint)
               ?? Screens.ScreenFromPoint(Position)
               ?? Screens.Primary
               ?? Screens.All.FirstOrDefault();
    }

    private Screen? ResolveCharacterTaskbarScreen()
    {
        var screens = Screens.All;
        // The logical position is used here, not the presented one.
        var logicalPosition = GetLogicalCharacterWindowPosition();
        var scaling = TryGetValidScaling(_characterDisplay?.DesktopScaling, out var value) ? value : 1d;
        var centerPoint = ResolveCharacterCenterPoint(logicalPosition, scaling);
        // Full Bounds, which include the taskbar area, are checked here rather than WorkingArea,
        // so a center over the taskbar still finds its screen.
        var containingIndex = CharacterScreenSelectionService.SelectContainingPoint(
            centerPoint,
            screens.Select(screen => screen.Bounds).ToArray());
        if (containingIndex >= 0 && containingIndex < screens.Count)
        {
            return screens[containingIndex];
        }

        return ResolveCharacterScreen(logicalPosition);
    }

    private PixelPoint ResolveCharacterCenterPoint(PixelPoint position, double scaling)
    {
        // Example: position (100,200) with a 300×400 DIP window at scaling 1.5 gives a 450×600
        // pixel window and a center of (325,500).
        var width = Math.Max(1d, _viewModel.WindowWidth) * scaling;
        var height = Math.Max(1d, _viewModel.WindowHeight) * scaling;
        var centerX = position.X + (width / 2d);
        var centerY = position.Y + (height / 2d);
        return new PixelPoint(
            (int)Math.Round(centerX),
            (int)Math.Round(centerY));
    }

    private PixelRect ResolveCharacterWindowRect(PixelPoint position, double scaling)
    {
        var width = Math.Max(1d, _viewModel.WindowWidth) * scaling;
        var height = Math.Max(1d, _viewModel.WindowHeight) * scaling;
        // The rounded sizes are floored at 1 pixel so the rectangle is never empty.
        return new PixelRect(
            position.X,
            position.Y,
            Math.Max(1, (int)Math.Round(width)),
            Math.Max(1, (int)Math.Round(height)));
    }

    private void SetChatOverlayVisibility(ChatWindowPresentationRequest request)
    {
        // An inactive character display (neither shown nor launching) ends the control session
        // and hides every overlay, whatever the request asked.
        if (!_viewModel.IsCharacterDisplayShowing)
        {
            EndCharacterControlSurfaceSession();
            HideCharacterOverlayWindows(false);
            return;
        }

        if (request.Visible)
        {
            // The order is: begin the session, create the overlays, apply dock visibility, then
            // show the chat. Positioning with chat initialization follows, then the recovery
            // surface, and raising the windows only when requested.
            BeginCharacterControlSurfaceSession();
            CreateOverlayWindows();
            ApplyControlDockVisibility();
            _chatOverlay?.Show();
            // Shown is reported only if Show actually left the overlay visible.
            if (_chatOverlay?.IsVisible == true)
            {
                _viewModel.NotifyIndependentScreenShown(DesktopIndependentScreen.ConversationChatOverlay);
            }

            PositionOverlayWindows(initializeChatPosition: true);
            StartCharacterControlRecoverySurface();
            if (request.ActivateWindow)
            {
                BringCharacterWindowsToFront();
            }
        }
        else
        {
            // Hidden is reported only when the overlay was visible, before hiding it, so repeated
            // hide requests send no duplicate notice.
            if (_chatOverlay?.IsVisible == true)
            {
                _viewModel.NotifyIndependentScreenHidden(DesktopIndependentScreen.ConversationChatOverlay);
            }
            _chatOverlay?.Hide();
        }
    }

    private async void OnCancelCharacterEditorClick(object? sender, RoutedEventArgs e)
    {
        await _viewModel.CancelCharacterEditorAsync();
    }

    private async void OnDeleteCharacterRequested(object? sender, CharacterDeleteRequestedEventArgs e)
    {
        // A declined confirmation stops here. The delete command also runs only if its CanExecute
        // accepts the character.
        if (!await _viewModel.CharactersHome.ShowDeleteConfirmationAsync(e.Character.Name))
        {
            return;
        }

        if (_viewModel.CharactersHome.DeleteCharacterCommand.CanExecute(e.Character))
        {
            await _viewModel.CharactersHome.DeleteCharacterCommand.ExecuteAsync(e.Character);
        }
    }

    private void OnCharacterPurposeFilterMenuItemClick(object? sender, RoutedEventArgs e)
    {
        // The pattern needs a Button with a non-null command; the parameter may be null. The event
        // is marked handled and the flyout closes even when the command does not run.
        if (sender is Button { Command: { } command, CommandParameter: var parameter } && command.CanExecute(parameter))
        {
            command.Execute(parameter);
        }

        e.Handled = true;
        CharacterPurposeFilterButton.Flyout?.Hide();
    }

    private void OnAccountFlyoutOpened(object? sender, EventArgs e)
    {
        _viewModel.IsAccountMenuOpen = true;
    }

    private void OnAccountFlyoutClosed(object? sender, EventArgs e)
    {
        _viewModel.IsAccountMenuOpen = false;
    }

    private void OnAccountMenuItemClick(object? sender, RoutedEventArgs e)
    {
        // Same pattern as the purpose filter: the command runs only when CanExecute agrees, and
        // the account flyout closes either way.
        if (sender is Button { Command: { } command, CommandParameter: var parameter } && command.CanExecute(parameter))
        {
            command.Execute(parameter);
        }

        e.Handled = true;
        AccountMenuButton.Flyout?.Hide();
    }

    private void OnRootPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press inside a TextBox, including on the TextBox itself, keeps its focus. A press
        // elsewhere clears focus if a TextBox holds it.
        if (e.Source is Control sourceControl && sourceControl.FindAncestorOfType<TextBox>(true) is not null)
        {
            return;
        }

        var focusManager = GetTopLevel(this)?.FocusManager;
        if (focusManager?.GetFocusedElement() is TextBox)
        {
            focusManager.Focus(null, NavigationMethod.Pointer);
        }
    }

    private void OpenDebugWindow()
    {
        // Only one debug window exists at a time; a second request reactivates it.
        if (_debugWindow is not null)
        {
            _debugWindow.Activate();
            return;
        }

        _debugWindow = new DebugWindow
        {
            DataContext = _viewModel,
        };
        AttachLocalPushToTalkWindow(_debugWindow);
        // The Closed handler detaches itself and clears the field so the next request builds a new
        // window.
        _debugWindow.Closed += OnDebugWindowClosed;
        _debugWindow.Show();
    }

    private void OnDebugWindowClosed(object? sender, EventArgs e)
    {
        if (_debugWindow is not null)
        {
            _debugWindow.Closed -= OnDebugWindowClosed;
        }

        _debugWindow = null;
    }

    private void OnWorkerAttentionSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name means all properties may have changed, so the behavior is reapplied
        // in that case as well.
        if (e.PropertyName is null or "KeepWorkChatVisibleWhenInactive")
        {
            ApplyWorkChatStayVisibleBehavior();
        }
    }

    private void ApplyWorkChatStayVisibleBehavior()
    {
        _workChatWindow?.SetKeepVisibleWhenInactive(_viewModel.WorkerAttention.KeepWorkChatVisibleWhenInactive);
    }

    private void PresentWorkerAttention(Taldevan.Desktop.Features.WorkChat.Services.WorkerAttentionCue cue)
    {
        // Notifications are shown only when the OS notification setting is on.
        if (!_viewModel.WorkerAttention.ShowOsNotification)
        {
            return;
        }

        // The work chat window owns the notification when it is visible; otherwise the main window
        // does.
        Window? owner = _workChatWindow?.IsVisible == true ? _workChatWindow : this;
        Taldevan.Desktop.Features.WorkChat.Services.WorkerOsNotificationService.Show(owner, cue);
    }
}
