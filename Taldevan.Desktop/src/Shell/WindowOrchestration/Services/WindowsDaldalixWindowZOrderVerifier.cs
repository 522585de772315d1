/*
 * Window roles and the z-order failures found when checking windows against the Windows taskbar.
 * Each failure has its own bit, so several can be combined in one value and tested with HasFlag;
 * None is zero.
 */
using Avalonia.Controls;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

internal enum WindowsDaldalixWindowRole
{
    CharacterDisplay,
    ControlDock,
    TaskbarControl
}

[Flags]
internal enum WindowsDaldalixWindowZOrderFailure
{
    None = 0,
    Unsupported = 1 << 0,
    WindowUnavailable = 1 << 1,
    WindowInvalid = 1 << 2,
    TopmostSetFailed = 1 << 3,
    TopmostReadbackFailed = 1 << 4,
    TopmostReadbackMismatch = 1 << 5,
    TaskbarUnavailable = 1 << 6,
    ZOrderEnumerationFailed = 1 << 7,
    WindowMissingFromZOrder = 1 << 8,
    NotAboveTaskbar = 1 << 9,
    NativeCallFailed = 1 << 10,
    ZOrderSetFailed = 1 << 11
}
