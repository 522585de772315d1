namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// Why a playback did not start or did not finish. None (also read as Unspecified) means no
/// category was given, and the renderer reason is used instead where there is one.
/// </summary>
public enum MotionPlaybackFailureCategory
{
    None,
    Unspecified = None,
    AssetUnavailable,
    InvalidAsset,
    InvalidPayload,
    ModelUnavailable,
    RendererError,
    StartTimedOut,
    Canceled,
    Superseded
}
