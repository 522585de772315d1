using Avalonia;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

/// <summary>
/// Picks the screen the character belongs to from a list of screen rectangles. Both lookups return
/// an index into that list, or -1 when no screen qualifies.
/// </summary>
internal static class CharacterScreenSelectionService
{
    /// <summary>
    /// The screen with the largest overlap wins; on a tie the earlier screen stays. A screen that
    /// only touches the window does not count.
    /// </summary>
    public static int SelectByLargestIntersection(PixelRect window, IReadOnlyList<PixelRect> screens)
    {
        ArgumentNullException.ThrowIfNull(screens);
        var bestIndex = -1;
        long bestArea = 0;
        for (var index = 0; index < screens.Count; index++)
        {
            var area = IntersectionArea(window, screens[index]);
            if (area > bestArea)
            {
                bestArea = area;
                bestIndex = index;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// The first screen holding the point, left and top edges included, right and bottom excluded.
    /// </summary>
    public static int SelectContainingPoint(PixelPoint point, IReadOnlyList<PixelRect> screens)
    {
        ArgumentNullException.ThrowIfNull(screens);
        for (var index = 0; index < screens.Count; index++)
        {
            var screen = screens[index];
            if (point.X >= screen.X &&
                point.Y >= screen.Y &&
                point.X < (long)screen.X + screen.Width &&
                point.Y < (long)screen.Y + screen.Height)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Edges are widened to long so that X + Width cannot overflow.
    /// </summary>
    private static long IntersectionArea(PixelRect left, PixelRect right)
    {
        var x = Math.Max((long)left.X, right.X);
        var y = Math.Max((long)left.Y, right.Y);
        var rightEdge = Math.Min((long)left.X + left.Width, (long)right.X + right.Width);
        var bottomEdge = Math.Min((long)left.Y + left.Height, (long)right.Y + right.Height);
        return Math.Max(0, rightEdge - x) * Math.Max(0, bottomEdge - y);
    }
}
