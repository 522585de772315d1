/*
 * Four causes of motion playback failure; AssetFailed is zero, making it the default value.
 */
namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public enum MotionPlaybackFailureReason
{
    AssetFailed,
    ModelUnavailable,
    InvalidPayload,
    RendererError
}
