/*
 * Records the grounding offset committed for playback, together with the base snapshot that
 * produced it, the playback request it belongs to and a target generation. Instances come from
 * three factories and one instance method. Initial starts a generation with nothing displayed, and
 * Playing records a fresh result. CommitInherited rebinds an existing commit to a new request
 * within the same generation, and CarryForwardTo moves a commit unchanged to a later generation.
 * The private constructor checks the rules that all of these share.
 */
using System;

namespace Taldevan.Desktop.Features.Motion.Models;

/// <summary>
/// 起床モーション直前に確定した接地値と、その接地値を作ったモーションの参照。
/// 起床モーションと直後のベースモーションの両方がこの変更を含むオブジェクトを使う。
/// ターゲット世代番号でキャンセルを判定し、モーション名との文字列比較には依存しない。
/// </summary>
public sealed record CommittedGroundingSnapshot
{
    private CommittedGroundingSnapshot(
        string? playbackRequestId,
        BaseGroundingSnapshot? sourceBase,
        double resolvedOffsetMeters,
        long targetGeneration)
    {
        // A null ID means there is no playback request yet; a non-null ID must contain
        // non-whitespace text.
        if (playbackRequestId is not null && string.IsNullOrWhiteSpace(playbackRequestId))
        {
            throw new ArgumentException(
                "Playback request ID must be null or non-empty.",
                nameof(playbackRequestId));
        }
        if (!double.IsFinite(resolvedOffsetMeters))
        {
            throw new ArgumentOutOfRangeException(nameof(resolvedOffsetMeters));
        }
        if (targetGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(targetGeneration));
        }
        // An initial snapshot, one with a null request ID, must carry no source base and an offset
        // of exactly 0. This keeps grounded state from appearing before any request exists.
        if (playbackRequestId is null && (sourceBase is not null || resolvedOffsetMeters != 0.0))
        {
            throw new ArgumentException(
                "An initial snapshot cannot carry displayed grounding state.",
                nameof(playbackRequestId));
        }
        PlaybackRequestId = playbackRequestId;
        SourceBase = sourceBase;
        ResolvedOffsetMeters = resolvedOffsetMeters;
        TargetGeneration = targetGeneration;
    }

    public string? PlaybackRequestId { get; }

    public BaseGroundingSnapshot? SourceBase { get; }

    public double ResolvedOffsetMeters { get; }

    public long TargetGeneration { get; }

    public static CommittedGroundingSnapshot Initial(long targetGeneration)
        => new(null, null, 0.0, targetGeneration);

    public static CommittedGroundingSnapshot Playing(
        string playbackRequestId,
        BaseGroundingSnapshot sourceBase,
        double resolvedOffsetMeters,
        long targetGeneration)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(playbackRequestId);
        return new CommittedGroundingSnapshot(
            playbackRequestId,
            sourceBase,
            resolvedOffsetMeters,
            targetGeneration);
    }

    /// <summary>
    /// 接地中のモーションが再生指示を拒否したとき、最後に確定していた接地値を同じ世代の
    /// 新しい失敗中モーションへ束ねる。古い失敗依頼や別世代の状態を現在扱いにしない。
    /// </summary>
    public static CommittedGroundingSnapshot CommitInherited(
        string playbackRequestId,
        CommittedGroundingSnapshot inherited,
        long targetGeneration)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(playbackRequestId);
        ArgumentNullException.ThrowIfNull(inherited);
        // The generations must match exactly. Inheriting a commit from generation 4 while the
        // target is 5 throws, so older state is never treated as current.
        if (inherited.TargetGeneration != targetGeneration)
        {
            throw new ArgumentException(
                "Inherited grounding must belong to the current target generation.",
                nameof(inherited));
        }
        return new CommittedGroundingSnapshot(
            playbackRequestId,
            inherited.SourceBase,
            inherited.ResolvedOffsetMeters,
            targetGeneration);
    }

    /// <summary>
    /// 異なる base request 間での環境同期では、最後に有効だった物理接地値と接地用モーション
    /// への参照をそのまま継続する。古い世代でも取得済みの接地は再取得しない。
    /// </summary>
    public CommittedGroundingSnapshot CarryForwardTo(long targetGeneration)
    {
        // The new generation must be strictly later. With TargetGeneration 3, CarryForwardTo(4)
        // succeeds and CarryForwardTo(3) throws; the request ID, source base and offset are kept
        // as they are.
        if (targetGeneration <= TargetGeneration)
        {
            throw new ArgumentOutOfRangeException(nameof(targetGeneration));
        }
        return new CommittedGroundingSnapshot(
            PlaybackRequestId,
            SourceBase,
            ResolvedOffsetMeters,
            targetGeneration);
    }
}
