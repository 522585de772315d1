/*
 * Holds the viewport's screen and parent-relative position, size and render scaling, and offers a
 * usability check and a tolerant comparison.
 */
namespace Taldevan.Desktop.Features.CharacterPreview.Models;

/// <summary>
/// Native rectangle occupied by the Character Creator viewport plus its render scaling.
/// </summary>
public sealed record CharacterPreviewBounds(
    int ScreenX,
    int ScreenY,
    int ParentX,
    int ParentY,
    int Width,
    int Height,
    double RenderScaling)
{
    /// <summary>
    /// A zero or negative width or height makes the bounds unusable.
    /// </summary>
    public bool IsUsable => Width > 0 && Height > 0;

    /// <summary>
    /// Positions must match exactly, but size may drift by one pixel and scaling by under 0.001, so
    /// 800x600 and 801x599 at the same position compare equal.
    /// </summary>
    public bool ApproximatelyEquals(CharacterPreviewBounds other) =>
        ScreenX == other.ScreenX
        && ScreenY == other.ScreenY
        && ParentX == other.ParentX
        && ParentY == other.ParentY
        && Math.Abs(Width - other.Width) <= 1
        && Math.Abs(Height - other.Height) <= 1
        && Math.Abs(RenderScaling - other.RenderScaling) < 0.001;
}
