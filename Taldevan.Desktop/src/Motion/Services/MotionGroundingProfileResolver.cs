/*
 * Picks a grounding profile for a motion assignment, with the resolved-assignment and
 * base-candidate paths both funnelling into the spec overload, where the policy override's offset
 * is read.
 */
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.Motion.Services;

public sealed class MotionGroundingProfileResolver
{
    public MotionGroundingProfile Resolve(ResolvedMotionAssignment assignment)
    {
        return Resolve(assignment.SourceAssignment);
    }

    public MotionGroundingProfile Resolve(MotionAssignmentSpec assignment)
    {
        // A null assignment, or any kind other than Base, gets no offset and stays
        // uncalibrated.
        if (assignment is null || assignment.Kind != MotionPlaybackRequestKind.Base)
            return MotionGroundingProfile.Uncalibrated;

        // When there is no override, null is what FromConfigured receives.
        return MotionGroundingProfile.FromConfigured(assignment.PolicyOverride?.GroundingOffsetMeters);
    }

    public BaseGroundingSnapshot ResolveBase(ResolvedBaseMotionCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // A null candidate throws before any profile is resolved.
        return new BaseGroundingSnapshot(candidate, Resolve(candidate.Assignment));
    }
}
