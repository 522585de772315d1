/*
 * Makes a Button act as a markdown link that raises Click only for a left press and release by the
 * same pointer with no drag in between. A press starts tracking through either the tunnel handler
 * or the OnPointerPressed override. Tracking then hooks tunnel handlers on the top level, so
 * moves, releases and capture loss are seen even after other handlers mark them handled. Window
 * deactivation or close, capture loss and detachment all end tracking through StopTracking. The
 * epoch counter lets checks posted to the dispatcher ignore a session that has since ended or
 * restarted.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Taldevan.Desktop.Features.WorkChat.Markdown;
using Taldevan.Desktop.Features.WorkChat.ViewModels;

namespace Taldevan.Desktop.Features.WorkChat.Markdown;

internal sealed partial class WorkerMarkdownLinkButton : Button
{
    private Interactive? _trackingTopLevel;
    private Window? _trackingWindow;
    private IPointer? _trackingPointer;
    /// <summary>
    /// Incremented by both BeginTracking and StopTracking, so an epoch captured by a posted check
    /// goes stale as soon as tracking restarts or ends.
    /// </summary>
    private long _trackingEpoch;
    private MouseButton _pressedMouseButton;
    /// <summary>
    /// Stored in top-level coordinates when a top level exists, the same space UpdateDragState
    /// measures in.
    /// </summary>
    private Point _pressedPosition;
    /// <summary>
    /// Set once the pointer strays more than 4 units from the press point and kept until
    /// StopTracking, so moving back to the start still cancels the click.
    /// </summary>
    private bool _hasDragged;

    internal bool IsPointerTrackingForTesting => _trackingPointer is not null;

    internal WorkerMarkdownLinkButton()
    {
        // Tunnel routing with handledEventsToo lets the press be seen even when another handler
        // has already marked it handled.
        AddHandler(
            InputElement.PointerPressedEvent,
            OnPreviewPointerPressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
    }

    /// <summary>
    /// Base is not called, so Button's own press handling is skipped and Click is raised only by
    /// CompleteTracking.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        TryBeginTracking(e);
    }

    private void OnPreviewPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        TryBeginTracking(e);
    }

    private void TryBeginTracking(PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        // Accepts either a held left button or an update that reports the left-button press
        // itself.
        var isPrimaryPress = point.Properties.IsLeftButtonPressed ||
                             point.Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed;
        // The same pointer can arrive twice for one press, through the tunnel handler and the
        // override; the second arrival is ignored so the session is not restarted.
        if (!isPrimaryPress || ReferenceEquals(_trackingPointer, e.Pointer))
        {
            return;
        }

        Focus(NavigationMethod.Pointer);
        BeginTracking(e);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        CompleteTracking(e);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Deferred to Background priority; tracking ends only if the same session and pointer are
        // still current and nothing holds the capture by then.
        ScheduleCaptureLossCheck(e.Pointer, _trackingEpoch);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Captured before posting; the deferred check stops tracking only if no new session began
        // and the control still has no top level, so a quick detach and reattach keeps the press.
        var epoch = _trackingEpoch;
        base.OnDetachedFromVisualTree(e);
        Dispatcher.UIThread.Post(() =>
        {
            if (epoch == _trackingEpoch && _trackingPointer is not null && TopLevel.GetTopLevel(this) is null)
            {
                StopTracking();
            }
        }, DispatcherPriority.Background);
    }

    private void BeginTracking(PointerPressedEventArgs e)
    {
        // Unhooks any earlier session first, so handlers never pile up on a top level.
        StopTracking();
        _trackingEpoch++;
        _trackingTopLevel = TopLevel.GetTopLevel(this);
        _trackingPointer = e.Pointer;
        // Only left presses reach here; CompleteTracking still checks the button, and StopTracking
        // resets it to default.
        _pressedMouseButton = MouseButton.Left;
        _pressedPosition = e.GetPosition(_trackingTopLevel ?? this);
        _hasDragged = false;
        // Sets :pressed directly, since the base press handling that would do so is not called.
        PseudoClasses.Set(":pressed", true);

        // Without a top level the press stays tracked, and only the button's own release and
        // capture-loss overrides can end it.
        if (_trackingTopLevel is null)
        {
            return;
        }

        // Work-chat hover/open commands reorder Window layers while this tunneling source is captured.
        _trackingTopLevel.AddHandler(
            InputElement.PointerMovedEvent,
            OnTrackedPointerMoved,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        _trackingTopLevel.AddHandler(
            InputElement.PointerReleasedEvent,
            OnTrackedPointerReleased,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        _trackingTopLevel.AddHandler(
            InputElement.PointerCaptureLostEvent,
            OnTrackedPointerCaptureLost,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        // Only a Window raises Deactivated and Closed; any other top level relies on capture loss
        // and detachment to end tracking.
        _trackingWindow = _trackingTopLevel as Window;
        if (_trackingWindow is not null)
        {
            _trackingWindow.Deactivated += OnTrackingWindowDeactivated;
            _trackingWindow.Closed += OnTrackingWindowClosed;
        }
    }

    private void OnTrackedPointerMoved(object? sender, PointerEventArgs e)
    {
        UpdateDragState(e);
    }

    private void OnTrackedPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        CompleteTracking(e);
    }

    private void OnTrackedPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        ScheduleCaptureLossCheck(e.Pointer, _trackingEpoch);
    }

    private void OnTrackingWindowDeactivated(object? sender, EventArgs e)
    {
        StopTracking();
    }

    private void OnTrackingWindowClosed(object? sender, EventArgs e)
    {
        StopTracking();
    }

    private void ScheduleCaptureLossCheck(IPointer pointer, long epoch)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The check needs all three: the same epoch, the same pointer, and no current capture
            // holder.
            if (epoch == _trackingEpoch && ReferenceEquals(_trackingPointer, pointer) && pointer.Captured is null)
            {
                StopTracking();
            }
        }, DispatcherPriority.Background);
    }

    private void UpdateDragState(PointerEventArgs e)
    {
        // Moves from other pointers, or with nothing tracked, are ignored.
        if (_trackingPointer is null || !ReferenceEquals(e.Pointer, _trackingPointer))
        {
            return;
        }

        var point = e.GetPosition(_trackingTopLevel ?? this);
        var delta = point - _pressedPosition;
        // A squared distance above 16 means more than 4 units: a move of (3,3) gives 18 and counts
        // as a drag, while (2,3) gives 13 and does not.
        if (delta.X * delta.X + delta.Y * delta.Y > 16)
        {
            _hasDragged = true;
        }
    }

    private void CompleteTracking(PointerReleasedEventArgs e)
    {
        if (_trackingPointer is null || !ReferenceEquals(e.Pointer, _trackingPointer))
        {
            return;
        }

        // Includes the release position in the drag test, so a jump between the last move and the
        // release still cancels the click.
        UpdateDragState(e);
        var shouldClick = !_hasDragged && _pressedMouseButton == MouseButton.Left;
        // State is reset before Click is raised, so Click handlers run with no session tracked.
        StopTracking();
        if (shouldClick)
        {
            RaiseEvent(new RoutedEventArgs(ClickEvent, this));
        }
    }

    private void StopTracking()
    {
        // Removes handlers from the top level stored at BeginTracking, not the current one, so a
        // reparented button still unhooks the element it hooked.
        if (_trackingTopLevel is not null)
        {
            _trackingTopLevel.RemoveHandler(InputElement.PointerMovedEvent, OnTrackedPointerMoved);
            _trackingTopLevel.RemoveHandler(InputElement.PointerReleasedEvent, OnTrackedPointerReleased);
            _trackingTopLevel.RemoveHandler(InputElement.PointerCaptureLostEvent, OnTrackedPointerCaptureLost);
        }

        if (_trackingWindow is not null)
        {
            _trackingWindow.Deactivated -= OnTrackingWindowDeactivated;
            _trackingWindow.Closed -= OnTrackingWindowClosed;
        }

        // Bumping the epoch voids any check still queued from the ended session.
        _trackingEpoch++;
        _trackingTopLevel = null;
        _trackingWindow = null;
        _trackingPointer = null;
        _pressedMouseButton = default;
        _hasDragged = false;
        PseudoClasses.Set(":pressed", false);
    }
}
