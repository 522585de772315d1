/*
 * Shows a topmost, click-through, non-activating indicator window at a given screen position and,
 * on macOS, makes it follow the active desktop. Native window behavior is reapplied both when the
 * window opens and on every show call. The macOS interop hands back a source window handle that
 * the tracker holds, and any handle it replaces is released. Hiding, a close that is not
 * cancelled, and the closed event each release the tracked handle.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Views;

public partial class PushToTalkIndicatorWindow : Window
{
    /// <summary>
    /// Holds one macOS source window handle: Replace returns the one it displaces, and Take hands
    /// the current one over for release.
    /// </summary>
    private readonly MacSourceWindowHandleTracker _macSourceWindowHandleTracker = new();

    public PushToTalkIndicatorWindow()
    {
        InitializeComponent();
    }

    public void ShowIndicator(PixelPoint hostPosition)
    {
        Position = hostPosition;
        // Native behavior is applied on every call, even when the window is already visible.
        if (!IsVisible)
            Show();

        ApplyNativeWindowBehavior();
    }

    public void HideIndicator()
    {
        ReleaseMacWindowHost();
        Hide();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        ApplyNativeWindowBehavior();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // A cancelled close keeps the window open, so its handle stays tracked.
        if (!e.Cancel)
            ReleaseMacWindowHost();
    }

    protected override void OnClosed(EventArgs e)
    {
        ReleaseMacWindowHost();
        base.OnClosed(e);
    }

    private void ApplyNativeWindowBehavior()
    {
        Topmost = true;
        var platformHandle = this.TryGetPlatformHandle();

        var followApplied = MacWindowInputInterop.SetFollowActiveDesktop(
            platformHandle,
            followActiveDesktop: true,
            out var sourceWindowHandle);
        // Only a nonzero handle replaces the tracked one, and any handle it displaces is released.
        if (sourceWindowHandle != IntPtr.Zero)
        {
            var previousSourceWindowHandle = _macSourceWindowHandleTracker.Replace(sourceWindowHandle);
            if (previousSourceWindowHandle != IntPtr.Zero)
            {
                MacWindowInputInterop.ReleaseFollowActiveDesktop(
                    null, previousSourceWindowHandle);
            }
        }
        // This check runs after the handle bookkeeping, so a returned handle is tracked even if
        // this then throws.
        ThrowIfMacFollowActiveDesktopFailed(OperatingSystem.IsMacOS(), followApplied);
        MacWindowInputInterop.SetIgnoresMouseEvents(platformHandle, ignoresMouseEvents: true);
        WindowsWindowInterop.SetNoActivate(platformHandle, noActivate: true);
        WindowsWindowInterop.SetIgnoresMouseEvents(platformHandle, ignoresMouseEvents: true);
        WindowsWindowInterop.EnforceTopmost(platformHandle);
    }

    /// <summary>
    /// Throws only when running on macOS and the follow call failed; on other platforms the result
    /// is ignored.
    /// </summary>
    internal static void ThrowIfMacFollowActiveDesktopFailed(
        bool isMacOS,
        bool followActiveDesktopApplied)
    {
        if (isMacOS && !followActiveDesktopApplied)
        {
            throw new InvalidOperationException(
                "macOSのアクティブなデスクトップへ音声入力インジケータを表示できませんでした。");
        }
    }

    private void ReleaseMacWindowHost()
    {
        MacWindowInputInterop.ReleaseFollowActiveDesktop(
            this.TryGetPlatformHandle(),
            _macSourceWindowHandleTracker.Take());
    }
}
