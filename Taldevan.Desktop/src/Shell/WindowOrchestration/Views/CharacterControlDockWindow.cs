/*
 * Lets the user drag the character window by pressing the left button anywhere on this dock and
 * moving. Pointer positions are turned into screen points, a drag coordinator turns them into
 * window positions, and the main view model moves the character window. A press only makes the
 * drag pending; it becomes real once the pointer travels far enough, at which point native pointer
 * capture is acquired and a native drag session is opened on the view model. A capture lease that
 * could not be released is kept in one cleanup slot and retried on later pointer events and by at
 * most one posted dispatcher retry, and new drags are refused while it is outstanding. The window
 * also applies follow-active-desktop mode through the Mac interop, tracking the native handle it
 * gets back, and hides the dismiss control where the platform lacks it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Taldevan.Desktop.Features.Display.Services;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.Shell.ViewModels;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Views;

public partial class CharacterControlDockWindow : Window
{
    /// <summary>
    /// Checked per axis: a delta of (3, 3) stays pending, while (4, 0) or (0, -4) starts the drag.
    /// </summary>
    private const double DragActivationDistance = 4.0;
    /// <summary>
    /// Used as width, MinWidth and MaxWidth together so the dock cannot be resized while the
    /// dismiss control is hidden.
    /// </summary>
    private const double LegacyDockWidth = 232.0;
    private readonly IWindowScreenCoordinateService _coordinates;
    private readonly CharacterWindowDragCoordinator _dragCoordinator = new("dock");
    private readonly NativePointerCaptureManager _pointerCaptureManager;
    private readonly MacSourceWindowHandleTracker _macSourceWindowHandleTracker = new();
    /// <summary>
    /// Pending means pressed but still under the activation distance. Dragging means capture was
    /// acquired and the view model accepted the session. Both false means idle.
    /// </summary>
    private bool _isDragPending;
    private bool _isDraggingCharacter;
    private long? _physicalDragSessionId;
    private NativePointerCaptureLease? _physicalDragCaptureLease;
    /// <summary>
    /// Single slot for a lease whose native capture still has to be released; while it is set,
    /// presses and moves do nothing else.
    /// </summary>
    private NativePointerCaptureLease? _pendingCaptureCleanupLease;
    /// <summary>
    /// Ensures at most one dispatcher retry is queued at a time.
    /// </summary>
    private NativePointerCaptureLease? _queuedCaptureCleanupRetryLease;
    private bool _followActiveDesktop = true;

    public CharacterControlDockWindow()
        : this(
            new WindowScreenCoordinateService(),
            CharacterControlDockPlatformDetector.DetectCurrent())
    {
    }

    public CharacterControlDockWindow(IWindowScreenCoordinateService coordinates)
        : this(coordinates, CharacterControlDockPlatformDetector.DetectCurrent())
    {
    }

    internal CharacterControlDockWindow(
        IWindowScreenCoordinateService coordinates,
        CharacterControlDockPlatform platform)
    {
        _coordinates = coordinates;
        _pointerCaptureManager = new NativePointerCaptureManager(ReportCaptureException);
        InitializeComponent();
        // The platform passed in decides whether the dismiss separator and button are shown.
        if (!CharacterControlDockPlatformDetector.SupportsDismissControl(platform))
        {
            DismissSeparator.IsVisible = false;
            DismissButton.IsVisible = false;
            Width = LegacyDockWidth;
            MinWidth = LegacyDockWidth;
            MaxWidth = LegacyDockWidth;
        }
        // handledEventsToo lets a drag still start and track when a child control has already
        // marked the pointer event handled.
        AddHandler(PointerPressedEvent, OnPointerPressed, RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(PointerCaptureLostEvent, OnPointerCaptureLost, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    public event EventHandler? DismissRequested;

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        ApplyDesktopFollowMode();
        WindowsWindowInterop.EnforceTopmost(TryGetPlatformHandle());
    }

    protected override void OnClosed(EventArgs e)
    {
        // Closing mid-drag ends any open session with a Release signal, so the view model is not
        // left holding it.
        if (_isDragPending || _isDraggingCharacter)
        {
            ResetDrag(PhysicalDragReleaseSignal.Release);
        }

        // No retry is posted here because the window is going away; this is the last local
        // attempt.
        RetryPendingCaptureCleanup(scheduleRetry: false);
        if (DataContext is MainWindowViewModel mainVm)
        {
            mainVm.RetryPendingPhysicalDragCaptureCleanup();
        }
        ReleaseMacWindowHost();
        base.OnClosed(e);
    }

    public void SetFollowActiveDesktop(bool followActiveDesktop)
    {
        _followActiveDesktop = followActiveDesktop;
        ApplyDesktopFollowMode();
    }

    public void SyncFollowActiveDesktopFrame(bool liveDrag)
    {
        MacWindowInputInterop.SyncFollowActiveDesktopFrame(TryGetPlatformHandle(), liveDrag);
    }

    public void HideOverlay()
    {
        ReleaseMacWindowHost();
        Hide();
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        RetryPendingCaptureCleanup(scheduleRetry: true);
        if (_pendingCaptureCleanupLease is not null)
        {
            return;
        }

        // When the view model's own cleanup retry returns true, this press is ignored.
        if (DataContext is MainWindowViewModel vmPendingCleanup
            && vmPendingCleanup.RetryPendingPhysicalDragCaptureCleanup())
        {
            return;
        }

        // Presses on the dismiss button must click it, not start a drag.
        if (IsDismissButtonSource(e.Source))
        {
            return;
        }

        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (DataContext is not MainWindowViewModel vm || !vm.IsCharacterDisplayActive)
        {
            return;
        }

        if (!_coordinates.TryGetPointerScreenPoint(this, e.GetPosition(this), _followActiveDesktop, out var screenPoint))
        {
            return;
        }

        // The start position rounds the view model's doubles; for example WindowX 100.6 becomes
        // 101.
        _dragCoordinator.Begin(screenPoint, new PixelPoint((int)Math.Round(vm.WindowX), (int)Math.Round(vm.WindowY)));
        _isDragPending = true;
        _isDraggingCharacter = false;
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        RetryPendingCaptureCleanup(scheduleRetry: true);
        if (_pendingCaptureCleanupLease is not null)
        {
            return;
        }

        if (DataContext is MainWindowViewModel vmPendingCleanup
            && vmPendingCleanup.RetryPendingPhysicalDragCaptureCleanup())
        {
            return;
        }

        if (!_isDragPending && !_isDraggingCharacter)
        {
            return;
        }

        var point = e.GetCurrentPoint(this);
        // A move without the left button held means the release was missed, so the drag ends here.
        if (!point.Properties.IsLeftButtonPressed)
        {
            ResetDrag(PhysicalDragReleaseSignal.Release);
            return;
        }

        if (!_coordinates.TryGetPointerScreenPoint(this, e.GetPosition(this), _followActiveDesktop, out var screenPoint)
            || !_dragCoordinator.TryGetPointerDelta(screenPoint, out var pointerDelta))
        {
            ResetDrag(PhysicalDragReleaseSignal.Release);
            return;
        }

        if (DataContext is not MainWindowViewModel vm)
        {
            ResetDrag(PhysicalDragReleaseSignal.Release);
            return;
        }

        if (!_isDraggingCharacter)
        {
            // Until the threshold is reached the move only waits; the window is not moved yet.
            if (Math.Abs(pointerDelta.X) < DragActivationDistance
                && Math.Abs(pointerDelta.Y) < DragActivationDistance)
            {
                return;
            }

            var captureAcquire = _pointerCaptureManager.TryAcquire(
                new AvaloniaNativePointerCapturePort(e.Pointer),
                this);
            if (!captureAcquire.Acquired || captureAcquire.Lease is not { } captureLease)
            {
                // A failed acquire can still return a lease that holds native state, so it is kept
                // for cleanup.
                if (captureAcquire.Lease is not null)
                {
                    RetainCaptureCleanup(captureAcquire.Lease, scheduleRetry: true);
                }

                return;
            }

            _physicalDragCaptureLease = captureLease;
            var physicalDragStarted = false;
            try
            {
                var beginResult = vm.BeginNativeCharacterWindowDragForWindow(captureLease);
                if (!beginResult.Accepted)
                {
                    // This outcome counts as started, so the finally block neither retains nor
                    // releases the lease here; the local state goes idle so later moves return
                    // early.
                    if (beginResult.Outcome == NativePhysicalDragBeginOutcome.SupersededAfterCommit)
                    {
                        physicalDragStarted = true;
                        _dragCoordinator.Reset();
                        _isDragPending = false;
                    }

                    if (ReferenceEquals(_physicalDragCaptureLease, captureLease))
                    {
                        _physicalDragCaptureLease = null;
                    }

                    return;
                }

                _physicalDragSessionId = beginResult.DragSessionId;
                _isDraggingCharacter = true;
                physicalDragStarted = true;
            }
            finally
            {
                // Reached on any other refusal or on an exception: the lease is retained and a
                // release is tried at once, with a retry queued if it is still pending.
                if (!physicalDragStarted)
                {
                    if (ReferenceEquals(_physicalDragCaptureLease, captureLease))
                    {
                        _physicalDragCaptureLease = null;
                    }

                    RetainCaptureCleanup(captureLease, scheduleRetry: true);
                    RetryCaptureCleanup(captureLease, scheduleRetry: true);
                }
            }
        }

        // The new position is the recorded start position moved by the pointer's travel since the
        // press.
        if (!_dragCoordinator.TryGetWindowPosition(screenPoint, out var nextPosition))
        {
            ResetDrag(PhysicalDragReleaseSignal.Release);
            return;
        }

        vm.MoveCharacterWindowToScreenPosition(nextPosition.X, nextPosition.Y);
        // Marked handled only once the window is really being moved.
        e.Handled = true;
    }

    private void OnDismissClick(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        DismissRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        RetryPendingCaptureCleanup(scheduleRetry: true);
        // Read before ResetDrag, which clears the flag.
        var wasDraggingCharacter = _isDraggingCharacter;
        ResetDrag(PhysicalDragReleaseSignal.Release);

        if (wasDraggingCharacter)
        {
            e.Handled = true;
        }
    }

    private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Prefers the active drag lease, then the one awaiting cleanup, then the manager's current
        // lease.
        var captureLease = _physicalDragCaptureLease
            ?? _pendingCaptureCleanupLease
            ?? _pointerCaptureManager.CurrentLease;
        // A false result from ObserveCaptureLost means this loss is not acted on.
        if (captureLease is null || !captureLease.ObserveCaptureLost())
        {
            return;
        }

        // Capture is already gone, so nothing is left to release.
        ClearCaptureCleanupRetention(captureLease);
        if (ReferenceEquals(_physicalDragCaptureLease, captureLease) && _isDraggingCharacter)
        {
            // Ends the session with NativeCaptureLost; a drag that is only pending holds no
            // capture and is left alone.
            ResetDrag(PhysicalDragReleaseSignal.NativeCaptureLost);
        }
    }

    /// <summary>
    /// Snapshots the state and clears the fields before calling out, so reentrant handlers see an
    /// idle drag. The lease is retained first, so the release in the finally block still runs if
    /// ending the session throws.
    /// </summary>
    private void ResetDrag(PhysicalDragReleaseSignal signal)
    {
        var wasDraggingCharacter = _isDraggingCharacter;
        var physicalDragSessionId = _physicalDragSessionId;
        var physicalDragCaptureLease = _physicalDragCaptureLease;
        _dragCoordinator.Reset();
        _isDragPending = false;
        _isDraggingCharacter = false;
        _physicalDragSessionId = null;
        _physicalDragCaptureLease = null;
        if (physicalDragCaptureLease is not null)
        {
            // No retry is queued here; the finally block below does that after the release
            // attempt.
            RetainCaptureCleanup(physicalDragCaptureLease, scheduleRetry: false);
        }

        try
        {
            // The view model hears about the end only when a session was actually opened.
            if (wasDraggingCharacter
                && physicalDragSessionId is { } dragSessionId
                && physicalDragCaptureLease is not null
                && DataContext is MainWindowViewModel vm)
            {
                vm.EndNativeCharacterWindowDrag(
                    dragSessionId,
                    physicalDragCaptureLease,
                    signal);
            }
        }
        finally
        {
            if (physicalDragCaptureLease is not null)
            {
                RetryCaptureCleanup(physicalDragCaptureLease, scheduleRetry: true);
            }
        }
    }

    private void RetryPendingCaptureCleanup(bool scheduleRetry)
    {
        if (_pendingCaptureCleanupLease is { } captureLease)
        {
            RetryCaptureCleanup(captureLease, scheduleRetry);
        }
    }

    /// <summary>
    /// Acts only on the lease held in the cleanup slot and ignores any other. Released clears it;
    /// CleanupPending may queue a retry; any other state leaves it retained.
    /// </summary>
    private void RetryCaptureCleanup(
        NativePointerCaptureLease captureLease,
        bool scheduleRetry)
    {
        if (!ReferenceEquals(_pendingCaptureCleanupLease, captureLease))
        {
            return;
        }

        captureLease.TryReleaseCapture();
        if (captureLease.CaptureState == NativePointerCaptureState.Released)
        {
            ClearCaptureCleanupRetention(captureLease);
            return;
        }

        if (captureLease.CaptureState == NativePointerCaptureState.CleanupPending && scheduleRetry)
        {
            QueueCaptureCleanupRetry(captureLease);
        }
    }

    private void RetainCaptureCleanup(
        NativePointerCaptureLease captureLease,
        bool scheduleRetry)
    {
        // The first retained lease wins; a different lease arriving while the slot is full is not
        // stored.
        if (_pendingCaptureCleanupLease is not null
            && !ReferenceEquals(_pendingCaptureCleanupLease, captureLease))
        {
            return;
        }

        _pendingCaptureCleanupLease = captureLease;
        if (captureLease.CaptureState == NativePointerCaptureState.CleanupPending && scheduleRetry)
        {
            QueueCaptureCleanupRetry(captureLease);
        }
    }

    private void ClearCaptureCleanupRetention(NativePointerCaptureLease captureLease)
    {
        if (ReferenceEquals(_pendingCaptureCleanupLease, captureLease))
        {
            _pendingCaptureCleanupLease = null;
        }

        if (ReferenceEquals(_queuedCaptureCleanupRetryLease, captureLease))
        {
            _queuedCaptureCleanupRetryLease = null;
        }
    }

    /// <summary>
    /// The posted callback runs only if this lease is still the queued one, since release or an
    /// observed capture loss clears it. It retries without scheduling another, so later attempts
    /// come from pointer events.
    /// </summary>
    private void QueueCaptureCleanupRetry(NativePointerCaptureLease captureLease)
    {
        if (_queuedCaptureCleanupRetryLease is not null)
        {
            return;
        }

        _queuedCaptureCleanupRetryLease = captureLease;
        try
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (!ReferenceEquals(_queuedCaptureCleanupRetryLease, captureLease))
                {
                    return;
                }

                _queuedCaptureCleanupRetryLease = null;
                RetryCaptureCleanup(captureLease, scheduleRetry: false);
            });
        }
        catch (Exception exception)
        {
            // Freeing the slot lets a later call queue a new retry after a failed post.
            if (ReferenceEquals(_queuedCaptureCleanupRetryLease, captureLease))
            {
                _queuedCaptureCleanupRetryLease = null;
            }

            ReportCaptureException("queue_retry", exception);
        }
    }

    private void ApplyDesktopFollowMode()
    {
        MacWindowInputInterop.SetFollowActiveDesktop(
            TryGetPlatformHandle(),
            _followActiveDesktop,
            out var macWindowHandle);
        // A non-zero handle replaces the tracked one, and the previous handle is released so only
        // the latest stays registered.
        if (macWindowHandle != IntPtr.Zero)
        {
            var previousHandle = _macSourceWindowHandleTracker.Replace(macWindowHandle);
            if (previousHandle != IntPtr.Zero)
            {
                MacWindowInputInterop.ReleaseFollowActiveDesktop(null, previousHandle);
            }
        }
    }

    internal bool IsDismissButtonSource(object? source)
    {
        // Visual ancestors are searched first, then logical ones; for example, text inside the
        // button's content still counts as the dismiss button.
        return source is Control control
            && (control.FindAncestorOfType<Button>(includeSelf: true)
                ?? control.FindLogicalAncestorOfType<Button>(includeSelf: true)) == DismissButton;
    }

    private void ReleaseMacWindowHost()
    {
        // Called from both HideOverlay and OnClosed, passing the handle taken from the tracker.
        MacWindowInputInterop.ReleaseFollowActiveDesktop(
            TryGetPlatformHandle(),
            _macSourceWindowHandleTracker.Take());
    }

    private static void ReportCaptureException(string operation, Exception exception)
    {
        // The operation name is appended to a fixed prefix, so "queue_retry" is reported as
        // "character_control_dock_pointer_capture_queue_retry".
        DiagnosticsBootstrap.CaptureHandledException(
            $"character_control_dock_pointer_capture_{operation}",
            exception);
    }
}
