/*
 * Mutable message keyed by target and playback id, with a revision number and measured values,
 * plus the viewport height and device pixel ratio in effect when they were taken.
 */
namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

/// <summary>
/// A renderer-measured current motion-window policy.
/// </summary>
public sealed class MotionWindowPresentationEvent
{
    public string Target { get; set; } = string.Empty;
    public string PlaybackId { get; set; } = string.Empty;
    public long PresentationRevision { get; set; }
    public bool Active { get; set; }
    public double GroundingOffsetMeters { get; set; }
    public double WorldZeroCssY { get; set; }
    public double CssPixelsPerMeter { get; set; }
    public double ViewportHeightCssPx { get; set; }
    public double DevicePixelRatio { get; set; }
}
