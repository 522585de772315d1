/*
 * Computes where a window should move while the pointer drags it. Begin records the pointer and
 * window screen positions and a pointer-to-window scale. Each TryGetWindowPosition call then adds
 * the scaled, rounded pointer offset to the starting window position and remembers the result,
 * until Reset clears the drag. The Try methods return false instead of throwing when no drag is
 * active, inputs are not finite or integer math would overflow. When a move reports a scale that
 * differs from the stored one, the drag is re-anchored at the last returned position, and each
 * stage is written to standard error when the trace environment variable is exactly "1".
 */
namespace Taldevan.Desktop.Features.Display.Services;

using System;
using Avalonia;

public sealed partial class CharacterWindowDragCoordinator
{
    private const string TraceEnvironmentVariable = "DALDALIX_DESKTOP_TRACE_WINDOW_BEHAVIOR";
    private const double ScaleComparisonTolerance = 0.0001;
    private readonly string _source;
    private Point? _startPointerScreenPoint;
    private PixelPoint? _startWindowScreenPosition;
    private PixelPoint? _lastWindowScreenPosition;
    /// <summary>
    /// Multiplies pointer offsets to get window pixel offsets, and changes only in Begin, a rebase
    /// or Reset.
    /// </summary>
    private double _pointerToWindowScale = 1.0;

    public CharacterWindowDragCoordinator(string source)
    {
        _source = source;
    }

    /// <summary>
    /// A drag is active exactly while the starting pointer point is set.
    /// </summary>
    public bool IsActive => _startPointerScreenPoint is not null;

    public void Begin(PixelPoint pointerScreenPoint, PixelPoint windowScreenPosition)
    {
        Begin(new Point(pointerScreenPoint.X, pointerScreenPoint.Y), windowScreenPosition, pointerToWindowScale: 1.0);
    }

    /// <summary>
    /// Calling Begin during an active drag replaces its anchors without writing an end trace.
    /// </summary>
    public void Begin(Point pointerScreenPoint, PixelPoint windowScreenPosition, double pointerToWindowScale)
    {
        if (!IsFinite(pointerScreenPoint))
        {
            throw new ArgumentOutOfRangeException(nameof(pointerScreenPoint));
        }

        if (!double.IsFinite(pointerToWindowScale) || pointerToWindowScale <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pointerToWindowScale));
        }

        _startPointerScreenPoint = pointerScreenPoint;
        _startWindowScreenPosition = windowScreenPosition;
        _lastWindowScreenPosition = windowScreenPosition;
        _pointerToWindowScale = pointerToWindowScale;
        Trace("begin", pointerScreenPoint, windowScreenPosition, windowScreenPosition, pointerToWindowScale);
    }

    public void Reset()
    {
        // An end is traced only for an active drag, so calling Reset when idle just clears the
        // fields.
        if (IsActive)
        {
            Trace(
                "end",
                _startPointerScreenPoint!.Value,
                _startWindowScreenPosition!.Value,
                _lastWindowScreenPosition ?? _startWindowScreenPosition.Value,
                _pointerToWindowScale);
        }

        _startPointerScreenPoint = null;
        _startWindowScreenPosition = null;
        _lastWindowScreenPosition = null;
        _pointerToWindowScale = 1.0;
    }

    public bool TryGetPointerDelta(PixelPoint pointerScreenPoint, out PixelPoint delta)
    {
        return TryGetPointerDelta(
            new Point(pointerScreenPoint.X, pointerScreenPoint.Y),
            pointerToWindowScale: 1.0,
            out delta);
    }

    /// <summary>
    /// Multiplies by the stored scale, and the passed scale only has to match it within 0.0001.
    /// Example: start pointer (100, 100), current pointer (110.4, 95) and scale 1.5 give offsets of
    /// 15.6 and -7.5, which round to (16, -8).
    /// </summary>
    public bool TryGetPointerDelta(Point pointerScreenPoint, double pointerToWindowScale, out PixelPoint delta)
    {
        delta = default;
        if (_startPointerScreenPoint is not { } startPointer ||
            !IsFinite(pointerScreenPoint) ||
            !IsCompatibleScale(pointerToWindowScale))
        {
            return false;
        }

        if (!TryRoundToInt(
                (pointerScreenPoint.X - startPointer.X) * _pointerToWindowScale,
                out var deltaX) ||
            !TryRoundToInt(
                (pointerScreenPoint.Y - startPointer.Y) * _pointerToWindowScale,
                out var deltaY))
        {
            return false;
        }

        delta = new PixelPoint(deltaX, deltaY);
        return true;
    }

    public bool TryGetWindowPosition(PixelPoint pointerScreenPoint, out PixelPoint windowScreenPosition)
    {
        return TryGetWindowPosition(
            new Point(pointerScreenPoint.X, pointerScreenPoint.Y),
            pointerToWindowScale: 1.0,
            out windowScreenPosition);
    }

    public bool TryGetWindowPosition(Point pointerScreenPoint, double pointerToWindowScale, out PixelPoint windowScreenPosition)
    {
        windowScreenPosition = default;
        if (_startPointerScreenPoint is not { } startPointer ||
            _startWindowScreenPosition is not { } startWindow ||
            !IsFinite(pointerScreenPoint) ||
            !double.IsFinite(pointerToWindowScale) ||
            pointerToWindowScale <= 0)
        {
            return false;
        }

        // This is checked before TryGetPointerDelta, which would reject the new scale and fail the
        // move instead of rebasing.
        if (!IsCompatibleScale(pointerToWindowScale))
        {
            // Mixed-DPI ancestor compositing changed the local-to-window mapping.
            // Preserve the last committed window position and re-anchor pointer
            // movement instead of producing a discontinuous coordinate jump.
            startWindow = _lastWindowScreenPosition ?? startWindow;
            _startPointerScreenPoint = pointerScreenPoint;
            _startWindowScreenPosition = startWindow;
            _pointerToWindowScale = pointerToWindowScale;
            windowScreenPosition = startWindow;
            Trace("rebase", pointerScreenPoint, startWindow, windowScreenPosition, pointerToWindowScale);
            return true;
        }

        // Example: start window (500, 300) plus delta (16, -8) gives (516, 292); if either sum
        // leaves the int range the move fails and the last position is kept.
        if (!TryGetPointerDelta(pointerScreenPoint, pointerToWindowScale, out var delta) ||
            !TryAdd(startWindow.X, delta.X, out var x) ||
            !TryAdd(startWindow.Y, delta.Y, out var y))
        {
            return false;
        }

        windowScreenPosition = new PixelPoint(x, y);
        // Kept so that a later rebase resumes from here and the end trace reports the final
        // position.
        _lastWindowScreenPosition = windowScreenPosition;
        Trace("move", pointerScreenPoint, startWindow, windowScreenPosition, pointerToWindowScale);
        return true;
    }

    private bool IsCompatibleScale(double pointerToWindowScale)
    {
        return double.IsFinite(pointerToWindowScale)
               && pointerToWindowScale > 0
               && Math.Abs(pointerToWindowScale - _pointerToWindowScale) <= ScaleComparisonTolerance;
    }

    private static bool IsFinite(Point point)
    {
        return double.IsFinite(point.X) && double.IsFinite(point.Y);
    }

    private static bool TryRoundToInt(double value, out int rounded)
    {
        rounded = 0;
        // The range is checked first because casting a non-finite or out-of-range double to int
        // gives no meaningful result.
        if (!double.IsFinite(value) || value < int.MinValue || value > int.MaxValue)
        {
            return false;
        }

        // Rounding away from zero turns 2.5 into 3 and -2.5 into -3, so both drag directions round
        // the same way, instead of going to the nearest even numbers 2 and -2.
        rounded = (int)Math.Round(value, MidpointRounding.AwayFromZero);
        return true;
    }

    private static bool TryAdd(int left, int right, out int sum)
    {
        // Summing in long avoids wraparound, so int.MaxValue plus 1 fails instead of becoming
        // int.MinValue.
        var wide = (long)left + right;
        if (wide is < int.MinValue or > int.MaxValue)
        {
            sum = 0;
            return false;
        }

        sum = (int)wide;
        return true;
    }

    private void Trace(string stage, Point pointerScreenPoint, PixelPoint startWindowScreenPosition, PixelPoint nextWindowScreenPosition, double pointerToWindowScale)
    {
        // Only the exact value "1" turns output on; any other value, or no value at all, stays
        // silent.
        if (!string.Equals(Environment.GetEnvironmentVariable(TraceEnvironmentVariable), "1", StringComparison.Ordinal))
        {
            return;
        }

        Console.Error.WriteLine(
            $"[window-drag] source={_source} stage={stage} pointer={pointerScreenPoint.X:0.###},{pointerScreenPoint.Y:0.###} scale={pointerToWindowScale:0.###} startWindow={startWindowScreenPosition.X},{startWindowScreenPosition.Y} nextWindow={nextWindowScreenPosition.X},{nextWindowScreenPosition.Y}");
    }
}
