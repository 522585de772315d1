/*
 * Value key for a provisional snap operation, combining a candidate projection key, a landing
 * attempt key and a positive snap revision. The constructor and the public Validate share one
 * check, so an instance created with default, which skips the constructor, can still be tested.
 */
using System;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

public readonly record struct ProvisionalSnapOperationKey
{
    private readonly GroundingCandidateProjectionKey candidateProjectionKey;
    private readonly LandingAttemptKey landingAttemptKey;
    private readonly long snapRevision;

    public ProvisionalSnapOperationKey(
        GroundingCandidateProjectionKey candidateProjectionKey,
        LandingAttemptKey landingAttemptKey,
        long snapRevision)
    {
        Validate(candidateProjectionKey, landingAttemptKey, snapRevision);
        this.candidateProjectionKey = candidateProjectionKey;
        this.landingAttemptKey = landingAttemptKey;
        this.snapRevision = snapRevision;
    }

    public GroundingCandidateProjectionKey CandidateProjectionKey =>
        candidateProjectionKey;
    public LandingAttemptKey LandingAttemptKey => landingAttemptKey;
    public long SnapRevision => snapRevision;

    public void Validate() =>
        Validate(CandidateProjectionKey, LandingAttemptKey, SnapRevision);

    private static void Validate(
        GroundingCandidateProjectionKey candidateProjectionKey,
        LandingAttemptKey landingAttemptKey,
        long snapRevision)
    {
        candidateProjectionKey.Validate();
        landingAttemptKey.Validate();
        // Both keys must refer to the same target generation; the projection's generation is read
        // through its operation key's correlation.
        if (landingAttemptKey.TargetGeneration
            != candidateProjectionKey.OperationKey.Correlation.TargetGeneration)
        {
            throw new ArgumentException(
                "The landing attempt and candidate projection must belong to "
                    + "the same target generation.",
                nameof(landingAttemptKey));
        }

        // Zero is rejected along with negatives, so the default value of this struct never passes
        // validation.
        if (snapRevision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(snapRevision));
        }
    }
}
