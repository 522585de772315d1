/*
 * Holds the taskbar layout result record and a test for whether an auto-hiding taskbar has slid
 * out of view on its monitor.
 */
using System;
using Avalonia;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration;

public sealed record WindowsTaskbarControlLayoutResult(
    WindowsTaskbarControlLayout Layout,
    PixelRect Bounds,
    double Scaling)
{
    public bool IsAvailable => Layout != WindowsTaskbarControlLayout.Unavailable;

    public static WindowsTaskbarControlLayoutResult Unavailable { get; } =
        new(WindowsTaskbarControlLayout.Unavailable, default, 0);
}

public static class WindowsTaskbarControlVisibilityPolicy
{
    public static bool IsAutoHideRetreated(
        PixelRect taskbarBounds,
        PixelRect monitorBounds,
        double scaling,
        bool autoHideEnabled)
    {
        if (!autoHideEnabled)
            return false;
        // With auto-hide on, unusable input counts as retreated. The scaling cap keeps 36 ×
        // scaling within int.
        if (taskbarBounds.Width <= 0 ||
            taskbarBounds.Height <= 0 ||
            monitorBounds.Width <= 0 ||
            monitorBounds.Height <= 0 ||
            scaling <= 0 ||
            scaling > int.MaxValue / 36d ||
            double.IsNaN(scaling) ||
            double.IsInfinity(scaling))
        {
            return true;
        }

        // Overlap of the taskbar and monitor rectangles, clamped to zero when they do not
        // intersect.
        int visibleWidth = Math.Max(
            0,
            Math.Min(taskbarBounds.Right, monitorBounds.Right) -
            Math.Max(taskbarBounds.X, monitorBounds.X));
        int visibleHeight = Math.Max(
            0,
            Math.Min(taskbarBounds.Bottom, monitorBounds.Bottom) -
            Math.Max(taskbarBounds.Y, monitorBounds.Y));
        int minimumDetectableSize = Math.Max(
            1,
            (int)Math.Round(36 * scaling, MidpointRounding.AwayFromZero));

        // A horizontal taskbar is judged by its visible height and a vertical one by its visible
        // width. For example, at scaling 1.25 the threshold is 45, so 2 visible rows means
        // retreated.
        return (taskbarBounds.Width >= taskbarBounds.Height ? visibleHeight : visibleWidth) <
            minimumDetectableSize;
    }
}
