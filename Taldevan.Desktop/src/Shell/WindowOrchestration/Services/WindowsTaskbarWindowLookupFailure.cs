/*
 * Reasons the Windows taskbar window lookup can fail; None means success.
 */
namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

internal enum WindowsTaskbarWindowLookupFailure
{
    None,
    Unsupported,
    InvalidTargetMonitor,
    TopLevelEnumerationFailed,
    TaskbarUnavailable,
    NativeCallFailed
}
