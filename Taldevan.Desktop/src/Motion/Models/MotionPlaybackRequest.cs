/*
 * Describes a motion to play: the request kind, the state key and an optional policy override.
 * Each of the four factories fixes one kind, so callers pass only the state and the override.
 */
namespace Taldevan.Desktop.Features.Motion.Models;

public sealed record MotionPlaybackRequest(
    MotionPlaybackRequestKind Kind,
    MotionStateKey State,
    MotionPlaybackPolicyOverride? PolicyOverride = null)
{
    /// <summary>
    /// The override is stored as given; it is not clamped here, and only
    /// MotionPlaybackPolicyOverrideNormalizer strips grounding offsets from non-BaseState kinds.
    /// </summary>
    public static MotionPlaybackRequest BaseState(
        MotionStateKey state,
        MotionPlaybackPolicyOverride? policyOverride = null)
    {
        return new MotionPlaybackRequest(MotionPlaybackRequestKind.BaseState, state, policyOverride);
    }

    public static MotionPlaybackRequest Spot(
        MotionStateKey state,
        MotionPlaybackPolicyOverride? policyOverride = null)
    {
        return new MotionPlaybackRequest(MotionPlaybackRequestKind.Spot, state, policyOverride);
    }

    public static MotionPlaybackRequest Temporary(
        MotionStateKey state,
        MotionPlaybackPolicyOverride? policyOverride = null)
    {
        return new MotionPlaybackRequest(MotionPlaybackRequestKind.Temporary, state, policyOverride);
    }

    public static MotionPlaybackRequest Transition(
        MotionStateKey state,
        MotionPlaybackPolicyOverride? policyOverride = null)
    {
        return new MotionPlaybackRequest(MotionPlaybackRequestKind.Transition, state, policyOverride);
    }
}
