/*
 * Hosts the desktop character renderer's web view in a window and keeps the window's native mouse
 * pass-through state in step with renderer events. The constructor attaches the renderer and
 * subscribes to its interaction, pointer-hit, pointer-capture and transport-reset events. Each
 * handler ignores targets other than Desktop, updates the shared input gate on the UI thread and
 * then reapplies the mouse mode. OnOpened applies native window settings and attaches the wheel
 * suppressor and pointer tracker, while HideOverlay and OnClosed undo that state. On macOS,
 * follow-desktop changes swap the tracked source window handle, release the previous one and
 * republish dock overlay capability.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;
using System.ComponentModel;
using System;
using System.Runtime.InteropServices;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Views;

internal static class CharacterControlDockPlatformDetector
{
    /// <summary>
    /// Maps the running OS to a dock platform value; any OS other than Windows or macOS, such as
    /// Linux, yields Unsupported.
    /// </summary>
    internal static CharacterControlDockPlatform DetectCurrent()
    {
        if (OperatingSystem.IsWindows())
        {
            return CharacterControlDockPlatform.Windows;
        }

        if (OperatingSystem.IsMacOS())
        {
            return CharacterControlDockPlatform.MacOS;
        }

        return CharacterControlDockPlatform.Unsupported;
    }

    /// <summary>
    /// Returns true for Windows and MacOS, so Unsupported gives false.
    /// </summary>
    internal static bool SupportsDismissControl(CharacterControlDockPlatform platform)
    {
        return platform is CharacterControlDockPlatform.Windows
            or CharacterControlDockPlatform.MacOS;
    }
}

public partial class CharacterDisplayWindow : Window
{
    /// <summary>
    /// Shared session, attached to the web view in the constructor and detached in OnClosed.
    /// </summary>
    private readonly CharacterRendererSession _renderer;
    private readonly CharacterPointerTracker _pointerTracker;
    private readonly WindowsCharacterDisplayScaleWheelSuppressor _windowsCharacterDisplayScaleWheelSuppressor;
    private readonly IDockOverlayCapabilityPublisher? _dockOverlayCapabilityPublisher;
    /// <summary>
    /// Every renderer event handler writes its state here, and ApplyMouseEventMode reads the
    /// combined ShouldIgnoreMouseEvents result from it.
    /// </summary>
    private readonly CharacterInputTransparencyGate _inputTransparencyGate = new();
    /// <summary>
    /// Holds the macOS source window handle so ApplyDesktopFollowMode can release the previous
    /// handle when a new one arrives.
    /// </summary>
    private readonly MacSourceWindowHandleTracker _macSourceWindowHandleTracker = new();
    /// <summary>
    /// Created on the first environment request and disposed in OnClosed after the renderer has
    /// been detached.
    /// </summary>
    private IDisposable? _webViewCom;
    /// <summary>
    /// Last applied pass-through value; it starts true, so the window ignores the mouse until the
    /// gate says otherwise.
    /// </summary>
    private bool _ignoresMouseEvents = true;
    private bool _followActiveDesktop = true;

    /// <summary>
    /// Creates its own renderer session and passes no capability publisher, so every publish call
    /// below is skipped through ?.
    /// </summary>
    public CharacterDisplayWindow()
        : this(new CharacterRendererSession())
    {
    }

    public CharacterDisplayWindow(CharacterRendererSession renderer)
        : this(renderer, null)
    {
    }

    /// <summary>
    /// The tracker and suppressor are built from the renderer before InitializeComponent, and
    /// EnvironmentRequested is subscribed before Attach, so the handler is in place if attaching
    /// starts environment creation.
    /// </summary>
    internal CharacterDisplayWindow(CharacterRendererSession renderer, IDockOverlayCapabilityPublisher? dockOverlayCapabilityPublisher)
    {
        _renderer = renderer;
        _dockOverlayCapabilityPublisher = dockOverlayCapabilityPublisher;
        _pointerTracker = new CharacterPointerTracker(renderer);
        _windowsCharacterDisplayScaleWheelSuppressor = new WindowsCharacterDisplayScaleWheelSuppressor(_renderer.TryPublishNativeCharacterDisplayScaleRequest);
        InitializeComponent();
        CharacterDisplayWebView.EnvironmentRequested += OnCharacterDisplayEnvironmentRequested;
        _renderer.Attach(CharacterRendererTarget.Desktop, CharacterDisplayWebView);
        _renderer.WindowInteractionStateChanged += OnWindowInteractionStateChanged;
        _renderer.PointerHitStateChanged += OnPointerHitStateChanged;
        _renderer.PointerHitStateInvalidated += OnPointerHitStateInvalidated;
        _renderer.PointerCaptureStateChanged += OnPointerCaptureStateChanged;
        _renderer.TransportResetStarted += OnTransportResetStarted;
    }

    /// <summary>
    /// Native window settings need the platform handle, which is requested only after base.OnOpened
    /// has run.
    /// </summary>
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        ApplyMouseEventMode();
        WindowsWindowInterop.SetNoActivate(TryGetPlatformHandle(), true);
        WindowsWindowInterop.EnforceTopmost(TryGetPlatformHandle());
        ApplyDesktopFollowMode();
        // The hook is attached only on Windows; a failure is reported with the native error code
        // and the window still opens.
        if (OperatingSystem.IsWindows() && !_windowsCharacterDisplayScaleWheelSuppressor.TryAttach(this, out var error))
        {
            DiagnosticsBootstrap.CaptureHandledException(
                "windows_character_scale_wheel_hook_attach",
                new Win32Exception(error, "Windowsのキャラクター拡大縮小入力フックを開始できませんでした。"));
        }
        _pointerTracker.Attach(this);
    }

    /// <summary>
    /// Teardown mirrors the constructor and OnOpened: the suppressor is disarmed before disposal,
    /// capability is withdrawn, handlers are removed before Detach, and COM is released last.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _windowsCharacterDisplayScaleWheelSuppressor.Disarm();
        _windowsCharacterDisplayScaleWheelSuppressor.Dispose();
        _pointerTracker.Dispose();
        ReleaseMacWindowHost();
        _dockOverlayCapabilityPublisher?.Publish(false);
        CharacterDisplayWebView.EnvironmentRequested -= OnCharacterDisplayEnvironmentRequested;
        _renderer.WindowInteractionStateChanged -= OnWindowInteractionStateChanged;
        _renderer.PointerHitStateChanged -= OnPointerHitStateChanged;
        _renderer.PointerHitStateInvalidated -= OnPointerHitStateInvalidated;
        _renderer.PointerCaptureStateChanged -= OnPointerCaptureStateChanged;
        _renderer.TransportResetStarted -= OnTransportResetStarted;
        _renderer.Detach(CharacterRendererTarget.Desktop, CharacterDisplayWebView);
        _webViewCom?.Dispose();
        _webViewCom = null;
        base.OnClosed(e);
    }

    private void OnCharacterDisplayEnvironmentRequested(object? sender, WebViewEnvironmentRequestedEventArgs e)
    {
        // Avalonia 12 の NativeWebView は環境作成前に COM を初期化する契約を持つため、描画ウィンドウの寿命に連動させる。
        _webViewCom ??= WindowsComInitialization.InitializeForWebView();
        WindowsWebViewEnvironment.Configure(e);
    }

    /// <summary>
    /// Renderer events are marshalled with Post so the gate and the native calls run on the UI
    /// thread.
    /// </summary>
    private void OnWindowInteractionStateChanged(WindowInteractionStateEvent state)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _inputTransparencyGate.SetInteractionMode(state.Mode);
            ApplyMouseEventMode();
        });
    }

    private void OnPointerHitStateChanged(RendererPointerHitStateEvent state)
    {
        if (state.Target != CharacterRendererTarget.Desktop)
        {
            return;
        }
        // A miss is rejected at once on the calling thread, before the posted callback can run.
        if (!state.Hit)
        {
            _windowsCharacterDisplayScaleWheelSuppressor.RejectPointerHitPreservingActiveGesture();
        }

        Dispatcher.UIThread.Post(() =>
        {
            // Stale hit events are dropped here, so an older event cannot overwrite newer gate
            // state.
            if (!_renderer.IsCurrentRendererPointerHitInput(state))
            {
                return;
            }

            _inputTransparencyGate.SetPointerHit(state.Hit);
            if (state.Hit)
            {
                _windowsCharacterDisplayScaleWheelSuppressor.Arm(state);
            }
            else
            {
                _windowsCharacterDisplayScaleWheelSuppressor.RejectPointerHitPreservingActiveGesture();
            }
            ApplyMouseEventMode();
        });
    }

    /// <summary>
    /// The suppressor is paused at once, while the gate's hit flag is cleared later on the UI
    /// thread until a new hit event arrives.
    /// </summary>
    private void OnPointerHitStateInvalidated(CharacterRendererTarget target)
    {
        if (target != CharacterRendererTarget.Desktop)
        {
            return;
        }

        _windowsCharacterDisplayScaleWheelSuppressor.PauseApplicationUntilPointerHitRevalidated();
        Dispatcher.UIThread.Post(() =>
        {
            _inputTransparencyGate.SetPointerHit(false);
            ApplyMouseEventMode();
        });
    }

    private void OnPointerCaptureStateChanged(RendererPointerCaptureStateEvent state)
    {
        if (state.Target != CharacterRendererTarget.Desktop)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (!_renderer.IsCurrentRendererPointerCaptureInput(state))
            {
                return;
            }

            _inputTransparencyGate.SetPointerCaptureActive(state.Active);
            ApplyMouseEventMode();
        });
    }

    private void OnTransportResetStarted(CharacterRendererTarget target, EndpointResetOperationSnapshot _)
    {
        if (target != CharacterRendererTarget.Desktop)
        {
            return;
        }

        // Disarming happens synchronously, before the gate reset is posted to the UI thread.
        _windowsCharacterDisplayScaleWheelSuppressor.Disarm();
        // リセット後に汎用加速を続けると、切替後のアプリでも同じスクロールが拡大されるため。
        // 前セッションのホールド解除と誤配線が同時に起きても、拡大より通常スクロール復旧を優先する。
        Dispatcher.UIThread.Post(() =>
        {
            _inputTransparencyGate.ResetPointerInteraction();
            ApplyMouseEventMode();
        });
    }

    /// <summary>
    /// The same flag goes to both platform interops, and global click forwarding is enabled exactly
    /// when the window ignores mouse events.
    /// </summary>
    private void ApplyMouseEventMode()
    {
        _ignoresMouseEvents = _inputTransparencyGate.ShouldIgnoreMouseEvents;
        var handle = TryGetPlatformHandle();
        MacWindowInputInterop.SetIgnoresMouseEvents(handle, _ignoresMouseEvents);
        WindowsWindowInterop.SetIgnoresMouseEvents(handle, _ignoresMouseEvents);
        _pointerTracker.SetGlobalClickForwardingEnabled(_ignoresMouseEvents);
    }

    public void SetFollowActiveDesktop(bool followActiveDesktop)
    {
        _followActiveDesktop = followActiveDesktop;
        ApplyDesktopFollowMode();
    }

    /// <summary>
    /// Forwards the live-drag flag to the macOS interop with the current window handle.
    /// </summary>
    public void SyncFollowActiveDesktopFrame(bool liveDrag)
    {
        MacWindowInputInterop.SyncFollowActiveDesktopFrame(TryGetPlatformHandle(), liveDrag);
    }

    /// <summary>
    /// Clears input state and withdraws capability like OnClosed, but keeps the event subscriptions
    /// and the renderer attachment so the window can be shown again.
    /// </summary>
    public void HideOverlay()
    {
        _windowsCharacterDisplayScaleWheelSuppressor.Disarm();
        _inputTransparencyGate.ResetPointerInteraction();
        ApplyMouseEventMode();
        ReleaseMacWindowHost();
        _dockOverlayCapabilityPublisher?.Publish(false);
        Hide();
    }

    private void ApplyDesktopFollowMode()
    {
        var handle = TryGetPlatformHandle();
        // The transition is inspected before SetFollowActiveDesktop changes anything, so the
        // policy compares the previous eligibility and tracked handle with the inspected ones.
        var transitionInspected = MacWindowInputInterop.TryInspectFollowActiveDesktopTransition(
            handle,
            _followActiveDesktop,
            out var inspectedSourceHandle,
            out var sourceReleasable);
        var dockOverlayCapabilityWasEligible = _dockOverlayCapabilityPublisher?.CaptureSnapshot()?.IsEligible == true;
        if (MacDockOverlayCapabilityTransitionPolicy.RequiresInvalidation(
            dockOverlayCapabilityWasEligible,
            transitionInspected,
            _macSourceWindowHandleTracker.Current,
            inspectedSourceHandle,
            sourceReleasable))
        {
            // Capability is withdrawn first; the final Publish below then reports the new follow
            // state.
            _dockOverlayCapabilityPublisher?.Publish(false);
        }

        var followActive = MacWindowInputInterop.SetFollowActiveDesktop(handle, _followActiveDesktop, out var sourceHandle);
        // A zero handle means no new source, so the tracker keeps its current handle.
        if (sourceHandle != IntPtr.Zero)
        {
            // Replace returns the handle it displaced, which is released without a window handle.
            // For example, if handle A is tracked and B arrives, B is stored and A is released.
            var previousHandle = _macSourceWindowHandleTracker.Replace(sourceHandle);
            if (previousHandle != IntPtr.Zero)
            {
                MacWindowInputInterop.ReleaseFollowActiveDesktop(null, previousHandle);
            }
        }
        // The pass-through flag is reapplied after the follow-mode change.
        MacWindowInputInterop.SetIgnoresMouseEvents(handle, _ignoresMouseEvents);
        _dockOverlayCapabilityPublisher?.Publish(followActive);
    }

    /// <summary>
    /// Called from both HideOverlay and OnClosed, passing the window handle together with the
    /// source handle taken from the tracker.
    /// </summary>
    private void ReleaseMacWindowHost()
    {
        MacWindowInputInterop.ReleaseFollowActiveDesktop(TryGetPlatformHandle(), _macSourceWindowHandleTracker.Take());
    }
}
