/*
 * Tests whether an anchor, given by its horizontal center and floor Y, lies inside an owner's
 * bounds, treating the right and bottom edges as outside.
 */
using Avalonia;
namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
internal static class MotionCalibratedWindowOwnerAnchor {
    public static bool IsInside(PixelRect ownerBounds, double centerX, double floorY) {
        if (ownerBounds.Width <= 0 || ownerBounds.Height <= 0
            || !double.IsFinite(centerX) || !double.IsFinite(floorY)) return false;
        // Stepping just above the floor lets a floor on the bottom edge count as inside, e.g.
        // floorY 1080 with bottom 1080. A floor exactly on the top edge falls outside.
        var floorYInside = double.BitDecrement(floorY);
        if (!double.IsFinite(floorYInside)) return false;
        var right = (double)ownerBounds.X + ownerBounds.Width;
        var bottom = (double)ownerBounds.Y + ownerBounds.Height;
        return centerX >= ownerBounds.X && centerX < right
            && floorYInside >= ownerBounds.Y && floorYInside < bottom;
    }
}
