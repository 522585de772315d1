/*
 * Holds one window's placement outcome: whether the native topmost and z-order calls succeeded,
 * their error codes, and the observed topmost and above-taskbar state.
 */
namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

internal sealed record WindowsDaldalixWindowZOrderResult(
    WindowsDaldalixWindowRole Role,
    nint WindowHandle,
    bool IsParticipating,
    bool TopmostSetSucceeded,
    int NativeErrorCode,
    bool ZOrderSetSucceeded,
    int ZOrderNativeErrorCode,
    bool? IsTopmost,
    bool? IsAboveTaskbar,
    WindowsDaldalixWindowZOrderFailure Failure)
{
    internal bool IsSkipped => !IsParticipating;

    /// <summary>
    /// A skipped window counts as applied, and a null observed state fails this check.
    /// </summary>
    internal bool IsApplied =>
        IsSkipped ||
        Failure == WindowsDaldalixWindowZOrderFailure.None &&
        TopmostSetSucceeded &&
        ZOrderSetSucceeded &&
        IsTopmost == true &&
        IsAboveTaskbar == true;
}
