/*
 * Routes push-to-talk keyboard input for the main window. While shortcut capture is open, key
 * presses become a candidate shortcut or an error message; otherwise, in push-to-talk mode with
 * the global shortcut turned off, matching key-down and key-up events start and end a local hold.
 * The preview handlers try capture first and local handling second. Shutdown runs once behind an
 * interlocked flag: it ends any hold, unhooks view-model and global-service events, disposes the
 * input router and global service, closes the indicator, and resets hold state.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Taldevan.Desktop.Features.Shell.Models;
using Taldevan.Desktop.Features.Shell.Services;
using Taldevan.Desktop.Features.Shell.ViewModels;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Views;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;

namespace Taldevan.Desktop.Features.Shell.Views;

public partial class MainWindow : Window
{
    private static readonly TimeSpan ApplicationShutdownTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan TaskbarControlsRefreshInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan TaskbarControlsRefreshTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// At 50 ms the indicator is sampled about 20 times per second.
    /// </summary>
    private static readonly TimeSpan PushToTalkIndicatorSampleInterval = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Both conditions must hold. For example, expected 3 and current 4 gives false even when the
    /// committed mode is "push-to-talk", so a transition started before a generation bump is
    /// rejected. The mode string is compared ordinally and is case-sensitive.
    /// </summary>
    internal static bool IsCurrentPushToTalkModeTransition(
        long expectedGeneration,
        long currentGeneration,
        string? committedInputMode)
    {
        return expectedGeneration == currentGeneration
               && string.Equals(
                   committedInputMode,
                   "push-to-talk",
                   StringComparison.Ordinal);
    }

    private bool TryHandlePushToTalkShortcutCapture(KeyEventArgs e)
    {
        // Returning false lets the preview handler fall through to local push-to-talk handling.
        if (!_viewModel.PushToTalk.IsShortcutCaptureOpen)
        {
            return false;
        }

        // Tab stays unhandled so focus navigation still works while capture is open.
        if (e.Key == Key.Tab)
        {
            return false;
        }

        if (e.Key == Key.Escape)
        {
            // The key is consumed even when cancel cannot execute, so Escape never leaks to other
            // handlers during capture.
            if (_viewModel.PushToTalk.CancelShortcutCaptureCommand.CanExecute(null))
            {
                _viewModel.PushToTalk.CancelShortcutCaptureCommand.Execute(null);
            }

            e.Handled = true;
            return true;
        }

        if (e.Key == Key.Enter)
        {
            if (_viewModel.PushToTalk.CanSaveCapturedShortcut)
            {
                // The save is started and its task is discarded, so the key handler does not wait
                // for it.
                _ = _viewModel.PushToTalk.SaveCapturedShortcutCommand.ExecuteAsync(null);
            }

            e.Handled = true;
            return true;
        }

        var result = PushToTalkShortcutAvaloniaKeyConverter.TryCreate(e.Key, e.KeyModifiers, out var shortcut);
        if (result.IsValid)
        {
            _viewModel.PushToTalk.SetShortcutCaptureCandidate(shortcut!);
        }
        else if (!IsModifierKey(e.Key))
        {
            _viewModel.PushToTalk.SetShortcutCaptureError(result.Message);
        }

        // Every other key is consumed while capture is open, valid or not.
        e.Handled = true;
        return true;
    }

    private bool TryHandleLocalPushToTalkKeyDown(KeyEventArgs e)
    {
        var state = _viewModel.PushToTalk.CurrentState;
        // With the global shortcut enabled, the event is left unhandled here and local handling
        // does nothing.
        if (state.InputMode != "push-to-talk"
            || state.EnableGlobalShortcut
            || !state.Shortcut.MatchesKeyDown(e.Key, e.KeyModifiers))
        {
            return false;
        }

        HandlePushToTalkPressed();
        e.Handled = true;
        return true;
    }

    private bool TryHandleLocalPushToTalkKeyUp(KeyEventArgs e)
    {
        // While a press is being held until release, the shortcut recorded at press time is
        // matched first, so the release is still recognised if the current settings no longer
        // match that key.
        if (_ignorePushToTalkPressUntilRelease && _pushToTalkPressedShortcut is not null)
        {
            if (_pushToTalkPressedShortcut.Value.MatchesKeyUp(e.Key))
            {
                HandlePushToTalkReleased(GlobalPushToTalkShortcutReleaseOrigin.NativeInput);
                e.Handled = true;
                return true;
            }
        }

        var state = _viewModel.PushToTalk.CurrentState;
        if (state.InputMode != "push-to-talk"
            || state.EnableGlobalShortcut
            || !state.Shortcut.MatchesKeyUp(e.Key))
        {
            return false;
        }

        HandlePushToTalkReleased(GlobalPushToTalkShortcutReleaseOrigin.NativeInput);
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Matching is by enum name substring. For example, LeftCtrl contains "Ctrl" and gives true,
    /// while A gives false.
    /// </summary>
    private static bool IsModifierKey(Key key)
    {
        var name = key.ToString();
        return name.Contains("Ctrl", StringComparison.Ordinal)
               || name.Contains("Shift", StringComparison.Ordinal)
               || name.Contains("Alt", StringComparison.Ordinal)
               || name.Contains("Win", StringComparison.Ordinal)
               || name.Contains("Meta", StringComparison.Ordinal);
    }

    private void OnPushToTalkPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (TryHandlePushToTalkShortcutCapture(e))
        {
            return;
        }

        TryHandleLocalPushToTalkKeyDown(e);
    }

    private void OnPushToTalkPreviewKeyUp(object? sender, KeyEventArgs e)
    {
        if (TryHandleLocalPushToTalkKeyUp(e))
        {
            return;
        }

        // Once local release handling has declined the event, capture mode swallows every key-up
        // except Tab.
        if (_viewModel.PushToTalk.IsShortcutCaptureOpen)
        {
            if (e.Key == Key.Tab)
            {
                return;
            }

            e.Handled = true;
            return;
        }
    }

    private void AttachLocalPushToTalkWindow(Window? window)
    {
        // Volatile.Read ensures that after shutdown has set the flag, no window is attached to the
        // router.
        if (Volatile.Read(ref _pushToTalkUiShutdown) == 0)
        {
            _localPushToTalkInputRouter?.Attach(window);
        }
    }

    private void PreparePushToTalkUiForShutdown()
    {
        // Ends the hold without waiting for physical release and without cancelling capture;
        // subscriptions and windows stay in place.
        TerminatePushToTalkHold(waitForPhysicalRelease: false, cancelCapture: false);
    }

    private void ShutdownPushToTalkUi()
    {
        // Interlocked.Exchange makes the teardown run at most once, even if it is called
        // repeatedly or concurrently.
        if (Interlocked.Exchange(ref _pushToTalkUiShutdown, 1) != 0)
        {
            return;
        }

        TerminatePushToTalkHold(waitForPhysicalRelease: false, cancelCapture: false);
        _viewModel.PushToTalk.StateChanged -= OnPushToTalkSettingsStateChanged;
        _viewModel.PushToTalk.DetachShortcutApplyHandler();
        _viewModel.PropertyChanged -= OnPushToTalkHostViewModelPropertyChanged;
        _localPushToTalkInputRouter?.Dispose();
        _localPushToTalkInputRouter = null;

        if (_globalPushToTalkShortcutService is not null)
        {
            // Handlers are detached before Dispose so no press or release reaches this window
            // during or after disposal.
            _globalPushToTalkShortcutService.Pressed -= OnGlobalPushToTalkPressed;
            _globalPushToTalkShortcutService.Released -= OnGlobalPushToTalkReleased;
            _globalPushToTalkShortcutService.Dispose();
            _globalPushToTalkShortcutService = null;
        }

        if (_pushToTalkIndicatorTimer is not null)
        {
            // The timer is stopped before its Tick handler is removed so no further tick runs.
            _pushToTalkIndicatorTimer.Stop();
            _pushToTalkIndicatorTimer.Tick -= OnPushToTalkIndicatorTimerTick;
            _pushToTalkIndicatorTimer = null;
        }

        _pushToTalkIndicatorViewModel?.Reset();
        _pushToTalkIndicatorWindow?.Close();
        _pushToTalkIndicatorWindow = null;
        _pushToTalkIndicatorViewModel = null;
        _isPushToTalkPhysicalKeyDown = false;
        _isPushToTalkCaptureActive = false;
        _ignorePushToTalkPressUntilRelease = false;
        _pushToTalkPhysicalGeneration = 0;
        _pushToTalkCaptureGeneration = 0;
        // The mode generation is incremented instead of zeroed, so any pending check through
        // IsCurrentPushToTalkModeTransition sees a mismatch and fails.
        Interlocked.Increment(ref _pushToTalkModeGeneration);
        _pushToTalkPressedScreenGeneration = 0;
        _pushToTalkPressedScreenBounds = null;
        _pushToTalkPressedShortcut = null;
        _pushToTalkBeginTask = null;
    }
}
