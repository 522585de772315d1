/*
 * Makes up to three application windows topmost on Windows, then checks against one snapshot of
 * the top-level window order whether each sits above the target monitor's taskbar and whether they
 * stack in the intended sequence. Apply first sets and reads back topmost for each participating
 * window, then moves each to the top in reverse array order, then enumerates the Z order once to
 * fill per-window flags and an overall ordering verdict. Exceptions other than
 * OutOfMemoryException are caught and recorded as failure bits instead of propagating. The batch
 * result carries the taskbar lookup, one result per window and the combined verdict.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

/// <summary>
/// 先に Topmost を設定し、その後に一つの Z 順キャプチャから「Taskbar より上」を判定する。
/// </summary>
internal sealed class WindowsCharacterZOrderCoordinator
{
    /// <summary>
    /// Win32 WS_EX_TOPMOST bit, tested against the extended style read back after the topmost call.
    /// </summary>
    private const long WsExTopmost = 0x00000008L;
    private readonly IWindowsWindowNativePort _native;
    private readonly WindowsTaskbarWindowLocator _taskbarLocator;

    internal WindowsCharacterZOrderCoordinator(IWindowsWindowNativePort native)
    {
        _native = native ?? throw new ArgumentNullException(nameof(native));
        _taskbarLocator = new WindowsTaskbarWindowLocator(native);
    }

    internal WindowsTaskbarZOrderBatchResult Apply(
        Avalonia.PixelRect targetMonitorBounds,
        WindowsDaldalixWindowHandles windows)
    {
        // The taskbar is located before any window is changed, and this lookup is returned
        // unchanged in the batch result even when it is unavailable.
        WindowsTaskbarWindowLookupResult taskbarLookup = _taskbarLocator.FindForMonitor(targetMonitorBounds);
        // The array order is the intended stacking from top to bottom: character display, then
        // control dock, then taskbar control. ResolveDaldalixOrder depends on this order.
        var states = new[]
        {
            ApplyTopmost(WindowsDaldalixWindowRole.CharacterDisplay, windows.CharacterDisplay, isRequired: true),
            ApplyTopmost(WindowsDaldalixWindowRole.ControlDock, windows.ControlDock, isRequired: false),
            ApplyTopmost(WindowsDaldalixWindowRole.TaskbarControl, windows.TaskbarControl, isRequired: false)
        };

        // Moving TaskbarControl first and CharacterDisplay last means that, if each move puts its
        // window on top, CharacterDisplay finishes highest, matching the array order.
        for (int index = states.Length - 1; index >= 0; index--)
            ApplyZOrder(states[index]);

        // Stays null ("unknown") when the taskbar was not found or the Z-order read failed.
        // Otherwise it is set from the snapshot.
        bool? isAboveTaskbarForDaldalixWindows = null;
        if (!taskbarLookup.IsAvailable)
        {
            foreach (MutableWindowResult state in states)
            {
                if (state.IsParticipating)
                    state.Failure |= WindowsDaldalixWindowZOrderFailure.TaskbarUnavailable;
            }
        }
        else
        {
            // One enumeration feeds both the per-window taskbar check and the ordering check, so
            // the two verdicts describe the same moment.
            if (!TryReadZOrder(out IReadOnlyList<nint> zOrder, out bool nativeZOrderReadFailed))
            {
                foreach (MutableWindowResult state in states)
                {
                    if (state.IsParticipating)
                    {
                        // A thrown exception is reported as NativeCallFailed. A plain false return
                        // from the enumeration is reported as ZOrderEnumerationFailed.
                        state.Failure |= nativeZOrderReadFailed
                            ? WindowsDaldalixWindowZOrderFailure.NativeCallFailed
                            : WindowsDaldalixWindowZOrderFailure.ZOrderEnumerationFailed;
                    }
                }
            }
            else
            {
                ApplyZOrderReadback(states, taskbarLookup.TaskbarHandle, zOrder);
                isAboveTaskbarForDaldalixWindows = ResolveDaldalixOrder(states, zOrder);
            }
        }

        // Results keep the states order: CharacterDisplay, ControlDock, TaskbarControl.
        var results = new WindowsDaldalixWindowZOrderResult[states.Length];
        for (int index = 0; index < states.Length; index++)
            results[index] = states[index].ToResult();

        return new WindowsTaskbarZOrderBatchResult(
            taskbarLookup,
            new ReadOnlyCollection<WindowsDaldalixWindowZOrderResult>(results),
            isAboveTaskbarForDaldalixWindows);
    }

    private MutableWindowResult ApplyTopmost(
        WindowsDaldalixWindowRole role,
        nint windowHandle,
        bool isRequired)
    {
        // A required window participates even with a zero handle, so a missing CharacterDisplay is
        // reported as WindowUnavailable. An optional window with a zero handle is skipped and
        // carries no failure bits.
        var state = new MutableWindowResult(role, windowHandle, isRequired || windowHandle != IntPtr.Zero);
        if (!state.IsParticipating)
            return state;

        try
        {
            ApplyTopmostCore(state);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            state.Failure |= WindowsDaldalixWindowZOrderFailure.NativeCallFailed;
        }

        return state;
    }

    private void ApplyTopmostCore(MutableWindowResult state)
    {
        // Checks run in this order, and each records a single flag and stops: unsupported
        // platform, zero handle, handle no longer a window.
        if (!_native.IsSupported)
        {
            state.Failure |= WindowsDaldalixWindowZOrderFailure.Unsupported;
            return;
        }

        if (state.WindowHandle == IntPtr.Zero)
        {
            state.Failure |= WindowsDaldalixWindowZOrderFailure.WindowUnavailable;
            return;
        }

        if (!_native.IsWindow(state.WindowHandle))
        {
            state.Failure |= WindowsDaldalixWindowZOrderFailure.WindowInvalid;
            return;
        }

        // A failed set does not stop the readback, so TopmostSetFailed can appear together with
        // either readback outcome.
        state.TopmostSetSucceeded = _native.TrySetTopmostNoActivate(
            state.WindowHandle,
            out int setNativeError);
        state.NativeErrorCode = setNativeError;
        if (!state.TopmostSetSucceeded)
            state.Failure |= WindowsDaldalixWindowZOrderFailure.TopmostSetFailed;

        if (!_native.TryGetExtendedWindowStyle(state.WindowHandle, out long exStyle))
        {
            state.Failure |= WindowsDaldalixWindowZOrderFailure.TopmostReadbackFailed;
            return;
        }

        // For example, exStyle 0x00040008 gives IsTopmost true, while 0x00040000 gives false plus
        // TopmostReadbackMismatch.
        state.IsTopmost = (exStyle & WsExTopmost) != 0;
        if (state.IsTopmost != true)
            state.Failure |= WindowsDaldalixWindowZOrderFailure.TopmostReadbackMismatch;
    }

    private void ApplyZOrder(MutableWindowResult state)
    {
        if (!state.IsParticipating)
            return;

        try
        {
            ApplyZOrderCore(state);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // 呼び出し元へ例外を伝播せず、失敗分類として記録する。
            state.Failure |= WindowsDaldalixWindowZOrderFailure.NativeCallFailed;
        }
    }

    private void ApplyZOrderCore(MutableWindowResult state)
    {
        // These cases return silently because ApplyTopmostCore has already recorded Unsupported,
        // WindowUnavailable or WindowInvalid for the same window.
        if (!_native.IsSupported || state.WindowHandle == IntPtr.Zero)
            return;
        if (!_native.IsWindow(state.WindowHandle))
            return;

        state.ZOrderSetSucceeded = _native.TryMoveToTopNoActivate(
            state.WindowHandle,
            out int zOrderNativeError);
        state.ZOrderNativeErrorCode = zOrderNativeError;
        if (!state.ZOrderSetSucceeded)
            state.Failure |= WindowsDaldalixWindowZOrderFailure.ZOrderSetFailed;
    }

    private bool TryReadZOrder(
        out IReadOnlyList<nint> zOrder,
        out bool nativeReadFailed)
    {
        nativeReadFailed = false;
        try
        {
            // A plain false from the port leaves nativeReadFailed false. Only a caught exception
            // sets it.
            return _native.TryEnumerateTopLevelWindows(out zOrder);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            zOrder = Array.Empty<nint>();
            nativeReadFailed = true;
            return false;
        }
    }

    private static void ApplyZOrderReadback(
        IReadOnlyList<MutableWindowResult> states,
        nint taskbarHandle,
        IReadOnlyList<nint> zOrder)
    {
        // A smaller index is treated as higher in the stack. For example, a snapshot of
        // [character, dock, taskbar] gives taskbarIndex 2 and character index 0, so the character
        // window is above the taskbar.
        int taskbarIndex = IndexOf(zOrder, taskbarHandle);
        for (int index = 0; index < states.Count; index++)
        {
            MutableWindowResult state = states[index];
            if (!state.IsParticipating)
                continue;
            int windowIndex = IndexOf(zOrder, state.WindowHandle);
            // If the taskbar itself is absent from the snapshot, every participating window is
            // marked WindowMissingFromZOrder.
            if (taskbarIndex < 0 || windowIndex < 0)
            {
                state.Failure |= WindowsDaldalixWindowZOrderFailure.WindowMissingFromZOrder;
                continue;
            }
            state.IsAboveTaskbar = windowIndex < taskbarIndex;
            if (state.IsAboveTaskbar != true)
                state.Failure |= WindowsDaldalixWindowZOrderFailure.NotAboveTaskbar;
        }
    }

    private static bool? ResolveDaldalixOrder(
        IReadOnlyList<MutableWindowResult> states,
        IReadOnlyList<nint> zOrder)
    {
        // Participating windows must appear at strictly increasing indices in array order. For
        // example, character 3, dock 5, taskbar control 4 returns false at the taskbar control.
        // Any participating window absent from the snapshot yields null.
        int? previousIndex = null;
        for (int index = 0; index < states.Count; index++)
        {
            MutableWindowResult state = states[index];
            if (!state.IsParticipating)
                continue;
            int currentIndex = IndexOf(zOrder, state.WindowHandle);
            if (currentIndex < 0)
                return null;
            if (previousIndex.HasValue && currentIndex <= previousIndex.Value)
                return false;
            previousIndex = currentIndex;
        }
        return previousIndex.HasValue ? true : null;
    }

    private static int IndexOf(IReadOnlyList<nint> handles, nint expected)
    {
        // A zero handle never matches, so a required window with no handle counts as absent from
        // the snapshot.
        if (expected == IntPtr.Zero)
            return -1;
        for (int index = 0; index < handles.Count; index++)
        {
            if (handles[index] == expected)
                return index;
        }
        return -1;
    }

    /// <summary>
    /// Collects one window's state across the topmost, move and readback phases. Failure
    /// accumulates OR'd flags from every phase.
    /// </summary>
    private sealed class MutableWindowResult
    {
        internal MutableWindowResult(WindowsDaldalixWindowRole role, nint windowHandle, bool isParticipating)
        {
            Role = role;
            WindowHandle = windowHandle;
            IsParticipating = isParticipating;
        }

        internal WindowsDaldalixWindowRole Role { get; }
        internal nint WindowHandle { get; }
        internal bool IsParticipating { get; }
        internal bool TopmostSetSucceeded { get; set; }
        internal int NativeErrorCode { get; set; }
        internal bool ZOrderSetSucceeded { get; set; }
        internal int ZOrderNativeErrorCode { get; set; }
        internal bool? IsTopmost { get; set; }
        internal bool? IsAboveTaskbar { get; set; }
        internal WindowsDaldalixWindowZOrderFailure Failure { get; set; }

        internal WindowsDaldalixWindowZOrderResult ToResult() =>
            new(
                Role,
                WindowHandle,
                IsParticipating,
                TopmostSetSucceeded,
                NativeErrorCode,
                ZOrderSetSucceeded,
                ZOrderNativeErrorCode,
                IsTopmost,
                IsAboveTaskbar,
                Failure);
    }
}
