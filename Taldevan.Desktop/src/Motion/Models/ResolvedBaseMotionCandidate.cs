/*
 * Validates the outcome of choosing a base motion: the candidate tier, the requested and resolved
 * base states, and the assignment to play. The constructor requires a base-kind assignment for the
 * resolved state and checks that the tier agrees with where the assignment came from. After
 * construction every property is read-only.
 */
namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// 静止選択の結果。候補の由来は型と <see cref="Assignment"/> の組合せだけで確定し、文字列タグによる再推測を行わない。
/// </summary>
public sealed record ResolvedBaseMotionCandidate
{
    public ResolvedBaseMotionCandidate(
        BaseMotionCandidateTier tier,
        MotionStateKey requestedBaseState,
        MotionStateKey resolvedBaseState,
        ResolvedMotionAssignment assignment)
    {
        if (!Enum.IsDefined(tier)) throw new ArgumentOutOfRangeException(nameof(tier));
        ArgumentNullException.ThrowIfNull(requestedBaseState);
        ArgumentNullException.ThrowIfNull(resolvedBaseState);
        ArgumentNullException.ThrowIfNull(assignment);
        if (assignment.Kind != MotionPlaybackRequestKind.Base)
        {
            throw new ArgumentException("base候補にはbase assignmentが必要です。", nameof(assignment));
        }
        // The requested state may differ from the resolved one, but the assignment must belong to
        // the resolved state.
        if (assignment.State != resolvedBaseState)
        {
            throw new ArgumentException("base候補の解決状態とassignment状態が一致しません。", nameof(assignment));
        }
        var isSynthetic = tier == BaseMotionCandidateTier.SyntheticBundled;
        // Synthetic bundled candidates must have no source assignment and an asset whose Source is
        // "bundled" in any letter case. Every other tier needs a source assignment.
        if (tier == BaseMotionCandidateTier.SyntheticBundled && assignment.SourceAssignment is not null)
        {
            throw new ArgumentException(
                "synthetic bundled候補はsource assignmentを持てません。", nameof(assignment));
        }
        if (isSynthetic
            && !string.Equals(assignment.Asset.Source, "bundled", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "synthetic bundled候補には組み込みassetが必要です。", nameof(assignment));
        }
        if (!isSynthetic && assignment.SourceAssignment is null)
        {
            throw new ArgumentException(
                "character候補にはsource assignmentが必要です。", nameof(assignment));
        }
        Tier = tier;
        RequestedBaseState = requestedBaseState;
        ResolvedBaseState = resolvedBaseState;
        Assignment = assignment;
    }

    public BaseMotionCandidateTier Tier { get; }
    public MotionStateKey RequestedBaseState { get; }
    public MotionStateKey ResolvedBaseState { get; }
    public ResolvedMotionAssignment Assignment { get; }
}
