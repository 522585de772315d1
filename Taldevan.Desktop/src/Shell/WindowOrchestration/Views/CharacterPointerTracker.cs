using Avalonia.Controls;
using Avalonia.Threading;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Models;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Views;

/// <summary>
/// The character window ignores the mouse while the pointer is off the character, so it gets no
/// pointer events of its own. The tracker samples the global pointer against the window frame and
/// hands the renderer each sample worth sending; the renderer answers with pointer hits. While
/// global click forwarding is on, a left click anywhere is handed on as well.
/// </summary>
internal sealed class CharacterPointerTracker : IDisposable
{
    private static readonly TimeSpan SampleInterval = TimeSpan.FromMilliseconds(33);
    private const double MinimumDelta = 0.002;

    private readonly CharacterRendererSession _renderer;
    private readonly PointerFrameRevisionTracker _frameRevisions = new();
    private DispatcherTimer? _timer;
    private Window? _window;
    private PointerStateProjection? _lastSent;
    private bool _globalClickForwardingEnabled;
    private uint _lastMacLeftMouseDownCount;
    private bool _windowsLeftButtonWasDown;

    public CharacterPointerTracker(CharacterRendererSession renderer)
    {
        _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
    }

    public void Attach(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        _window = window;
        _lastSent = null;
        if (_timer is not null)
        {
            return;
        }

        _timer = new DispatcherTimer(SampleInterval, DispatcherPriority.Input, (_, _) => Sample());
        _timer.Start();
    }

    public void SetGlobalClickForwardingEnabled(bool enabled)
    {
        if (_globalClickForwardingEnabled == enabled)
        {
            return;
        }

        _globalClickForwardingEnabled = enabled;
        // The click baseline is taken when forwarding starts, so clicks made before it are not
        // handed on.
        if (enabled)
        {
            MacWindowInputInterop.TryGetLeftMouseDownCount(out _lastMacLeftMouseDownCount);
            _windowsLeftButtonWasDown = WindowsWindowInterop.IsLeftMouseButtonDown();
        }
    }

    public void Dispose()
    {
        _timer?.Stop();
        _timer = null;
        _window = null;
        _lastSent = null;
    }

    private void Sample()
    {
        if (_window is not { IsVisible: true } window ||
            !TryProject(window, out var projection, out var screenX, out var screenY))
        {
            return;
        }

        if (_globalClickForwardingEnabled && ConsumeGlobalClick())
        {
            _renderer.ForwardGlobalClick(
                CharacterRendererTarget.Desktop,
                projection.X,
                projection.Y,
                projection.FrameRevision);
        }

        if (!PointerStateProjector.ShouldSend(_lastSent, projection, MinimumDelta))
        {
            return;
        }

        _lastSent = projection;
        _renderer.UpdatePointerState(
            CharacterRendererTarget.Desktop,
            projection.X,
            projection.Y,
            projection.Inside,
            projection.FrameRevision,
            screenX,
            screenY);
    }

    /// <summary>
    /// macOS reports points with a bottom-left origin and Windows physical pixels with a top-left
    /// origin; the screen position handed on is the one the platform reported.
    /// </summary>
    private bool TryProject(
        Window window,
        out PointerStateProjection projection,
        out double screenX,
        out double screenY)
    {
        projection = default;
        var handle = window.TryGetPlatformHandle();
        double frameX, frameY, frameWidth, frameHeight;
        if (OperatingSystem.IsMacOS())
        {
            if (!MacWindowInputInterop.TryGetMouseGlobalPoint(out screenX, out screenY) ||
                !MacWindowInputInterop.TryGetVisibleWindowFramePoints(handle, out frameX, out frameY, out frameWidth, out frameHeight))
            {
                return false;
            }

            projection = PointerStateProjector.ProjectFromNativePoints(
                screenX,
                screenY,
                frameX,
                frameY,
                frameWidth,
                frameHeight,
                _frameRevisions.Observe(frameX, frameY, frameWidth, frameHeight));
            return true;
        }

        if (!WindowsWindowInterop.TryGetMouseGlobalPoint(out screenX, out screenY) ||
            !WindowsWindowInterop.TryGetVisibleWindowFramePixels(handle, out frameX, out frameY, out frameWidth, out frameHeight))
        {
            return false;
        }

        projection = PointerStateProjector.ProjectFromTopLeftPixels(
            screenX,
            screenY,
            frameX,
            frameY,
            frameWidth,
            frameHeight,
            _frameRevisions.Observe(frameX, frameY, frameWidth, frameHeight));
        return true;
    }

    /// <summary>
    /// macOS counts left-button presses session-wide; Windows is polled for a fresh press.
    /// </summary>
    private bool ConsumeGlobalClick()
    {
        if (OperatingSystem.IsMacOS())
        {
            if (!MacWindowInputInterop.TryGetLeftMouseDownCount(out var count) ||
                count == _lastMacLeftMouseDownCount)
            {
                return false;
            }

            _lastMacLeftMouseDownCount = count;
            return true;
        }

        var down = WindowsWindowInterop.IsLeftMouseButtonDown();
        var pressed = down && !_windowsLeftButtonWasDown;
        _windowsLeftButtonWasDown = down;
        return pressed;
    }
}
