/*
 * Holds playback settings (loop, speed, fade seconds), with three presets that differ only in
 * whether they loop. It also holds an override record in which every setting is optional, and a
 * normalizer that prepares an override for storage: it clamps speed and fade, keeps a grounding
 * offset only for base-state requests, and collapses an override with nothing set to null.
 */
using System.Text.Json.Serialization;

namespace Taldevan.Desktop.Features.Motion.Models;

public sealed record MotionPlaybackPolicy(bool Loop, float Speed, float FadeSeconds)
{
    public static MotionPlaybackPolicy DefaultLooping { get; } = new(Loop: true, Speed: 1f, FadeSeconds: 1f);
    public static MotionPlaybackPolicy DefaultBaseStateSegment { get; } = new(Loop: false, Speed: 1f, FadeSeconds: 1f);
    public static MotionPlaybackPolicy DefaultSpot { get; } = new(Loop: false, Speed: 1f, FadeSeconds: 1f);
}

/// <summary>
/// A null field leaves that setting unset; GroundingOffsetMeters is read and written through a
/// custom JSON converter.
/// </summary>
public sealed record MotionPlaybackPolicyOverride(
    bool? Loop = null,
    float? Speed = null,
    float? FadeSeconds = null,
    [property: JsonConverter(typeof(GroundingOffsetMetersJsonConverter))]
    double? GroundingOffsetMeters = null);

public static class MotionPlaybackPolicyOverrideNormalizer
{
    public static MotionPlaybackPolicyOverride? NormalizeForStorage(
        MotionPlaybackPolicyOverride? policy,
        MotionPlaybackRequestKind kind,
        Action<string>? warn = null)
    {
        if (policy is null)
        {
            return null;
        }

        var offset = MotionGroundingOffset.NormalizeStored(policy.GroundingOffsetMeters);
        // The warning is raised from the raw input, separately from whatever NormalizeStored
        // returned for it.
        if (policy.GroundingOffsetMeters is not null
            && !double.IsFinite(policy.GroundingOffsetMeters.Value))
        {
            warn?.Invoke("groundingOffsetMeters が有限数でないため未校正として扱いました");
        }

        // A grounding offset survives only for BaseState requests; for any other kind it is
        // removed and the warning names the kind.
        if (kind != MotionPlaybackRequestKind.BaseState && offset is not null)
        {
            warn?.Invoke($"{kind} assignment の groundingOffsetMeters を除去しました");
            offset = null;
        }

        // Speed is clamped to 0.01–10, so 25 becomes 10 and 0 becomes 0.01; fade is clamped to 0–5
        // seconds, and Loop passes through unchanged.
        var normalized = new MotionPlaybackPolicyOverride(
            Loop: policy.Loop,
            Speed: policy.Speed is null ? null : Math.Clamp(policy.Speed.Value, 0.01f, 10f),
            FadeSeconds: policy.FadeSeconds is null ? null : Math.Clamp(policy.FadeSeconds.Value, 0f, 5f),
            GroundingOffsetMeters: offset);

        // An override left with no setting at all is stored as null rather than as an empty
        // record.
        return normalized.Loop is null
               && normalized.Speed is null
               && normalized.FadeSeconds is null
               && normalized.GroundingOffsetMeters is null
               ? null
               : normalized;
    }
}
