/*
 * Wraps native pointer capture: reading the current owner and capturing for one.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Views;

internal interface INativePointerCapturePort
{
    object? CapturedOwner { get; }

    void Capture(object owner);
}
