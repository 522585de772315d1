/*
 * Expression playback states, with Unspecified as the zero default ahead of Playing.
 */
namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public enum ExpressionPlaybackState
{
    Unspecified,
    Playing,
    Completed,
    Failed
}
