/*
 * Main desktop shell window: it links the view model's events to the character display, overlay,
 * dock, chat, voice and debug windows, and tears them down on exit. The constructor attaches the
 * handlers, and CompleteWindowShutdownUi detaches them once, guarded by
 * _windowShutdownUiCompleted. Most handlers check that flag before doing anything. Closing first
 * passes through a gated, cancellable confirmation flow that flushes saves and disposes the view
 * model before the real Close. Screen changes, dock-overlay capability changes and native landing
 * receipt requests are each posted to the UI dispatcher and coalesced, so the work runs once per
 * burst.
 */
using System;
using System.CodeDom.Compiler;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Threading;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Diagnostics.Analytics;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.Shell.ViewModels;
using Taldevan.Desktop.Features.Shell.WindowOrchestration;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Views;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Voice.Views;
using Taldevan.Desktop.Features.WorkChat.Services;
using Taldevan.Desktop.Features.WorkChat.Views;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Markup.Xaml;       

namespace Taldevan.Desktop.Features.Shell.Views;

/// <summary>
/// Hosts the Avalonia native UI shell for the desktop renderer.
/// </summary>
/// <remarks>
/// The window owns presentation-side concerns only: native dialog interop and UI shut-
/// down ordering. Desktop runtime orchestration, Taldevan connectivity, and character
/// domain state remain in the view model and inject adapters into this native shell.
/// </remarks>
public partial class MainWindow : Window
{
    private const string TraceEnvironmentVariable = "DALDALIX_DESKTOP_TRACE_WINDOW_BEHAVIOR";
    /// <summary>
    /// Cap on landing readback retries. The count lives in _nativeWindowLandingReadbackRetryCount
    /// and is reset to zero whenever a new landing request arrives.
    /// </summary>
    private const int NativeWindowLandingReadbackRetryLimit = 4;

    /// <summary>
    /// Wait, through DispatcherTimer.RunOnce, between a readback that must be retried and the
    /// moment it is queued again.
    /// </summary>
    private static readonly TimeSpan NativeWindowLandingReadbackRetryDelay =
        TimeSpan.FromMilliseconds(16);

    private readonly MainWindowViewModel _viewModel;
    private readonly ApplicationShutdownGate _shutdownGate;
    private readonly CharacterControlSurfaceState _characterControlSurfaceState;
    private readonly WindowsTaskbarControlPlacementRefreshGate _taskbarControlsRefreshGate;
    private readonly INativeWindowPresentationHost _nativeWindowPresentationHost;
    private readonly DispatcherTimer _taskbarControlsRefreshTimer;
    private readonly MacMenuBarControlSurfaceService? _macMenuBarControlSurfaceService;
    private CharacterDisplayWindow? _characterDisplay;
    private ChatOverlayWindow? _chatOverlay;
    /// <summary>
    /// Tracks whether the chat overlay has been given its first position.
    /// </summary>
    private bool _chatOverlayPositionInitialized;
    private WorkChatWindow? _workChatWindow;
    private VoicepacketCreationWindow? _voicepacketCreationWindow;
    private CharacterControlDockWindow? _controlDock;
    private CharacterTaskbarControlsWindow? _taskbarControls;
    private nint _taskbarControlsOwnerHandle;
    private PixelRect? _taskbarControlsMonitorBounds;
    /// <summary>
    /// Generation counters separate one taskbar-controls or control-surface session from the next.
    /// </summary>
    private long _taskbarControlsSessionGeneration;
    private long _characterControlSurfaceSessionGeneration;
    private DebugWindow? _debugWindow;
    private DesktopGroundingRuntimeHost? _groundingRuntimeHost;
    private CharacterDisplayWindow? _groundingRuntimeWindow;
    /// <summary>
    /// A character display whose grounding scaling still needs reevaluation.
    /// </summary>
    private CharacterDisplayWindow? _pendingGroundingScalingReevaluationWindow;
    private Screens? _subscribedScreens;
    private readonly DockOverlayCapabilityRefreshGate _dockOverlayCapabilityRefreshGate;
    /// <summary>
    /// True while a FlushDockOverlayCapabilityChange post is pending, so a burst of capability
    /// changes produces a single flush.
    /// </summary>
    private bool _dockOverlayCapabilityRefreshQueued;
    /// <summary>
    /// Readiness flag passed to the dock overlay gate. The flush requires it to be true.
    /// </summary>
    private bool _desktopGroundingWindowReady;
    private bool _overlayEventsHooked;
    /// <summary>
    /// Set only after the shutdown sequence finishes. It lets the final Close() pass through
    /// OnClosing instead of being cancelled again.
    /// </summary>
    private bool _allowClose;
    private bool _windowShutdownUiCompleted;
    private readonly ApplicationCloseFlowGate _closeFlowGate;
    /// <summary>
    /// Each event pair holds the latest active event and the copy applied to window positions. The
    /// applied copy advances only while no character window drag is active.
    /// </summary>
    private MotionWindowPresentationEvent? _motionWindowPresentation;
    private MotionWindowPresentationEvent? _appliedMotionWindowPresentation;
    private CharacterVisualTopEvent? _characterVisualTop;
    private CharacterVisualTopEvent? _appliedCharacterVisualTop;
    private NativeWindowLandingPresentationRequest? _nativeWindowLandingPresentationRequest;
    /// <summary>
    /// Window generation and observation revision recorded when the landing request was accepted.
    /// </summary>
    private long _nativeWindowLandingPresentationRequestWindowGeneration;
    private long _nativeWindowLandingPresentationRequestObservationRevisionHighWater;
    /// <summary>
    /// True while a readback post is on the dispatcher, so at most one is pending.
    /// </summary>
    private bool _nativeWindowLandingPresentationReadbackQueued;
    private int _nativeWindowLandingReadbackRetryCount;
    private long _characterDisplayWindowGeneration;
    private long _nativeWindowPresentationObservationRevision;
    private NativeWindowPresentationFrameSnapshot? _lastNativeWindowPresentationFrame;
    private bool _hasLogicalCharacterWindowGeometry;
    private PixelPoint _lastLogicalCharacterWindowPosition;
    private double _lastLogicalCharacterWindowWidth;
    private double _lastLogicalCharacterWindowHeight;
    private IGlobalPushToTalkShortcutService? _globalPushToTalkShortcutService;
    private LocalPushToTalkWindowInputRouter? _localPushToTalkInputRouter;
    private GlobalPushToTalkShortcutRegistrationResult _globalPushToTalkAttachResult;
    private DispatcherTimer? _pushToTalkIndicatorTimer;
    private PushToTalkIndicatorViewModel? _pushToTalkIndicatorViewModel;
    private PushToTalkIndicatorWindow? _pushToTalkIndicatorWindow;
    /// <summary>
    /// Push-to-talk edge, physical, capture, mode and screen generation counters tell stale
    /// asynchronous results apart from current ones.
    /// </summary>
    private Task<bool>? _pushToTalkBeginTask;
    private bool _isPushToTalkPhysicalKeyDown;
    private bool _isPushToTalkCaptureActive;
    private bool _ignorePushToTalkPressUntilRelease;
    private long _pushToTalkEdgeGeneration;
    private long _pushToTalkPhysicalGeneration;
    private long _pushToTalkCaptureGeneration;
    private long _pushToTalkModeGeneration;
    private long _pushToTalkPressedScreenGeneration;
    private PixelRect? _pushToTalkPressedScreenBounds;
    private PushToTalkShortcut? _pushToTalkPressedShortcut;
    private string _observedVoiceInputMode = VoiceInputModes.ClickToggle;
    private bool _observedGlobalShortcutEnabled;
    private int _pushToTalkUiShutdown;

    public MainWindow()
        : this(new MainWindowViewModel())
    {
    }

    internal MainWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // Every sidebar item gets a button from BuildSidebarNavItemButton. The item data passed to
        // the template is ignored.
        SidebarNavItems.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildSidebarNavItemButton());
        _shutdownGate = new ApplicationShutdownGate(ApplicationShutdownTimeout);
        _closeFlowGate = new ApplicationCloseFlowGate();
        _characterControlSurfaceState = new CharacterControlSurfaceState();
        _taskbarControlsRefreshGate = new WindowsTaskbarControlPlacementRefreshGate();
        // Chooses the native presentation host for the running operating system.
        _nativeWindowPresentationHost = NativeWindowPresentationHostFactory.CreateForCurrentPlatform();
        _dockOverlayCapabilityRefreshGate = new DockOverlayCapabilityRefreshGate();
        _taskbarControlsRefreshTimer = new DispatcherTimer { Interval = TaskbarControlsRefreshInterval };
        // Exists only on macOS. Every later use is guarded by a null check.
        _macMenuBarControlSurfaceService = OperatingSystem.IsMacOS() ? new MacMenuBarControlSurfaceService() : null;

        // Every handler attached here is detached again in CompleteWindowShutdownUi.
        _viewModel.DebugWindowRequested += OpenDebugWindow;
        _viewModel.CharacterWindowsRequested += ShowCharacterWindows;
        _viewModel.CharacterWindowsCloseRequested += CloseCharacterWindows;
        _viewModel.CharacterWindowBehaviorChanged += ApplyCharacterWindowBehavior;
        _viewModel.DockOverlayCapability.Changed += OnDockOverlayCapabilityChanged;
        _viewModel.WorkChatWindowRequested += OpenWorkChatWindow;
        _viewModel.Voicepackets.Creation.WindowRequested += PresentVoicepacketCreationWindow;
        _viewModel.UserAlertRequested += ShowUserAlert;
        _viewModel.WorkerAttentionRequested += PresentWorkerAttention;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _viewModel.WorkerAttention.PropertyChanged += OnWorkerAttentionSettingsChanged;
        _viewModel.Renderer.MotionWindowPresentationChanged += OnMotionWindowPresentationChanged;
        _viewModel.Renderer.CharacterVisualTopChanged += OnCharacterVisualTopChanged;
        _viewModel.Renderer.CharacterContextMenuRequested += OnCharacterContextMenuRequested;
        _viewModel.NativeWindowLandingPresentationReceiptBridge.ReceiptRequested +=
            OnNativeWindowLandingPresentationReceiptRequested;
        Activated += OnWindowActivated;
        // Sets up the push-to-talk UI part here. Its native part is initialized in OnOpened after
        // the view model has started.
        InitializePushToTalkUi();
        _taskbarControlsRefreshTimer.Tick += OnTaskbarControlsRefreshTick;
        if (_macMenuBarControlSurfaceService is not null)
        {
            _macMenuBarControlSurfaceService.LayoutChanged += OnMacMenuBarControlSurfaceLayoutChanged;
        }
    }

    /// <summary>
    /// Opens the native shell once Avalonia exposes platform screen information.
    /// </summary>
    protected override async void OnOpened(EventArgs e)
    {
        // The order matters. Screens is subscribed first, then the view model starts, then
        // push-to-talk native setup runs, and only then is the previous character display session
        // recovered. ConfigureAwait(true) keeps each continuation on the UI thread. This is async
        // void, so an exception from any step is not caught here.
        base.OnOpened(e);
        SubscribeToScreenChanges();
        await _viewModel.StartAsync().ConfigureAwait(true);
        await InitializePushToTalkNativeAsync().ConfigureAwait(true);
        await _viewModel.RecoverPreviousCharacterDisplaySessionAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Delays closing until queued writes finish and independent companion windows
    /// have each registered a visual-close intention. UI is torn down first; model,
    /// disk, and message-engine shutdown then runs concurrently during application
    /// termination.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Reached from the Close() call at the end of ConfirmAndCloseAsync, after all shutdown
        // work is done.
        if (_allowClose)
        {
            base.OnClosing(e);
            return;
        }

        // Every close attempt made before approval is cancelled. The window closes only through
        // ConfirmAndCloseAsync.
        e.Cancel = true;
        // Stops a second close flow from starting while one is already running. Repeated close
        // requests are cancelled and ignored.
        if (!_closeFlowGate.TryBegin())
        {
            return;
        }

        // Fire-and-forget. ConfirmAndCloseAsync handles its own exceptions.
        _ = ConfirmAndCloseAsync();
    }

    private async Task ConfirmAndCloseAsync()
    {
        // Separates a failure before the user approved exit (the window stays open) from one after
        // it (the window still closes).
        var exitApproved = false;
        try
        {
            // Either confirmation can decline the exit. Returning leaves _allowClose false, so the
            // finally block resets the gate and a later close can try again.
            if (!await _viewModel.Voicepackets.Creation.ConfirmVoicepacketCreationInterruptionForAppExitAsync()
                    .ConfigureAwait(true))
            {
                return;
            }

            if (!await _viewModel.ConfirmAuthoringInterruptionAsync(
                    Characters.Authoring.AuthoringInterruptionKind.AppExit).ConfigureAwait(true))
            {
                return;
            }

            exitApproved = true;
            // Shutdown order: prepare push-to-talk, flush its pending saves, tear down the UI,
            // then dispose the view model under the shutdown gate and its timeout. Only after all
            // of that is the close allowed.
            PreparePushToTalkUiForShutdown();
            await _viewModel.PushToTalk.FlushPendingSavesAsync().ConfigureAwait(true);
            CompleteWindowShutdownUi();
            await _shutdownGate.RunAsync(() => _viewModel.DisposeAsync().AsTask()).ConfigureAwait(true);
            _allowClose = true;
            Close();
        }
        catch (Exception exception)
        {
            // Once exit has been approved, a failure still completes UI teardown and closes the
            // window, skipping any view-model disposal that was left unfinished.
            DiagnosticsBootstrap.CaptureHandledException("desktop_close_flow", exception);
            if (exitApproved)
            {
                CompleteWindowShutdownUi();
                _allowClose = true;
                Close();
            }
        }
        finally
        {
            // Reset only when the window will stay open. Otherwise the gate stays taken for the
            // rest of the window's life.
            if (!_allowClose)
            {
                _closeFlowGate.Reset();
            }
        }
    }

    /// <summary>
    /// Completes window lifetime handoff once Avalonia has closed the window.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        // A no-op when the close flow has already run it. The call covers any path that reaches
        // OnClosed first.
        CompleteWindowShutdownUi();
        base.OnClosed(e);
    }

    private void CompleteWindowShutdownUi()
    {
        // Idempotent. The flag is set before any work, so reentrant calls and handlers that check
        // it stop at once.
        if (_windowShutdownUiCompleted)
        {
            return;
        }

        _windowShutdownUiCompleted = true;
        // Each risky step below is wrapped in RunShutdownAction, so one failing window close does
        // not skip the rest.
        ShutdownPushToTalkUi();
        // Clears grounding readiness and syncs the dock overlay gate before the grounding host is
        // detached.
        MarkDesktopGroundingWindowNotReady();
        SetNativeWindowLandingPresentationReceiptEnabled(false);
        UnsubscribeFromScreenChanges();
        // Tells the view model that each independent screen is hidden before those windows are
        // closed.
        RunShutdownAction(() => _viewModel.NotifyIndependentScreenHidden(
            DesktopIndependentScreen.ConversationChatOverlay));
        RunShutdownAction(() => _viewModel.NotifyIndependentScreenHidden(
            DesktopIndependentScreen.WorkChatWindow));
        RunShutdownAction(() => _viewModel.NotifyIndependentScreenHidden(
            DesktopIndependentScreen.VoicepacketCreationWindow));
        // These two handlers are not attached in the constructor, but they are detached here as
        // well.
        _viewModel.OverlayPlacementChangedWithOrigin -= PositionOverlayWindows;
        _viewModel.ChatOverlayVisibilityChanged -= SetChatOverlayVisibility;
        _viewModel.DebugWindowRequested -= OpenDebugWindow;
        _viewModel.CharacterWindowsRequested -= ShowCharacterWindows;
        _viewModel.CharacterWindowsCloseRequested -= CloseCharacterWindows;
        _viewModel.CharacterWindowBehaviorChanged -= ApplyCharacterWindowBehavior;
        _viewModel.DockOverlayCapability.Changed -= OnDockOverlayCapabilityChanged;
        _viewModel.WorkChatWindowRequested -= OpenWorkChatWindow;
        _viewModel.Voicepackets.Creation.WindowRequested -= PresentVoicepacketCreationWindow;
        _viewModel.UserAlertRequested -= ShowUserAlert;
        _viewModel.WorkerAttentionRequested -= PresentWorkerAttention;
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel.WorkerAttention.PropertyChanged -= OnWorkerAttentionSettingsChanged;
        _viewModel.Renderer.MotionWindowPresentationChanged -= OnMotionWindowPresentationChanged;
        _viewModel.Renderer.CharacterVisualTopChanged -= OnCharacterVisualTopChanged;
        _viewModel.Renderer.CharacterContextMenuRequested -= OnCharacterContextMenuRequested;
        _viewModel.NativeWindowLandingPresentationReceiptBridge.ReceiptRequested -=
            OnNativeWindowLandingPresentationReceiptRequested;
        Activated -= OnWindowActivated;
        EndCharacterControlSurfaceSession();
        _taskbarControlsRefreshTimer.Tick -= OnTaskbarControlsRefreshTick;
        if (_macMenuBarControlSurfaceService is not null)
        {
            _macMenuBarControlSurfaceService.LayoutChanged -= OnMacMenuBarControlSurfaceLayoutChanged;
            RunShutdownAction(_macMenuBarControlSurfaceService.Dispose);
        }
        // The grounding runtime host is detached before the character display it drives is closed.
        RunShutdownAction(DetachDesktopGroundingRuntimeHost);
        RunShutdownAction(() => _characterDisplay?.Close());
        RunShutdownAction(() => _chatOverlay?.CloseForShutdown());
        RunShutdownAction(() => _workChatWindow?.CloseForShutdown());
        RunShutdownAction(() => _voicepacketCreationWindow?.CloseForApprovedExit());
        RunShutdownAction(CloseControlDockWindow);
        RunShutdownAction(CloseTaskbarControlsWindow);
        RunShutdownAction(() => _debugWindow?.Close());
    }

    private void SubscribeToScreenChanges()
    {
        // Stops a late call from subscribing again after teardown.
        if (_windowShutdownUiCompleted)
        {
            return;
        }

        var screens = Screens;
        // Same Screens instance: already subscribed. A different instance is unsubscribed first,
        // so only one Screens object holds the handler.
        if (ReferenceEquals(_subscribedScreens, screens))
        {
            return;
        }

        UnsubscribeFromScreenChanges();
        screens.Changed += OnScreensChanged;
        _subscribedScreens = screens;
    }

    private void UnsubscribeFromScreenChanges()
    {
        var screens = _subscribedScreens;
        // The field is cleared before detaching, so a second call does nothing.
        _subscribedScreens = null;
        if (screens is not null)
        {
            screens.Changed -= OnScreensChanged;
        }
    }

    private void OnScreensChanged(object? sender, EventArgs e)
    {
        // On macOS, the menu-bar control surface is revalidated only while a control surface
        // session is active.
        if (!_windowShutdownUiCompleted &&
            _characterControlSurfaceState.IsSessionActive &&
            _macMenuBarControlSurfaceService is not null)
        {
            ApplyMacMenuBarControlSurfaceLayout(_macMenuBarControlSurfaceService.Revalidate());
        }

        // Placement work runs only when a grounding host exists and its window is both visible and
        // the current character display.
        if (_windowShutdownUiCompleted || _groundingRuntimeHost is null ||
            _groundingRuntimeWindow is not { IsVisible: true } ||
            !ReferenceEquals(_characterDisplay, _groundingRuntimeWindow))
        {
            return;
        }

        // Screen geometry changed, so any pending landing request no longer matches what will be
        // on screen.
        InvalidateNativeWindowLandingPresentationRequest("screens-changed");
        // The capability revision is compared before and after ApplyCharacterWindowBehavior. If it
        // moved, for example from 7 to 8, the direct reevaluation is skipped and placement is left
        // to the capability Changed path.
        var snapshot = _viewModel.DockOverlayCapability.CaptureSnapshot();
        ApplyCharacterWindowBehavior();
        if (_viewModel.DockOverlayCapability.CaptureSnapshot().Revision != snapshot.Revision)
        {
            return;
        }
        _viewModel.ReevaluateCharacterWindowPlacement(SettleOrigin.ScreensChanged);
    }

    private void OnDockOverlayCapabilityChanged(DockOverlayCapabilitySnapshot snapshot)
    {
        if (_windowShutdownUiCompleted)
        {
            return;
        }

        // The gate records the snapshot and readiness. It returns false when no refresh is needed.
        if (!_dockOverlayCapabilityRefreshGate.Observe(snapshot, _desktopGroundingWindowReady))
        {
            return;
        }

        // Coalesces changes. Any snapshots arriving before the posted flush runs are served by
        // that one flush.
        if (_dockOverlayCapabilityRefreshQueued)
        {
            return;
        }

        _dockOverlayCapabilityRefreshQueued = true;
        // Background priority lets higher-priority dispatcher work, such as layout and input, run
        // before placement is reevaluated.
        Dispatcher.UIThread.Post(
            FlushDockOverlayCapabilityChange,
            DispatcherPriority.Background);
    }

    private void FlushDockOverlayCapabilityChange()
    {
        // Cleared first, so a change arriving during the flush can queue a fresh one.
        _dockOverlayCapabilityRefreshQueued = false;
        // Conditions are checked again because state may have changed between the post and now.
        // TryConsume takes the pending refresh out of the gate, and its snapshot is not used
        // further.
        if (_windowShutdownUiCompleted ||
            !_desktopGroundingWindowReady ||
            _groundingRuntimeHost is null ||
            _groundingRuntimeWindow is not { IsVisible: true } ||
            !ReferenceEquals(_characterDisplay, _groundingRuntimeWindow) ||
            !_dockOverlayCapabilityRefreshGate.TryConsume(out var snapshot))
        {
            return;
        }

        _viewModel.ReevaluateCharacterWindowPlacementAfterGroundingBarrier();
    }

    private void MarkDesktopGroundingWindowNotReady()
    {
        _desktopGroundingWindowReady = false;
        // Feeds the gate the current snapshot with readiness false, so its record matches the
        // not-ready state. The result is ignored because nothing is queued here.
        _dockOverlayCapabilityRefreshGate.Observe(
            _viewModel.DockOverlayCapability.CaptureSnapshot(),
            false);
    }

    private static void RunShutdownAction(Action action)
    {
        try
        {
            // Exceptions are captured for diagnostics and swallowed, so shutdown continues.
            action();
        }
        catch (Exception exception)
        {
            DiagnosticsBootstrap.CaptureHandledException("desktop_window_shutdown", exception);
        }
    }

    /// <summary>
    /// Keeps the floating overlay layering aligned with the selected animation mode
    /// and checks for updates when the desktop shell comes back into view.
    /// </summary>
    private async void OnWindowActivated(object? sender, EventArgs e)
    {
        // This is async void. Only OperationCanceledException is swallowed; any other exception
        // from the update or entitlement checks is not caught here.
        try
        {
            ApplyCharacterWindowBehavior();
            if (_characterControlSurfaceState.IsSessionActive &&
                _macMenuBarControlSurfaceService is not null)
            {
                ApplyMacMenuBarControlSurfaceLayout(_macMenuBarControlSurfaceService.Revalidate());
            }
            await _viewModel.CheckUpdatesOnActivatedAsync();
            await _viewModel.RefreshEntitlementsIfStaleAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void OnMotionWindowPresentationChanged(MotionWindowPresentationEvent presentation)
    {
        // Events may arrive off the UI thread. The same handler is posted again with the same
        // event and runs on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnMotionWindowPresentationChanged(presentation));
            return;
        }

        // Motion presentation is ignored after shutdown or when native window presentation is not
        // in use.
        if (_windowShutdownUiCompleted || !UsesNativeWindowPresentation())
        {
            return;
        }

        _motionWindowPresentation = presentation.Active
            ? presentation
            : null;
        if (!presentation.Active)
        {
            // An inactive presentation clears the latest event and tells the receipt bridge it is
            // unavailable, without repositioning.
            ReportUnavailableForInactiveMotionWindowPresentation(presentation);
            return;
        }

        // During a drag the latest event is kept but not applied, so the dragged window is not
        // moved under the pointer.
        if (_viewModel.IsCharacterWindowDragActive)
        {
            return;
        }

        _appliedMotionWindowPresentation = _motionWindowPresentation;
        PositionOverlayWindows();
        // After repositioning, any pending landing request gets a readback so a receipt can be
        // reported.
        QueueNativeWindowLandingPresentationReadback();
    }

    private void OnCharacterVisualTopChanged(CharacterVisualTopEvent visualTop)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnCharacterVisualTopChanged(visualTop));
            return;
        }

        if (_windowShutdownUiCompleted)
        {
            return;
        }

        // An inactive event becomes null. Unlike motion presentation, it is still applied and
        // repositions the overlays.
        _characterVisualTop = visualTop.Active
            ? visualTop
            : null;

        if (_viewModel.IsCharacterWindowDragActive)
        {
            return;
        }

        _appliedCharacterVisualTop = _characterVisualTop;
        PositionOverlayWindows();
    }

    private void OnNativeWindowLandingPresentationReceiptRequested(
        NativeWindowLandingPresentationRequest request)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnNativeWindowLandingPresentationReceiptRequested(request));
            return;
        }

        // Unsupported requests are answered as unavailable at once: after shutdown, without native
        // presentation, or for a target other than Desktop.
        if (_windowShutdownUiCompleted ||
            !UsesNativeWindowPresentation() ||
            request.Target != CharacterRendererTarget.Desktop)
        {
            _viewModel.NativeWindowLandingPresentationReceiptBridge.ReportUnavailable(request);
            return;
        }

        // A newer request replaces any older one. Pending retries compare by reference, so they
        // drop the older request.
        _nativeWindowLandingPresentationRequest = request;
        _nativeWindowLandingPresentationRequestWindowGeneration =
            _characterDisplayWindowGeneration;
        _nativeWindowLandingPresentationRequestObservationRevisionHighWater =
            _nativeWindowPresentationObservationRevision;
        // Each new request starts with a full retry budget.
        _nativeWindowLandingReadbackRetryCount = 0;
        QueueNativeWindowLandingPresentationReadback();
    }

    private void QueueNativeWindowLandingPresentationReadback()
    {
        // Nothing to read back without a request, and a second post while one is pending would be
        // redundant.
        if (_nativeWindowLandingPresentationReadbackQueued ||
            _nativeWindowLandingPresentationRequest is null)
        {
            return;
        }

        _nativeWindowLandingPresentationReadbackQueued = true;
        Dispatcher.UIThread.Post(
            () =>
            {
                // Cleared before the attempt, so the attempt can queue a follow-up readback.
                _nativeWindowLandingPresentationReadbackQueued = false;
                TryReportNativeWindowLandingPresentationReceipt();
            },
            DispatcherPriority.Background);
    }

    private void QueueNativeWindowLandingPresentationReadbackRetry(
        NativeWindowLandingPresentationRequest request)
    {
        DispatcherTimer.RunOnce(
            () =>
            {
                // The retry runs only if the same request is still current. A request that was
                // replaced or cleared drops its retry.
                if (ReferenceEquals(_nativeWindowLandingPresentationRequest, request))
                {
                    QueueNativeWindowLandingPresentationReadback();
                }
            },
            NativeWindowLandingReadbackRetryDelay,
            DispatcherPriority.Background);
    }
}
