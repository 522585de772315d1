/*
 * Wraps an Avalonia IPointer as a capture port. It reports the pointer's captured element and
 * forwards capture changes. Null is allowed, so capturing null releases the pointer. Any non-null
 * owner that is not an IInputElement is rejected.
 */
using Avalonia.Input;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Views;

internal sealed class AvaloniaNativePointerCapturePort
    : INativePointerCapturePort
{
    private readonly IPointer _pointer;

    public AvaloniaNativePointerCapturePort(IPointer pointer)
    {
        ArgumentNullException.ThrowIfNull(pointer);
        _pointer = pointer;
    }

    public object? CapturedOwner => _pointer.Captured;

    public void Capture(object? owner)
    {
        if (owner is not null and not IInputElement)
        {
            throw new ArgumentException(
                "A pointer capture owner must be an input element.",
                nameof(owner));
        }
        _pointer.Capture((IInputElement?)owner);
    }
}
