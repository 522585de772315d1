/*
 * Raises the visible window behind an Avalonia platform handle to one level above the Dock and
 * orders it to the front, all through a native port. Apply runs a fixed chain: resolve the source
 * handle, resolve the visible handle, query the Dock level, set the level, read it back, then
 * order front. The first step that fails ends the chain with its own failure code. Exceptions from
 * the port become NativeCallFailed and go to an optional reporter.
 */
using System;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

internal sealed class MacDockOverlayLevelController
{
    private readonly IMacDockOverlayLevelNativePort _native;
    /// <summary>
    /// Optional sink for exceptions caught in Apply; TryReportException swallows anything it
    /// throws.
    /// </summary>
    private readonly Action<string, Exception>? _reportException;

    internal MacDockOverlayLevelController(
        IMacDockOverlayLevelNativePort native,
        Action<string, Exception>? reportException = null)
    {
        _native = native
            ?? throw new ArgumentNullException(nameof(native));

        _reportException = reportException;
    }

    internal MacDockOverlayLevelResult Apply(
        Avalonia.Platform.IPlatformHandle platformHandle)
    {
        nint sourceWindowHandle = IntPtr.Zero;
        nint visibleWindowHandle = IntPtr.Zero;
        long? requestedLevel = null;
        long? appliedLevel = null;

        // The local function captures the four locals, so a failure result carries the values set
        // before the failing step; for example, a readback failure still reports both handles and
        // requestedLevel.
        MacDockOverlayLevelResult Failed(
            MacDockOverlayLevelFailure failure)
        {
            return new MacDockOverlayLevelResult(
                sourceWindowHandle,
                visibleWindowHandle,
                requestedLevel,
                appliedLevel,
                failure);
        }

        try
        {
            if (!_native.TryResolveSourceWindowHandle(
                    platformHandle,
                    out sourceWindowHandle)
                || sourceWindowHandle == IntPtr.Zero)
            {
                return Failed(
                    MacDockOverlayLevelFailure.SourceWindowUnavailable);
            }

            if (!_native.TryResolveVisibleWindowHandle(
                    sourceWindowHandle,
                    out visibleWindowHandle)
                || visibleWindowHandle == IntPtr.Zero)
            {
                return Failed(
                    MacDockOverlayLevelFailure.VisibleWindowUnavailable);
            }

            if (!_native.TryGetDockWindowLevel(
                    out long dockLevel))
            {
                return Failed(
                    MacDockOverlayLevelFailure.DockLevelQueryFailed);
            }

            try
            {
                // checked turns a Dock level of long.MaxValue into DockLevelOverflow instead of
                // wrapping to a negative level.
                requestedLevel = checked(dockLevel + 1L);
            }
            catch (OverflowException)
            {
                return Failed(
                    MacDockOverlayLevelFailure.DockLevelOverflow);
            }

            if (!_native.TrySetWindowLevel(
                    visibleWindowHandle,
                    requestedLevel.Value))
            {
                return Failed(
                    MacDockOverlayLevelFailure.LevelSetFailed);
            }

            if (!_native.TryReadWindowLevel(
                    visibleWindowHandle,
                    out long observedLevel))
            {
                return Failed(
                    MacDockOverlayLevelFailure.LevelReadbackFailed);
            }

            appliedLevel = observedLevel;

            // The level counts as applied only when the read-back value equals the request; on a
            // mismatch, appliedLevel still holds the observed value for the caller.
            if (appliedLevel != requestedLevel)
            {
                return Failed(
                    MacDockOverlayLevelFailure.LevelReadbackMismatch);
            }

            // The window is ordered front only after its level has been confirmed.
            if (!_native.TryOrderFrontRegardless(
                    visibleWindowHandle))
            {
                return Failed(
                    MacDockOverlayLevelFailure.WindowOrderingFailed);
            }

            return new MacDockOverlayLevelResult(
                sourceWindowHandle,
                visibleWindowHandle,
                requestedLevel,
                appliedLevel,
                MacDockOverlayLevelFailure.None);
        }
        catch (Exception exception)
        {
            // An exception from any port call lands here and is reported under a fixed source name
            // before NativeCallFailed is returned.
            TryReportException(
                "mac_dock_overlay_level_apply",
                exception);

            return Failed(
                MacDockOverlayLevelFailure.NativeCallFailed);
        }
    }

    /// <summary>
    /// Swallows reporter failures so that a failing reporter cannot turn an already handled native
    /// error into an exception from Apply.
    /// </summary>
    private void TryReportException(
        string source,
        Exception exception)
    {
        try
        {
            _reportException?.Invoke(source, exception);
        }
        catch
        {
        }
    }
}
