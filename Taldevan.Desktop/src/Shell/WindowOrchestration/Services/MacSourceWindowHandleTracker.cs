/*
 * Holds a single current source window handle, and on replacement returns the handle it displaced;
 * Take hands the handle over and clears it.
 */
using System;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

internal sealed class MacSourceWindowHandleTracker
{
    private nint _current;

    internal nint Current => _current;

    internal nint Replace(
        nint sourceWindowHandle)
    {
        if (sourceWindowHandle == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        nint previous = _current;
        _current = sourceWindowHandle;

        // Returns zero when the handle is unchanged, so only a different earlier handle is
        // reported.
        return previous == sourceWindowHandle
            ? IntPtr.Zero
            : previous;
    }

    internal nint Take()
    {
        nint current = _current;
        _current = IntPtr.Zero;
        return current;
    }
}
