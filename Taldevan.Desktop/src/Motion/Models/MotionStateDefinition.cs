/*
 * An immutable record describing one motion state as the catalog builds it; only the init
 * properties that fit the entry's kind are set, and the rest keep their enum defaults.
 */
namespace Taldevan.Desktop.Features.Motion.Models;

public sealed record MotionStateDefinition(
    MotionStateKey Key,
    MotionPlaybackRequestKind Kind,
    string DisplayName,
    string FolderPath,
    MotionEventPriority Priority,
    MotionStateKey? FallbackKey = null,
    MotionPlaybackPolicy? DefaultPolicy = null)
{
    public MotionPosture Posture { get; init; }
    public MotionActivity Activity { get; init; }
    public MotionPosture SourcePosture { get; init; }
    public MotionPosture TargetPosture { get; init; }
}
