/*
 * Chooses one taskbar window for a monitor rectangle. It lists the top-level windows through the
 * native port and keeps those whose class is one of the two taskbar class names. Each one is
 * scored by how much its TryGetMonitorBounds rectangle overlaps the target, and the largest
 * overlap wins. Every outcome, including any thrown exception other than OutOfMemoryException,
 * comes back as a lookup result with a failure reason.
 */
using Avalonia;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

// 目標モニターの物理座標と最も重なるタスクバー HWND を一件だけ返す。
internal sealed class WindowsTaskbarWindowLocator
{
    internal const string PrimaryTaskbarClassName = "Shell_TrayWnd";
    internal const string SecondaryTaskbarClassName = "Shell_SecondaryTrayWnd";

    private readonly IWindowsWindowNativePort _native;

    internal WindowsTaskbarWindowLocator(IWindowsWindowNativePort native)
    {
        _native = native ?? throw new ArgumentNullException(nameof(native));
    }

    /// <summary>
    /// Wraps the core search so callers get NativeCallFailed instead of an exception. The filter
    /// leaves out OutOfMemoryException, so that exception still propagates.
    /// </summary>
    internal WindowsTaskbarWindowLookupResult FindForMonitor(PixelRect targetMonitorBounds)
    {
        try
        {
            return FindForMonitorCore(targetMonitorBounds);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return Failed(
                targetMonitorBounds,
                WindowsTaskbarWindowLookupFailure.NativeCallFailed);
        }
    }

    private WindowsTaskbarWindowLookupResult FindForMonitorCore(PixelRect targetMonitorBounds)
    {
        // The checks run in this order, so an unsupported platform is reported before the
        // rectangle is validated or any windows are listed.
        if (!_native.IsSupported)
        {
            return Failed(
                targetMonitorBounds,
                WindowsTaskbarWindowLookupFailure.Unsupported);
        }

        if (!IsValidPhysicalRect(targetMonitorBounds))
        {
            return Failed(
                targetMonitorBounds,
                WindowsTaskbarWindowLookupFailure.InvalidTargetMonitor);
        }

        if (!_native.TryEnumerateTopLevelWindows(out var topLevelWindows))
        {
            return Failed(
                targetMonitorBounds,
                WindowsTaskbarWindowLookupFailure.TopLevelEnumerationFailed);
        }

        // Because the best area starts at zero, a taskbar must overlap the target to be chosen.
        // The strict greater-than keeps the first listed handle when two areas tie.
        nint bestHandle = IntPtr.Zero;
        long bestArea = 0;

        foreach (var handle in topLevelWindows)
        {
            // Short-circuiting skips a handle as soon as it is not a window, its class name cannot
            // be read or matches neither taskbar name, or its monitor rectangle cannot be
            // obtained.
            if (!_native.IsWindow(handle) ||
                !_native.TryGetWindowClassName(handle, out var className) ||
                className != PrimaryTaskbarClassName &&
                className != SecondaryTaskbarClassName ||
                !_native.TryGetMonitorBounds(handle, out var collapsedTaskbarBounds))
            {
                continue;
            }

            var intersectionArea = CalculateIntersectionArea(targetMonitorBounds, collapsedTaskbarBounds);

            if (intersectionArea > bestArea)
            {
                bestArea = intersectionArea;
                bestHandle = handle;
            }
        }

        if (bestHandle == IntPtr.Zero || bestArea <= 0)
        {
            return Failed(
                targetMonitorBounds,
                WindowsTaskbarWindowLookupFailure.TaskbarUnavailable);
        }

        return new WindowsTaskbarWindowLookupResult(
            bestHandle,
            targetMonitorBounds,
            WindowsTaskbarWindowLookupFailure.None);
    }

    private static WindowsTaskbarWindowLookupResult Failed(
        PixelRect targetMonitorBounds,
        WindowsTaskbarWindowLookupFailure failure)
    {
        return new WindowsTaskbarWindowLookupResult(
            IntPtr.Zero,
            targetMonitorBounds,
            failure);
    }

    /// <summary>
    /// Edges are widened to long before adding, so X plus Width cannot overflow int. Example:
    /// (0,0,1920,1080) and (0,1040,1920,40) overlap by 1920 by 40, an area of 76800. Rectangles
    /// that don't overlap clamp to 0.
    /// </summary>
    private static long CalculateIntersectionArea(PixelRect left, PixelRect right)
    {
        var leftBounds = (
            X: (long)left.X,
            Y: (long)left.Y,
            Right: (long)left.X + left.Width,
            Bottom: (long)left.Y + left.Height);
        var rightBounds = (
            X: (long)right.X,
            Y: (long)right.Y,
            Right: (long)right.X + right.Width,
            Bottom: (long)right.Y + right.Height);

        var x = Math.Max(leftBounds.X, rightBounds.X);
        var y = Math.Max(leftBounds.Y, rightBounds.Y);
        var overlapRight = Math.Min(leftBounds.Right, rightBounds.Right);
        var bottom = Math.Min(leftBounds.Bottom, rightBounds.Bottom);

        return Math.Max(0, overlapRight - x) * Math.Max(0, bottom - y);
    }

    private static bool IsValidPhysicalRect(PixelRect bounds)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return false;
        }

        // Example: X = int.MaxValue - 10 with Width 20 puts the right edge past int.MaxValue, so
        // the rectangle is rejected.
        var right = (long)bounds.X + bounds.Width;
        var bottom = (long)bounds.Y + bounds.Height;
        return right <= int.MaxValue && bottom <= int.MaxValue;
    }
}
