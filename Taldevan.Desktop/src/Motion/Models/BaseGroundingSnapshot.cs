/*
 * Pairs a resolved base motion candidate with the grounding profile to play it with, and wraps
 * both into a playback snapshot built once in the constructor. Every other property is computed on
 * read from the candidate or from that playback snapshot; none keeps a value of its own.
 */
namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// 裏側で解決した base 候補から取得する接地値と最終再生状態。
/// 接地値は退避済み・非同期で保存済みの model 参照だけを使う。
/// </summary>
public sealed record BaseGroundingSnapshot
{
    public BaseGroundingSnapshot(
        ResolvedBaseMotionCandidate candidate,
        MotionGroundingProfile groundingProfile)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(groundingProfile);
        // Synthetic bundled candidates must stay ungrounded. Any configured offset, even 0, is
        // rejected, and so is a resolved offset other than exactly 0.
        if (candidate.Tier == BaseMotionCandidateTier.SyntheticBundled)
        {
            if (groundingProfile.ConfiguredOffsetMeters.HasValue
                || groundingProfile.ResolvedOffsetMeters != 0d)
            {
                throw new ArgumentException(
                    "synthetic bundled候補の接地offsetは0でなければなりません。",
                    nameof(groundingProfile));
            }
        }
        Candidate = candidate;
        PlaybackSnapshot = new MotionPlaybackSnapshot(candidate.Assignment, groundingProfile);
    }

    public ResolvedBaseMotionCandidate Candidate { get; }
    public BaseMotionCandidateTier Tier => Candidate.Tier;
    public MotionStateKey RequestedBaseState => Candidate.RequestedBaseState;
    public MotionStateKey ResolvedBaseState => Candidate.ResolvedBaseState;
    public MotionPlaybackSnapshot PlaybackSnapshot { get; }
    /// <summary>
    /// Read from the playback snapshot, which the constructor built from Candidate.Assignment.
    /// </summary>
    public ResolvedMotionAssignment Assignment => PlaybackSnapshot.Assignment;
    public MotionAssignmentSpec? SourceAssignment => Assignment.SourceAssignment;
    public MotionAsset Asset => Assignment.Asset;

    public double? ConfiguredOffsetMeters
        => PlaybackSnapshot.GroundingProfile.ConfiguredOffsetMeters;

    public double ResolvedOffsetMeters
        => PlaybackSnapshot.GroundingProfile.ResolvedOffsetMeters;
}
