/*
 * Records the Preview normal-motion issuance, target generation and motion intent revision that a
 * calibration override was started under, tagged with a non-empty operation ID. Only code in the
 * same assembly can build it or read its values, and the public ToString shows no field values.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.Motion.Models;

public readonly record struct PreviewCalibrationOverrideToken : IEquatable<PreviewCalibrationOverrideToken>
{
    internal PreviewCalibrationOverrideToken(
        Guid operationId,
        RendererNormalMotionIssuanceToken originNormalMotionIssuance,
        long targetGeneration,
        long motionIntentRevision)
    {
        // An empty ID is rejected here, so a token with an empty ID can only come from
        // default(PreviewCalibrationOverrideToken), which skips this constructor.
        if (operationId == Guid.Empty)
        {
            throw new ArgumentException(
                "Preview calibration operation ID is required.",
                nameof(operationId));
        }

        if (originNormalMotionIssuance.OwnerLease.Target != CharacterRendererTarget.Preview)
        {
            throw new ArgumentException(
                "Preview calibration overrides require a Preview normal-motion issuance.",
                nameof(originNormalMotionIssuance));
        }

        // Zero is accepted for both counters; negatives throw.
        if (targetGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(targetGeneration));
        }

        if (motionIntentRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(motionIntentRevision));
        }

        OperationId = operationId;
        OriginNormalMotionIssuance = originNormalMotionIssuance;
        TargetGeneration = targetGeneration;
        MotionIntentRevision = motionIntentRevision;
    }

    internal Guid OperationId { get; }
    internal RendererNormalMotionIssuanceToken OriginNormalMotionIssuance { get; }
    internal long TargetGeneration { get; }
    internal long MotionIntentRevision { get; }
    /// <summary>
    /// False only for a default token, since the constructor refuses Guid.Empty.
    /// </summary>
    internal bool IsValid => OperationId != Guid.Empty;

    /// <summary>
    /// A constructed token prints just the type name; a default one adds (Invalid).
    /// </summary>
    public override string ToString() => IsValid
        ? nameof(PreviewCalibrationOverrideToken)
        : $"{nameof(PreviewCalibrationOverrideToken)}(Invalid)";
}
