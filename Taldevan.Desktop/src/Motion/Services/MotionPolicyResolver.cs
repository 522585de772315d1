/*
 * Builds a playback policy by layering overrides on a default chosen by request kind. Spot and
 * DragReaction start from DefaultSpot, and every other kind starts from DefaultBaseStateSegment.
 * The assignment override and then the request override each replace only the fields they set.
 */
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.Motion.Services;

/// <summary>
/// 再生方針を解決
/// </summary>
public sealed class MotionPolicyResolver
{
    /// <summary>
    /// 再生方針を解決
    /// </summary>
    /// <param name="kind">再生要求内容</param>
    /// <param name="assignmentOverride">割り当て方針</param>
    /// <param name="requestOverride">個別要求方針</param>
    /// <returns>再生方針</returns>
    public MotionPlaybackPolicy Resolve(
        MotionPlaybackRequestKind kind,
        MotionPlaybackPolicyOverride? assignmentOverride = null,
        MotionPlaybackPolicyOverride? requestOverride = null)
    {
        var baseline = kind is MotionPlaybackRequestKind.Spot or MotionPlaybackRequestKind.DragReaction
            ? MotionPlaybackPolicy.DefaultSpot
            : MotionPlaybackPolicy.DefaultBaseStateSegment;

        // The request override is applied last, so it wins over the assignment override, field by
        // field.
        return Apply(Apply(baseline, assignmentOverride), requestOverride);
    }

    private static MotionPlaybackPolicy Apply(
        MotionPlaybackPolicy policy,
        MotionPlaybackPolicyOverride? policyOverride)
    {
        if (policyOverride is null)
            return policy;

        // Only values taken from an override are clamped, Speed to 0.01–10 and FadeSeconds to 0–5;
        // for example, Speed 20 becomes 10 and fade -1 becomes 0.
        return policy with
        {
            Loop = policyOverride.Loop ?? policy.Loop,
            Speed = policyOverride.Speed is { } speed
                ? Math.Clamp(speed, 0.01f, 10f)
                : policy.Speed,
            FadeSeconds = policyOverride.FadeSeconds is { } fade
                ? Math.Clamp(fade, 0f, 5f)
                : policy.FadeSeconds
        };
    }
}
