namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

/// <summary>
/// A renderer-reported character visual top in CSS pixels, together with
/// the viewport size it was measured in.
/// </summary>
public sealed class CharacterVisualTopEvent
{
    public string Target { get; set; } = string.Empty;
    /// <summary>
    /// Compare revisions to drop stale reports; the viewport size lets TopCssY be rescaled.
    /// </summary>
    public long VisualRevision { get; set; }
    public bool Active { get; set; }
    public double TopCssY { get; set; }
    public double ViewportWidthCssPx { get; set; }
    public double ViewportHeightCssPx { get; set; }
}
