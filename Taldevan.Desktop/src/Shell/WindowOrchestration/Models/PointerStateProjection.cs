/*
 * Immutable pointer snapshot; IsWithinWindow requires both X and Y in the closed range 0 to 1,
 * ignoring Inside.
 */
namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Models;

public readonly record struct PointerStateProjection(
    double X,
    double Y,
    bool Inside,
    long FrameRevision = 0)
{
    public bool IsWithinWindow => X >= 0 && X <= 1 && Y >= 0 && Y <= 1;
}
