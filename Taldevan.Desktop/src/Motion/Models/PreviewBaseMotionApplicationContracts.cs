/*
 * Immutable record of a failed attempt to apply a base motion to the Preview renderer; its
 * constructor throws on bad input rather than clamping, so every built failure has a real
 * category, a defined recovery kind and a non-blank message. Its correlation value ties the
 * failure to a Preview owner lease, that lease's normal-motion issuance token, a target
 * generation, a motion intent revision and the requested base state.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.Motion.Models;

public sealed record PreviewBaseMotionFailure
{
    public PreviewBaseMotionFailure(
        PreviewBaseMotionFailureCorrelation correlation,
        MotionPlaybackFailureCategory failureCategory,
        MotionPlaybackFailureReason? failureReason,
        PreviewBaseMotionRecoveryKind recoveryKind,
        string message)
    {
        // None is rejected together with undefined values, so a failure always names an actual
        // category; an integer cast to the enum that matches no member also throws.
        if (!Enum.IsDefined(failureCategory) || failureCategory == MotionPlaybackFailureCategory.None)
        {
            throw new ArgumentOutOfRangeException(nameof(failureCategory));
        }

        // The reason is optional: null passes, but a non-null value must be a defined member.
        if (failureReason is { } reason && !Enum.IsDefined(reason))
        {
            throw new ArgumentOutOfRangeException(nameof(failureReason));
        }

        if (!Enum.IsDefined(recoveryKind))
        {
            throw new ArgumentOutOfRangeException(nameof(recoveryKind));
        }

        // Throws for null, empty or whitespace-only text.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        Correlation = correlation;
        FailureCategory = failureCategory;
        FailureReason = failureReason;
        RecoveryKind = recoveryKind;
        Message = message;
    }

    public PreviewBaseMotionFailureCorrelation Correlation { get; }
    public MotionPlaybackFailureCategory FailureCategory { get; }
    public MotionPlaybackFailureReason? FailureReason { get; }
    public PreviewBaseMotionRecoveryKind RecoveryKind { get; }
    public string Message { get; }
}

/// <summary>
/// Equality as a record struct compares all five values.
/// </summary>
public readonly record struct PreviewBaseMotionFailureCorrelation : IEquatable<PreviewBaseMotionFailureCorrelation>
{
    public PreviewBaseMotionFailureCorrelation(
        RendererOwnerLease ownerLease,
        RendererNormalMotionIssuanceToken normalMotionIssuanceToken,
        long targetGeneration,
        long motionIntentRevision,
        MotionStateKey requestedBaseState)
    {
        ArgumentNullException.ThrowIfNull(requestedBaseState);
        // This runs before the token check, so a lease for another target is reported against
        // ownerLease even when the token also differs.
        if (ownerLease.Target != CharacterRendererTarget.Preview)
        {
            throw new ArgumentException(
                "Preview base-motion failures must belong to the Preview target.",
                nameof(ownerLease));
        }

        // The token must carry this exact lease, so one owner's lease can never be paired with
        // another owner's issuance.
        if (normalMotionIssuanceToken.OwnerLease != ownerLease)
        {
            throw new ArgumentException(
                "The normal-motion issuance token must belong to the failure owner.",
                nameof(normalMotionIssuanceToken));
        }

        // Zero is accepted for both counters; only negative values throw.
        if (targetGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(targetGeneration));
        }

        if (motionIntentRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(motionIntentRevision));
        }

        OwnerLease = ownerLease;
        NormalMotionIssuanceToken = normalMotionIssuanceToken;
        TargetGeneration = targetGeneration;
        MotionIntentRevision = motionIntentRevision;
        RequestedBaseState = requestedBaseState;
    }

    public RendererOwnerLease OwnerLease { get; }
    public RendererNormalMotionIssuanceToken NormalMotionIssuanceToken { get; }
    public long TargetGeneration { get; }
    public long MotionIntentRevision { get; }
    public MotionStateKey RequestedBaseState { get; }
}
