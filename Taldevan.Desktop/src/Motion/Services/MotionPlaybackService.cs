/*
 * Checks a motion snapshot and sends it to the character renderer session as a short queue
 * request, or sends marketplace-sourced assets to an optional bridge. The public and internal play
 * and queue entry points all lead into PlaySnapshotCoreAsync. That method checks that the owner
 * lease is still current, captures a normal-motion issuance token for Desktop and Preview targets
 * when none was given, and then works under a single-slot gate. Inside the gate, Play checks the
 * local file (it must exist, end in .vrma and be non-empty) before queueing. The calibration path
 * does the same against a calibration issuance token. Each success raises ProgressChanged and
 * returns a ticket holding the lease, the playback ID and any normal token.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.Motion.Services;

/// <summary>
/// 利用可否の確認と native renderer への再生依頼を分ける
/// </summary>
/// <remarks>
/// <see cref="CharacterRendererSession"/> はネット通信や長い処理をしない。<br />
/// アセットの取得、ストア読み取り、入力確認で必要な処理を済ませたあとに短い再生依頼を送る。
/// </remarks>
public sealed class MotionPlaybackService
{
    /// <summary>
    /// Shared by every lease or token mismatch and by a refused session check, always paired with
    /// the RendererUnavailable reason.
    /// </summary>
    private const string RendererOwnerUnavailableMessage = "モーション再生先のrenderer ownerを利用できません。";

    private readonly CharacterRendererSession _session;
    /// <summary>
    /// Stays null until SetMarketplacePlaybackBridge is called; while it is null, marketplace
    /// snapshots return an AssetUnavailable failure instead of throwing.
    /// </summary>
    private IMarketplaceMotionPlaybackBridge? _marketplacePlaybackBridge;
    /// <summary>
    /// Initial and maximum count are both 1, so at most one snapshot is checked and queued at a
    /// time, across both the normal and the calibration paths.
    /// </summary>
    private readonly SemaphoreSlim _playbackGate = new(1, 1);

    public MotionPlaybackService(CharacterRendererSession session)
        => _session = session;

    /// <summary>
    /// 再生進捗通知
    /// </summary>
    public event Action<MotionPlaybackProgress>? ProgressChanged;

    /// <summary>
    /// Replaces any bridge set earlier; null is rejected, so the field can only be null before the
    /// first call.
    /// </summary>
    internal void SetMarketplacePlaybackBridge(IMarketplaceMotionPlaybackBridge bridge)
        => _marketplacePlaybackBridge = bridge ?? throw new ArgumentNullException(nameof(bridge));

    /// <summary>
    /// 1回だけ再生する。スポット動作などネット通信をしない動作で使う
    /// </summary>
    public Task<MotionPlaybackQueueResult> PlaySnapshotAsync(
        MotionPlaybackSnapshot snapshot,
        CancellationToken cancellationToken)
        => PlaySnapshotAsync(CharacterRendererTarget.Desktop, snapshot, cancellationToken);

    /// <summary>
    /// targetから現在のowner leaseを取得して再生する
    /// 実際の所有確認、cancel、playback ID照合はCharacterRendererSessionのowner情報を信じる
    /// </summary>
    public Task<MotionPlaybackQueueResult> PlaySnapshotAsync(
        CharacterRendererTarget target,
        MotionPlaybackSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        // The lease is looked up at call time; if the session has no current owner for the target,
        // this fails at once without waiting on the gate.
        if (!TryCaptureCurrentOwnerLease(target, out var ownerLease))
            return Task.FromResult(MotionPlaybackQueueResult.Failure(
                RendererOwnerUnavailableMessage,
                MotionPlaybackQueueFailureReason.RendererUnavailable));

        return PlaySnapshotAsync(ownerLease, snapshot, cancellationToken);
    }

    public async Task<MotionPlaybackQueueResult> PlaySnapshotAsync(
        RendererOwnerLease ownerLease,
        MotionPlaybackSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        // Passes no token and no queue ID, so the core captures a token for Desktop or Preview
        // targets and generates a fresh playback ID.
        return await PlaySnapshotCoreAsync(
            ownerLease,
            snapshot,
            normalMotionIssuanceToken: null,
            queuePlaybackId: null,
            cancellationToken).ConfigureAwait(false);
    }

    internal async Task<MotionPlaybackQueueResult> PlaySnapshotAsync(
        RendererOwnerLease ownerLease,
        MotionPlaybackSnapshot snapshot,
        RendererNormalMotionIssuanceToken normalMotionIssuanceToken,
        CancellationToken cancellationToken)
    {
        // A token issued for a different lease is rejected before the session or the gate is
        // touched.
        if (normalMotionIssuanceToken.OwnerLease != ownerLease)
            return MotionPlaybackQueueResult.Failure(
                RendererOwnerUnavailableMessage,
                MotionPlaybackQueueFailureReason.RendererUnavailable);

        return await PlaySnapshotCoreAsync(
            ownerLease,
            snapshot,
            normalMotionIssuanceToken,
            queuePlaybackId: null,
            cancellationToken).ConfigureAwait(false);
    }

    internal Task<MotionPlaybackQueueResult> QueueSnapshotAsync(
        RendererOwnerLease ownerLease,
        MotionPlaybackSnapshot snapshot,
        string playbackId,
        CancellationToken cancellationToken)
    {
        // A blank caller-supplied ID throws an ArgumentException rather than returning a Failure
        // result.
        ArgumentException.ThrowIfNullOrWhiteSpace(playbackId);
        return PlaySnapshotCoreAsync(
            ownerLease,
            snapshot,
            normalMotionIssuanceToken: null,
            queuePlaybackId: playbackId,
            cancellationToken);
    }

    internal Task<MotionPlaybackQueueResult> QueueSnapshotAsync(
        RendererOwnerLease ownerLease,
        MotionPlaybackSnapshot snapshot,
        string playbackId,
        RendererNormalMotionIssuanceToken normalMotionIssuanceToken,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(playbackId);
        // Same lease and token match as in the token-taking play overload, checked only after the
        // playback ID.
        if (normalMotionIssuanceToken.OwnerLease != ownerLease)
            return Task.FromResult(MotionPlaybackQueueResult.Failure(
                RendererOwnerUnavailableMessage,
                MotionPlaybackQueueFailureReason.RendererUnavailable));

        return PlaySnapshotCoreAsync(
            ownerLease,
            snapshot,
            normalMotionIssuanceToken,
            playbackId,
            cancellationToken);
    }

    private async Task<MotionPlaybackQueueResult> PlaySnapshotCoreAsync(
        RendererOwnerLease ownerLease,
        MotionPlaybackSnapshot snapshot,
        RendererNormalMotionIssuanceToken? normalMotionIssuanceToken,
        string? queuePlaybackId,
        CancellationToken cancellationToken)
    {
        // The lease may be stale if another owner took over after it was captured, so the session
        // is asked before anything else is done.
        if (!_session.IsCurrentOwnerLease(ownerLease))
            return MotionPlaybackQueueResult.Failure(
                RendererOwnerUnavailableMessage,
                MotionPlaybackQueueFailureReason.RendererUnavailable);

        // Desktop and Preview targets always carry a normal-motion issuance token into the queue
        // call; when the caller gave none, one is captured here against the same lease, and
        // failure to capture is reported as an unavailable renderer.
        if (ownerLease.Target is CharacterRendererTarget.Desktop or CharacterRendererTarget.Preview
            && normalMotionIssuanceToken is null)
        {
            if (!_session.TryCaptureNormalMotionIssuance(ownerLease, out var issuanceToken))
                return MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage,
                    MotionPlaybackQueueFailureReason.RendererUnavailable);

            normalMotionIssuanceToken = issuanceToken;
        }

        // If the token is cancelled while waiting, WaitAsync throws before the gate is acquired,
        // which is why it sits outside the try whose finally releases the gate.
        await _playbackGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A request cancelled while it waited for the gate does nothing, even though the gate
            // was acquired.
            cancellationToken.ThrowIfCancellationRequested();
            // The source comparison ignores case; a null SourceAssignment gives null here, which
            // never matches, so the local-file path is taken.
            if (string.Equals(snapshot.Assignment.SourceAssignment?.Asset.Source, "marketplace", StringComparison.OrdinalIgnoreCase))
            {
                // The bridge call is awaited while the gate is held; with no bridge, the ??
                // supplies an already completed failure task instead.
                return await (_marketplacePlaybackBridge?.PlayAsync(
                    ownerLease,
                    snapshot,
                    normalMotionIssuanceToken,
                    cancellationToken)
                    ?? Task.FromResult(MotionPlaybackQueueResult.Failure(
                        "Marketplaceモーションを利用する準備ができていません。",
                        MotionPlaybackQueueFailureReason.AssetUnavailable))).ConfigureAwait(false);
            }

            // Without a caller ID, a new GUID in "N" format (32 hex digits, no hyphens) is used,
            // so each unqueued play gets its own ID.
            return Play(ownerLease, snapshot, normalMotionIssuanceToken, queuePlaybackId ?? Guid.NewGuid().ToString("N"), cancellationToken);
        }
        finally
        {
            _playbackGate.Release();
        }
    }

    /// <summary>
    /// These wrappers only forward to the session, so the session's owner state stays the single
    /// source for lease and token currency.
    /// </summary>
    internal bool TryCaptureCurrentOwnerLease(
        CharacterRendererTarget target,
        out RendererOwnerLease ownerLease)
        => _session.TryGetCurrentOwnerLease(target, out ownerLease);

    internal bool TryCaptureNormalMotionIssuance(
        RendererOwnerLease ownerLease,
        out RendererNormalMotionIssuanceToken token)
        => _session.TryCaptureNormalMotionIssuance(ownerLease, out token);

    internal bool IsCurrentNormalMotionIssuance(RendererNormalMotionIssuanceToken token)
        => _session.IsCurrentNormalMotionIssuance(token);

    internal bool IsCurrentPreviewCalibrationIssuance(RendererPreviewCalibrationIssuanceToken token)
        => _session.IsCurrentPreviewCalibrationIssuance(token);

    /// <summary>
    /// 接地校正専用のモーションをtokenに結び付けた再生キューへ登録する
    /// </summary>
    /// <remarks>
    /// 登録時にtokenの現在性を再確認する<br />
    /// _playbackGateを保持したままqueue登録を完了し、途中でtokenが
    /// 無効化された場合はrendererへの登録を行わない
    /// </remarks>
    internal async Task<MotionPlaybackQueueResult> PlayPreviewCalibrationSnapshotAsync(
        RendererPreviewCalibrationIssuanceToken calibrationIssuanceToken,
        MotionPlaybackSnapshot snapshot,
        string playbackId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(playbackId);

        // Early check outside the gate, so a stale calibration token fails without queueing behind
        // other playback.
        if (!_session.IsCurrentPreviewCalibrationIssuance(calibrationIssuanceToken))
            return MotionPlaybackQueueResult.Failure(
                RendererOwnerUnavailableMessage,
                MotionPlaybackQueueFailureReason.RendererUnavailable);

        await _playbackGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checked again after the gate is acquired, because the token may have been
            // invalidated while the call waited.
            if (!_session.IsCurrentPreviewCalibrationIssuance(calibrationIssuanceToken))
                return MotionPlaybackQueueResult.Failure(
                    RendererOwnerUnavailableMessage,
                    MotionPlaybackQueueFailureReason.RendererUnavailable);

            if (string.Equals(snapshot.Assignment.SourceAssignment?.Asset.Source, "marketplace", StringComparison.OrdinalIgnoreCase))
            {
                return await (_marketplacePlaybackBridge?.PlayPreviewCalibrationAsync(
                    calibrationIssuanceToken,
                    snapshot,
                    playbackId,
                    cancellationToken)
                    ?? Task.FromResult(MotionPlaybackQueueResult.Failure(
                        "Marketplaceモーションを利用する準備ができていません。",
                        MotionPlaybackQueueFailureReason.AssetUnavailable))).ConfigureAwait(false);
            }

            // The caller's playbackId is used as given; no GUID is generated on this path.
            return PlayPreviewCalibration(
                calibrationIssuanceToken,
                snapshot,
                playbackId,
                cancellationToken);
        }
        finally
        {
            _playbackGate.Release();
        }
    }

    /// <summary>
    /// ローカルファイルを確認して再生キューへ登録する
    /// rendererへの登録も_playbackGateの保護下で完結させる
    /// </summary>
    private MotionPlaybackQueueResult Play(
        RendererOwnerLease ownerLease,
        MotionPlaybackSnapshot snapshot,
        RendererNormalMotionIssuanceToken? normalMotionIssuanceToken,
        string playbackId,
        CancellationToken cancellationToken)
    {
        var asset = snapshot.Assignment.Asset;
        var policy = snapshot.Assignment.PlaybackPolicy;
        // Directories and missing paths both report Exists as false, so both give
        // AssetUnavailable.
        var file = new FileInfo(snapshot.Assignment.Path);
        if (!file.Exists)
            return MotionPlaybackQueueResult.Failure("モーションファイルが見つかりません: " + snapshot.Assignment.Path, MotionPlaybackQueueFailureReason.AssetUnavailable);

        // The extension check ignores case, so "wave.VRMA" is accepted and "wave.vrm" is rejected
        // with InvalidAsset.
        if (!string.Equals(file.Extension, ".vrma", StringComparison.OrdinalIgnoreCase))
            return MotionPlaybackQueueResult.Failure(".vrma形式のモーションファイルだけ利用できます。", MotionPlaybackQueueFailureReason.InvalidAsset);

        // Zero-byte files are rejected; because of the order of checks, a missing file is reported
        // before a wrong extension, and a wrong extension before an empty file.
        if (file.Length <= 0L)
            return MotionPlaybackQueueResult.Failure("モーションファイルが空です: " + file.Name, MotionPlaybackQueueFailureReason.InvalidAsset);

        // Last cancellation point; once the session call starts, cancellation is no longer
        // observed.
        cancellationToken.ThrowIfCancellationRequested();
        bool queued;
        try
        {
            // With a token, the token-taking overload ties the queued playback to that issuance;
            // only targets other than Desktop and Preview reach the plain overload, because the
            // core fills in a token for those two.
            queued = normalMotionIssuanceToken is { } issuance
                ? _session.QueueMotionPlayback(
                    ownerLease,
                    playbackId,
                    asset.MotionId,
                    asset.DisplayName,
                    snapshot.Assignment.State.Value,
                    file.FullName,
                    policy.Loop,
                    policy.Speed,
                    policy.FadeSeconds,
                    snapshot.GroundingProfile.ResolvedOffsetMeters,
                    issuance)
                : _session.QueueMotionPlayback(
                    ownerLease,
                    playbackId,
                    asset.MotionId,
                    asset.DisplayName,
                    snapshot.Assignment.State.Value,
                    file.FullName,
                    policy.Loop,
                    policy.Speed,
                    policy.FadeSeconds,
                    snapshot.GroundingProfile.ResolvedOffsetMeters);
        }
        catch
        {
            // 例外経路ではこのPlaybackIdのqueue回収を試みてから例外を再送出する
            try
            {
                // Cleanup is best effort: any exception from the cancel is swallowed so that the
                // bare throw below rethrows the original exception.
                _session.QueueCancelMotionPlayback(ownerLease, playbackId);
            }
            catch
            {
            }

            throw;
        }

        // A false return means the session refused the request; no cancel is sent in this case.
        if (!queued)
            return MotionPlaybackQueueResult.Failure(
                "モーション再生キューを利用できません。",
                MotionPlaybackQueueFailureReason.RendererUnavailable);

        // Progress is raised once, after queueing, with both length arguments set to the file
        // size; for a 2048-byte file that is (id, name, 2048, 2048).
        NotifyProgressSafely(new MotionPlaybackProgress(playbackId, asset.DisplayName, file.Length, file.Length));
        // N0 adds group separators, so a 1234567-byte file shows as "1,234,567" under a culture
        // that uses commas.
        return MotionPlaybackQueueResult.Success(
            $"モーションを再生キューに追加しました: {asset.DisplayName} ({file.Length:N0}バイト)",
            new MotionPlaybackTicket(ownerLease, playbackId, normalMotionIssuanceToken));
    }

    private MotionPlaybackQueueResult PlayPreviewCalibration(
        RendererPreviewCalibrationIssuanceToken calibrationIssuanceToken,
        MotionPlaybackSnapshot snapshot,
        string playbackId,
        CancellationToken cancellationToken)
    {
        var asset = snapshot.Assignment.Asset;
        var policy = snapshot.Assignment.PlaybackPolicy;
        var file = new FileInfo(snapshot.Assignment.Path);
        if (!file.Exists)
            return MotionPlaybackQueueResult.Failure("モーションファイルが見つかりません: " + snapshot.Assignment.Path, MotionPlaybackQueueFailureReason.AssetUnavailable);

        if (!string.Equals(file.Extension, ".vrma", StringComparison.OrdinalIgnoreCase))
            return MotionPlaybackQueueResult.Failure(".vrma形式のモーションファイルだけ利用できます。", MotionPlaybackQueueFailureReason.InvalidAsset);

        if (file.Length <= 0L)
            return MotionPlaybackQueueResult.Failure("モーションファイルが空です: " + file.Name, MotionPlaybackQueueFailureReason.InvalidAsset);

        cancellationToken.ThrowIfCancellationRequested();
        // The calibration queue call takes no Loop argument, so policy.Loop does not reach the
        // renderer on this path.
        if (!_session.QueuePreviewCalibrationMotionPlayback(
                calibrationIssuanceToken,
                playbackId,
                asset.MotionId,
                asset.DisplayName,
                snapshot.Assignment.State.Value,
                file.FullName,
                policy.Speed,
                policy.FadeSeconds,
                snapshot.GroundingProfile.ResolvedOffsetMeters))
        {
            return MotionPlaybackQueueResult.Failure(
                "接地校正のモーション再生キューを利用できません。",
                MotionPlaybackQueueFailureReason.RendererUnavailable);
        }

        NotifyProgressSafely(new MotionPlaybackProgress(
            playbackId,
            asset.DisplayName,
            file.Length,
            file.Length));
        // The ticket takes its lease from the calibration token and carries no normal-motion
        // token.
        return MotionPlaybackQueueResult.Success(
            "接地校正モーションを再生キューに追加しました: " + asset.DisplayName,
            new MotionPlaybackTicket(
                calibrationIssuanceToken.OwnerLease,
                playbackId,
                normalMotionIssuanceToken: null));
    }

    private void NotifyProgressSafely(MotionPlaybackProgress progress)
    {
        // Copying the delegate to a local means a handler that unsubscribes between the null check
        // and the loop cannot cause a null invocation.
        var handlers = ProgressChanged;
        if (handlers is null)
            return;

        // Each handler is called separately and its exceptions are swallowed, so one failing
        // subscriber neither stops the others nor turns a successful queue into a failure.
        foreach (var handler in handlers.GetInvocationList().Cast<Action<MotionPlaybackProgress>>())
        {
            try
            {
                handler(progress);
            }
            catch (Exception)
            {
            }
        }
    }
}
