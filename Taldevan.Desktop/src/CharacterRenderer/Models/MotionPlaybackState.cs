/*
 * Seven motion playback states, Unspecified being zero; Completed, Failed and Canceled are
 * declared after Playing.
 */
namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public enum MotionPlaybackState
{
    Unspecified,
    Receiving,
    Loading,
    Playing,
    Completed,
    Failed,
    Canceled
}
