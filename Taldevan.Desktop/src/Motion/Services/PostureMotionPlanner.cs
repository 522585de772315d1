/*
 * Plans the motion states needed to move between standing and sitting postures. Plan validates
 * both postures and resolves the target's base state for the activity. When the postures differ,
 * it puts the transition state into the target posture before that base state.
 */
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.Motion.Services;

public sealed class PostureMotionPlanner
{
    public IReadOnlyList<MotionStateDefinition> Plan(
        MotionPosture sourcePosture,
        MotionPosture targetPosture,
        MotionActivity activity)
    {
        ValidatePosture(sourcePosture, nameof(sourcePosture));
        ValidatePosture(targetPosture, nameof(targetPosture));

        var target = MotionStateCatalog.Get(MotionStateCatalog.ResolveBase(targetPosture, activity));
        if (sourcePosture == targetPosture)
        {
            // With the same posture no transition is needed, so only the base state is returned.
            return new[] { target };
        }

        var transition = MotionStateCatalog.Get(MotionStateCatalog.ResolveTransitionTo(targetPosture));
        return new[] { transition, target };
    }

    private static void ValidatePosture(MotionPosture posture, string parameterName)
    {
        // Only Standing and Sitting are accepted; any other value throws, naming the parameter.
        if (posture is MotionPosture.Standing or MotionPosture.Sitting)
        {
            return;
        }

        throw new ArgumentOutOfRangeException(
            parameterName,
            posture,
            "姿勢遷移にはStandingまたはSittingを指定してください。");
    }
}
