/*
 * Turns a stream of frame bounds into a revision number that rises by one whenever the bounds
 * differ from the previous call.
 */
namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

/// <summary>
/// Increments a revision counter whenever the observed frame bounds change.
/// </summary>
internal sealed class PointerFrameRevisionTracker
{
    private PointerFrame? _lastFrame;

    public long CurrentRevision { get; private set; }

    public long Observe(double x, double y, double width, double height)
    {
        var frame = new PointerFrame(x, y, width, height);
        // The first observation only records the frame; record equality compares all four doubles
        // exactly, so any change bumps it.
        if (_lastFrame is { } previous && previous != frame)
            CurrentRevision++;

        _lastFrame = frame;
        return CurrentRevision;
    }

    private readonly record struct PointerFrame(double X, double Y, double Width, double Height);
}
