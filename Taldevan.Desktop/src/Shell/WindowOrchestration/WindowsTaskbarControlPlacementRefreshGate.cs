/*
 * Guards taskbar control placement refreshes. TryBegin admits one refresh at a time and captures
 * the session generation and monitor bounds it started with, Complete releases the slot, and
 * CanApply rejects a result whose captured values no longer match the current state. The placement
 * record describes the outcome.
 */
using System.Threading;
using Avalonia;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration;

/// <summary>
/// 古い結果の適用を防ぐため、セッション世代と対象モニター範囲を保持する。
/// </summary>
public readonly record struct WindowsTaskbarControlPlacementRequest(
    long SessionGeneration,
    PixelRect TargetMonitorBounds);

public sealed class WindowsTaskbarControlPlacementRefreshGate
{
    private int _isInFlight;

    public bool TryBegin(
        long sessionGeneration,
        PixelRect targetMonitorBounds,
        out WindowsTaskbarControlPlacementRequest request)
    {
        // The request is filled even when false is returned because another refresh holds the
        // slot.
        request = new WindowsTaskbarControlPlacementRequest(
            sessionGeneration,
            targetMonitorBounds);
        // Atomically switches the flag from 0 to 1, so concurrent callers get false until Complete
        // runs.
        return Interlocked.CompareExchange(ref _isInFlight, 1, 0) == 0;
    }

    /// <summary>
    /// Must follow each successful TryBegin, or every later TryBegin keeps returning false.
    /// </summary>
    public void Complete() => Interlocked.Exchange(ref _isInFlight, 0);

    /// <summary>
    /// A null current monitor, an inactive session, or a changed generation or bounds all make the
    /// result stale.
    /// </summary>
    public static bool CanApply(
        WindowsTaskbarControlPlacementRequest request,
        long currentSessionGeneration,
        PixelRect? currentTargetMonitorBounds,
        bool isSessionActive) =>
        isSessionActive
            && request.SessionGeneration == currentSessionGeneration
            && currentTargetMonitorBounds is { } currentBounds
            && request.TargetMonitorBounds == currentBounds;
}

/// <summary>
/// Taskbar 上のコントロール配置結果。
/// </summary>
public sealed record WindowsTaskbarControlPlacement(
    WindowsTaskbarControlPlacementStatus Status,
    WindowsTaskbarControlLayout Layout,
    nint TaskbarHandle,
    PixelRect Bounds,
    double Scaling)
{
    /// <summary>
    /// A TemporarilyHidden placement keeps its taskbar handle but has an Unavailable layout, so it
    /// is never available.
    /// </summary>
    public bool IsAvailable =>
        Status == WindowsTaskbarControlPlacementStatus.Available &&
        Layout != WindowsTaskbarControlLayout.Unavailable &&
        TaskbarHandle != 0;

    public bool IsTemporarilyHidden =>
        Status == WindowsTaskbarControlPlacementStatus.TemporarilyHidden;

    public static WindowsTaskbarControlPlacement TemporarilyHidden(nint taskbarHandle) =>
        new(
            WindowsTaskbarControlPlacementStatus.TemporarilyHidden,
            WindowsTaskbarControlLayout.Unavailable,
            taskbarHandle,
            default,
            0);

    public static WindowsTaskbarControlPlacement Unavailable { get; } =
        new(
            WindowsTaskbarControlPlacementStatus.Unavailable,
            WindowsTaskbarControlLayout.Unavailable,
            0,
            default,
            0);
}
