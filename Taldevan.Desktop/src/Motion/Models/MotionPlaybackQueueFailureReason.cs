namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// The values are implicit, from 0 to 2, so reordering the members changes any stored value.
/// </summary>
public enum MotionPlaybackQueueFailureReason
{
    RendererUnavailable,
    AssetUnavailable,
    InvalidAsset
}
