using Taldevan.Desktop.Features.CharacterPreview.Models;

namespace Taldevan.Desktop.Features.CharacterPreview.Services;

/// <summary>
/// Builds the native rectangle of the preview surface from its layout in device-independent units.
/// </summary>
public static class CharacterPreviewBoundsCalculator
{
    /// <summary>
    /// The offset inside the window and the size are given in device-independent units and scaled
    /// to pixels; the screen position is already in pixels. A non-finite or non-positive scaling
    /// counts as 1. Example: a 300 x 200 surface at (10, 20) with scaling 1.5 gives 450 x 300
    /// pixels at (15, 30) in the window.
    /// </summary>
    public static CharacterPreviewBounds Calculate(
        double parentX,
        double parentY,
        double width,
        double height,
        int screenX,
        int screenY,
        double renderScaling)
    {
        var scale = double.IsFinite(renderScaling) && renderScaling > 0 ? renderScaling : 1;
        return new CharacterPreviewBounds(
            screenX,
            screenY,
            (int)Math.Round(parentX * scale),
            (int)Math.Round(parentY * scale),
            (int)Math.Round(width * scale),
            (int)Math.Round(height * scale),
            scale);
    }
}
