using Avalonia.Threading;
using Taldevan.Desktop.Features.Diagnostics.Services;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

/// <summary>
/// Keeps the macOS menu bar control surface for one character-control session: creates it in the
/// fullest layout the menu bar accepts, falls back to the move-only layout when that fails,
/// forwards its actions to the session's callbacks, and reports each layout change.
/// </summary>
internal sealed class MacMenuBarControlSurfaceService : IDisposable
{
    private readonly IMacMenuBarControlSurfaceNativePort _nativePort;
    private MacMenuBarControlSurfaceCallbacks? _callbacks;
    private MacMenuBarControlSurfaceSnapshot? _snapshot;
    private MacMenuBarControlSurfaceLayout _layout = MacMenuBarControlSurfaceLayout.Unavailable;
    private long _sessionGeneration;
    private bool _disposed;

    /// <summary>
    /// Uses the AppKit status bar, driven from the UI thread; native faults are reported as handled
    /// errors.
    /// </summary>
    public MacMenuBarControlSurfaceService()
        : this(new MacMenuBarControlSurfaceNativePort(
            Dispatcher.UIThread.CheckAccess,
            DiagnosticsBootstrap.CaptureHandledException))
    {
    }

    internal MacMenuBarControlSurfaceService(IMacMenuBarControlSurfaceNativePort nativePort)
    {
        _nativePort = nativePort ?? throw new ArgumentNullException(nameof(nativePort));
        _nativePort.ActionRequested += OnActionRequested;
        _nativePort.RevalidationRequested += OnRevalidationRequested;
    }

    /// <summary>
    /// Raised when a revalidation the native surface asked for ends in another layout.
    /// </summary>
    public event Action<MacMenuBarControlSurfaceLayout>? LayoutChanged;

    public bool IsSessionActive { get; private set; }

    public MacMenuBarControlSurfaceLayout StartSession(
        long sessionGeneration,
        MacMenuBarControlSurfaceSnapshot snapshot,
        MacMenuBarControlSurfaceCallbacks callbacks)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(callbacks);
        if (_disposed)
        {
            return MacMenuBarControlSurfaceLayout.Unavailable;
        }

        _sessionGeneration = sessionGeneration;
        _snapshot = snapshot;
        _callbacks = callbacks;
        IsSessionActive = true;
        _layout = Create(MacMenuBarControlSurfaceLayout.Full);
        return _layout;
    }

    public void StopSession()
    {
        IsSessionActive = false;
        _callbacks = null;
        _snapshot = null;
        _layout = MacMenuBarControlSurfaceLayout.Unavailable;
        _nativePort.Destroy();
    }

    public void UpdateSnapshot(MacMenuBarControlSurfaceSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!IsSessionActive)
        {
            return;
        }

        _snapshot = snapshot;
        // A surface that no longer takes updates is checked and rebuilt at once, so the menu bar
        // never keeps showing a stale microphone or chat state.
        if (_layout != MacMenuBarControlSurfaceLayout.Unavailable && !_nativePort.TryUpdate(snapshot))
        {
            RevalidateAndPublish();
        }
    }

    /// <summary>
    /// Reads the surface back; a surface that fails is rebuilt in the next smaller layout. While
    /// the first delayed readback is pending the current layout stands.
    /// </summary>
    public MacMenuBarControlSurfaceLayout Revalidate()
    {
        if (!IsSessionActive || _disposed)
        {
            return MacMenuBarControlSurfaceLayout.Unavailable;
        }

        if (_layout == MacMenuBarControlSurfaceLayout.Unavailable ||
            _nativePort.IsValidationPending ||
            _nativePort.Validate())
        {
            return _layout;
        }

        _layout = _layout == MacMenuBarControlSurfaceLayout.Full
            ? Create(MacMenuBarControlSurfaceLayout.MoveOnly)
            : Destroyed();
        return _layout;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _nativePort.ActionRequested -= OnActionRequested;
        _nativePort.RevalidationRequested -= OnRevalidationRequested;
        StopSession();
    }

    private MacMenuBarControlSurfaceLayout Create(MacMenuBarControlSurfaceLayout layout)
    {
        if (_snapshot is not { } snapshot)
        {
            return Destroyed();
        }

        if (_nativePort.TryCreate(layout, _sessionGeneration, snapshot))
        {
            return layout;
        }

        return layout == MacMenuBarControlSurfaceLayout.Full
            ? Create(MacMenuBarControlSurfaceLayout.MoveOnly)
            : Destroyed();
    }

    private MacMenuBarControlSurfaceLayout Destroyed()
    {
        _nativePort.Destroy();
        return MacMenuBarControlSurfaceLayout.Unavailable;
    }

    private void OnRevalidationRequested(long sessionGeneration)
    {
        if (!IsSessionActive || sessionGeneration != _sessionGeneration)
        {
            return;
        }

        RevalidateAndPublish();
    }

    private void RevalidateAndPublish()
    {
        var previous = _layout;
        var layout = Revalidate();
        if (layout != previous)
        {
            LayoutChanged?.Invoke(layout);
        }
    }

    /// <summary>
    /// Actions from a surface of an older session are dropped.
    /// </summary>
    private void OnActionRequested(MacMenuBarControlSurfaceActionRequest request)
    {
        if (!IsSessionActive ||
            request.SessionGeneration != _sessionGeneration ||
            _callbacks is not { } callbacks)
        {
            return;
        }

        switch (request.Action)
        {
            case MacMenuBarControlSurfaceAction.ToggleMicrophone:
                callbacks.ToggleMicrophone();
                break;
            case MacMenuBarControlSurfaceAction.ToggleChat:
                callbacks.ToggleChat();
                break;
            case MacMenuBarControlSurfaceAction.RestoreDock:
                callbacks.RestoreDock();
                break;
        }
    }
}
