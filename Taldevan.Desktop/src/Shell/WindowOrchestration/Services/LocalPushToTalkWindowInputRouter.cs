using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

/// <summary>
/// Hands the push-to-talk key presses of every attached app window to one owner before any control
/// sees them (tunnelled), and reports when an attached window is deactivated, so a hold started in
/// one window can end in another. A closed window is detached on its own.
/// </summary>
internal sealed class LocalPushToTalkWindowInputRouter : IDisposable
{
    private static readonly ConditionalWeakTable<Window, LocalPushToTalkWindowInputRouter> RoutersByWindow = new();
    private readonly EventHandler<KeyEventArgs> _previewKeyDown;
    private readonly EventHandler<KeyEventArgs> _previewKeyUp;
    private readonly EventHandler _deactivated;
    private readonly List<Window> _windows = new();
    private bool _disposed;

    public LocalPushToTalkWindowInputRouter(
        EventHandler<KeyEventArgs> previewKeyDown,
        EventHandler<KeyEventArgs> previewKeyUp,
        EventHandler deactivated)
    {
        _previewKeyDown = previewKeyDown ?? throw new ArgumentNullException(nameof(previewKeyDown));
        _previewKeyUp = previewKeyUp ?? throw new ArgumentNullException(nameof(previewKeyUp));
        _deactivated = deactivated ?? throw new ArgumentNullException(nameof(deactivated));
    }

    /// <summary>
    /// True while one of the attached windows has keyboard focus.
    /// </summary>
    public bool HasActiveWindow => _windows.Any(window => window.IsActive);

    /// <summary>
    /// A null or already attached window is ignored.
    /// </summary>
    public void Attach(Window? window)
    {
        if (_disposed || window is null || _windows.Contains(window))
        {
            return;
        }

        _windows.Add(window);
        RoutersByWindow.AddOrUpdate(window, this);
        window.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        window.AddHandler(InputElement.KeyUpEvent, OnKeyUp, RoutingStrategies.Tunnel);
        window.Deactivated += _deactivated;
        window.Closed += OnWindowClosed;
    }

    /// <summary>
    /// Attaches a window (such as a dialog opened by a view) to the router its owner is attached
    /// to. Returns false when the owner is not attached to any router.
    /// </summary>
    public static bool TryAttachOwnedWindow(Window owner, Window window)
    {
        if (!RoutersByWindow.TryGetValue(owner, out var router))
        {
            return false;
        }

        router.Attach(window);
        return true;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        foreach (var window in _windows.ToArray())
        {
            Detach(window);
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e) => _previewKeyDown(sender, e);

    private void OnKeyUp(object? sender, KeyEventArgs e) => _previewKeyUp(sender, e);

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        if (sender is Window window)
        {
            Detach(window);
        }
    }

    private void Detach(Window window)
    {
        if (!_windows.Remove(window))
        {
            return;
        }

        RoutersByWindow.Remove(window);
        window.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        window.RemoveHandler(InputElement.KeyUpEvent, OnKeyUp);
        window.Deactivated -= _deactivated;
        window.Closed -= OnWindowClosed;
    }
}
