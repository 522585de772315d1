/*
 * Maps a pointer position to frame-relative coordinates, where 0 and 1 are the frame edges and y
 * grows downward, from either bottom-left or top-left input, and tags each result with a frame
 * revision. ShouldSend then decides whether a new projection differs enough from the last one sent
 * to emit.
 */
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Models;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

/// <summary>
/// Projects desktop-global pointer coordinates into the normalized frame used by
/// pointer telemetry. Native coordinates are bottom-left origin. Avalonia window
/// positions are top-left origin.
/// </summary>
public static class PointerStateProjector
{
    private const double InsideMargin = 0.25;

    public static PointerStateProjection ProjectFromNativePoints(
        double mouseX,
        double mouseY,
        double frameX,
        double frameY,
        double frameWidth,
        double frameHeight,
        long frameRevision = 0)
    {
        // Sizes below 1 are clamped to 1, so a zero or negative frame never divides by zero.
        var safeWidth = Math.Max(frameWidth, 1);
        var safeHeight = Math.Max(frameHeight, 1);
        var x = (mouseX - frameX) / safeWidth;
        // Flips y: a frame at Y 100 with height 200 and the mouse at 250 gives (300 - 250) / 200 =
        // 0.25.
        var y = (frameY + safeHeight - mouseY) / safeHeight;
        return CreateProjection(x, y, frameRevision);
    }

    public static PointerStateProjection ProjectFromTopLeftPixels(
        double mouseX,
        double mouseY,
        double frameX,
        double frameY,
        double frameWidth,
        double frameHeight,
        long frameRevision = 0)
    {
        var safeWidth = Math.Max(frameWidth, 1);
        var safeHeight = Math.Max(frameHeight, 1);
        var x = (mouseX - frameX) / safeWidth;
        var y = (mouseY - frameY) / safeHeight;
        return CreateProjection(x, y, frameRevision);
    }

    public static bool ShouldSend(PointerStateProjection? lastSent, PointerStateProjection next, double minimumDelta)
    {
        // With nothing sent yet, only a pointer inside the frame starts reporting.
        if (lastSent is not { } previous)
            return next.Inside;

        if (previous.FrameRevision != next.FrameRevision)
            return true;

        if (previous.Inside != next.Inside)
            return true;

        // Once an outside position has been sent, further movement outside is ignored.
        if (!next.Inside)
            return false;

        var dx = Math.Abs(next.X - previous.X);
        var dy = Math.Abs(next.Y - previous.Y);
        return dx >= minimumDelta || dy >= minimumDelta;
    }

    private static PointerStateProjection CreateProjection(double x, double y, long frameRevision)
    {
        // The quarter-frame margin means a point 50 pixels left of a 200-wide frame still counts
        // as inside.
        var inside = x >= -InsideMargin
            && x <= 1 + InsideMargin
            && y >= -InsideMargin
            && y <= 1 + InsideMargin;
        return new PointerStateProjection(x, y, inside, frameRevision);
    }
}
