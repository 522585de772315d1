/*
 * Pairs a motion state with its chosen asset, path, policy and source assignment spec.
 */
namespace Taldevan.Desktop.Features.Motion.Models;

public sealed record ResolvedMotionAssignment(
    MotionStateKey State,
    MotionPlaybackRequestKind Kind,
    MotionAsset Asset,
    string Path,
    MotionPlaybackPolicy PlaybackPolicy,
    MotionAssignmentSpec SourceAssignment);
