/*
 * Raises an operating-system alert for a worker attention cue. On Windows it requests attention
 * for the window and shows a tray balloon with the cue's title and body. On macOS it requests
 * attention and delivers a user notification. On other platforms it does nothing. Any exception
 * thrown while notifying is reported to diagnostics and swallowed, so a failed notification never
 * reaches the caller.
 */
using System;
using Avalonia.Controls;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

namespace Taldevan.Desktop.Features.WorkChat.Services;

internal static class WorkerOsNotificationService
{
    public static void Show(Window window, WorkerAttentionCue cue)
    {
        // This check sits outside the try, so a null cue still throws to the caller instead of
        // being swallowed.
        ArgumentNullException.ThrowIfNull(cue);

        try
        {
            if (OperatingSystem.IsWindows())
            {
                ShowWindows(window, cue);
                return;
            }

            if (OperatingSystem.IsMacOS())
            {
                ShowMac(cue);
            }
        }
        catch (Exception exception)
        {
            DiagnosticsBootstrap.CaptureHandledException(
                "worker_attention_os_notification",
                exception);
        }
    }

    private static void ShowWindows(Window window, WorkerAttentionCue cue)
    {
        // A null window produces a null handle, which is passed on to the interop calls as is.
        WindowsWindowInterop.RequestUserAttention(
            window?.TryGetPlatformHandle());
        WindowsWindowInterop.ShowTrayBalloon(
            window?.TryGetPlatformHandle(),
            cue.Title,
            cue.Body);
    }

    private static void ShowMac(WorkerAttentionCue cue)
    {
        MacWindowInputInterop.RequestUserAttention();
        MacWindowInputInterop.DeliverUserNotification(
            cue.Title,
            cue.Body);
    }
}
