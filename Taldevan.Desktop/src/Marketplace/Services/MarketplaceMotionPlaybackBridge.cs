/*
 * Starts Marketplace motion playback on the character renderer and keeps each motion's renderer
 * lease alive until the renderer reports that playback as finished. PlayAsync and
 * PlayPreviewCalibrationAsync resolve the signed-in account, obtain a motion lease from the asset
 * runtime service, store it in _active under a playback id, start a start-deadline watcher and
 * then queue the playback. Renderer events drive release: Playing cancels the deadline; Completed,
 * Failed or Canceled remove the entry; owner deactivation or a transport reset removes every entry
 * for that owner or target. If Playing does not arrive within StartTimeout, the watcher releases
 * the entry. The constructor subscribes to these events and Dispose unsubscribes and releases
 * everything.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;

namespace Taldevan.Desktop.Features.Marketplace.Services;

internal sealed class MarketplaceMotionPlaybackBridge : IMarketplaceMotionPlaybackBridge, IDisposable
{
    /// <summary>
    /// Shared by all instances, three seconds by default; a playback that has not reported Playing
    /// within this span after being stored is released by ReleaseIfStartTimesOutAsync.
    /// </summary>
    internal static TimeSpan StartTimeout { get; set; } = TimeSpan.FromSeconds(3);

    private readonly IMarketplaceAssetRuntimeService _assets;
    private readonly CharacterRendererSession _renderer;
    private readonly Func<CancellationToken, Task<Guid?>> _accountIdProvider;
    /// <summary>
    /// Active playbacks keyed by playback id with ordinal comparison; each entry owns its motion
    /// lease, and whichever caller removes it in Release disposes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, ActiveMarketplaceMotionPlayback> _active = new(StringComparer.Ordinal);
    private bool _disposed;

    public MarketplaceMotionPlaybackBridge(
        IMarketplaceAssetRuntimeService assets,
        CharacterRendererSession renderer,
        Func<CancellationToken, Task<Guid?>> accountIdProvider)
    {
        _assets = assets;
        _renderer = renderer;
        _accountIdProvider = accountIdProvider;
        _renderer.MotionPlaybackStateChanged += OnMotionPlaybackStateChanged;
        _renderer.RendererOwnerDeactivated += OnRendererOwnerDeactivated;
        _renderer.TransportResetStarted += OnTransportResetStarted;
    }

    /// <summary>
    /// Returns a failure result, rather than throwing, when the product, release or item id is
    /// missing, when no account is signed in (null or Guid.Empty), when the id is already present
    /// and when the queue refuses; exceptions from RegisterMotionAsync or QueuePlayback propagate.
    /// On success the ticket carries the generated playback id that later renderer events are
    /// matched against.
    /// </summary>
    public async Task<MotionPlaybackQueueResult> PlayAsync(
        RendererOwnerLease ownerLease,
        MotionPlaybackSnapshot snapshot,
        RendererNormalMotionIssuanceToken? normalMotionIssuanceToken,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The property pattern both checks that each id is non-null and binds it, so the code
        // below works with plain values.
        if (snapshot.Assignment.SourceAssignment?.Asset is not
            {
                ProductId: { } productId,
                ReleaseId: { } releaseId,
                ItemId: { } itemId
            })
        {
            return MotionPlaybackQueueResult.Failure(
                "Marketplaceモーションの参照情報が不正です。",
                MotionPlaybackQueueFailureReason.InvalidAsset);
        }

        var accountId = await _accountIdProvider(cancellationToken).ConfigureAwait(false);
        if (accountId is null || accountId.Value == Guid.Empty)
        {
            return MotionPlaybackQueueResult.Failure(
                "ログインしてからMarketplaceモーションを利用してください。",
                MotionPlaybackQueueFailureReason.AssetUnavailable);
        }

        var lease = await _assets.RegisterMotionAsync(
            accountId.Value,
            productId,
            releaseId,
            itemId,
            cancellationToken).ConfigureAwait(false);
        // A new hyphen-free 32-hex-digit id per call, which the renderer events later report back.
        var playbackId = Guid.NewGuid().ToString("N");
        var active = new ActiveMarketplaceMotionPlayback(lease, ownerLease);
        if (!_active.TryAdd(playbackId, active))
        {
            active.Dispose();
            return MotionPlaybackQueueResult.Failure(
                "モーション再生を開始できませんでした。",
                MotionPlaybackQueueFailureReason.RendererUnavailable);
        }

        // Started without awaiting and before queueing, so a playback that never reports Playing
        // still has its lease released after StartTimeout.
        _ = ReleaseIfStartTimesOutAsync(playbackId, active);
        var policy = snapshot.Assignment.PlaybackPolicy;
        bool queued;
        try
        {
            // When an issuance token is given it goes to the overload that takes it and is also
            // put into the returned ticket.
            if (normalMotionIssuanceToken is { } normalToken)
            {
                queued = lease.QueuePlayback(
                    ownerLease,
                    playbackId,
                    snapshot.Assignment.State.Value,
                    policy.Loop,
                    policy.Speed,
                    policy.FadeSeconds,
                    snapshot.GroundingProfile.ResolvedOffsetMeters,
                    normalToken);
            }
            else
            {
                queued = lease.QueuePlayback(
                    ownerLease,
                    playbackId,
                    snapshot.Assignment.State.Value,
                    policy.Loop,
                    policy.Speed,
                    policy.FadeSeconds,
                    snapshot.GroundingProfile.ResolvedOffsetMeters);
            }
        }
        catch
        {
            // The entry is already stored, so a throw from the queue call must remove and dispose
            // it before rethrowing.
            Release(playbackId);
            throw;
        }

        if (!queued)
        {
            Release(playbackId);
            return MotionPlaybackQueueResult.Failure(
                "モーション再生キューを利用できません。",
                MotionPlaybackQueueFailureReason.RendererUnavailable);
        }

        return MotionPlaybackQueueResult.Success(
            "モーションを再生キューに追加しました: " + lease.DisplayName,
            new MotionPlaybackTicket(ownerLease, playbackId, normalMotionIssuanceToken));
    }

    /// <summary>
    /// Same flow as PlayAsync, but the caller supplies the playback id, the owner comes from the
    /// calibration issuance token, and the policy's Loop value is not passed to the queue. An id
    /// that is already active yields a failure result instead of replacing the existing entry.
    /// </summary>
    public async Task<MotionPlaybackQueueResult> PlayPreviewCalibrationAsync(
        RendererPreviewCalibrationIssuanceToken calibrationIssuanceToken,
        MotionPlaybackSnapshot snapshot,
        string playbackId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(playbackId);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (snapshot.Assignment.SourceAssignment?.Asset is not
            {
                ProductId: { } productId,
                ReleaseId: { } releaseId,
                ItemId: { } itemId
            })
        {
            return MotionPlaybackQueueResult.Failure(
                "Marketplaceモーションの参照情報が不正です。",
                MotionPlaybackQueueFailureReason.InvalidAsset);
        }

        var accountId = await _accountIdProvider(cancellationToken).ConfigureAwait(false);
        if (accountId is null || accountId.Value == Guid.Empty)
        {
            return MotionPlaybackQueueResult.Failure(
                "ログインしてからMarketplaceモーションを利用してください。",
                MotionPlaybackQueueFailureReason.AssetUnavailable);
        }

        var lease = await _assets.RegisterMotionAsync(
            accountId.Value,
            productId,
            releaseId,
            itemId,
            cancellationToken).ConfigureAwait(false);
        var ownerLease = calibrationIssuanceToken.OwnerLease;
        var active = new ActiveMarketplaceMotionPlayback(lease, ownerLease);
        if (!_active.TryAdd(playbackId, active))
        {
            active.Dispose();
            return MotionPlaybackQueueResult.Failure(
                "接地校正モーションを開始できませんでした。",
                MotionPlaybackQueueFailureReason.RendererUnavailable);
        }

        _ = ReleaseIfStartTimesOutAsync(playbackId, active);
        var policy = snapshot.Assignment.PlaybackPolicy;
        bool queued;
        try
        {
            queued = lease.QueuePreviewCalibrationPlayback(
                calibrationIssuanceToken,
                playbackId,
                snapshot.Assignment.State.Value,
                policy.Speed,
                policy.FadeSeconds,
                snapshot.GroundingProfile.ResolvedOffsetMeters);
        }
        catch
        {
            Release(playbackId);
            throw;
        }

        if (!queued)
        {
            Release(playbackId);
            return MotionPlaybackQueueResult.Failure(
                "接地校正のモーション再生キューを利用できません。",
                MotionPlaybackQueueFailureReason.RendererUnavailable);
        }

        return MotionPlaybackQueueResult.Success(
            "接地校正モーションを再生キューに追加しました: " + lease.DisplayName,
            new MotionPlaybackTicket(ownerLease, playbackId));
    }

    /// <summary>
    /// Guarded by _disposed so repeated calls do nothing; after unsubscribing, every remaining
    /// entry is disposed, and later play calls throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _renderer.MotionPlaybackStateChanged -= OnMotionPlaybackStateChanged;
        _renderer.RendererOwnerDeactivated -= OnRendererOwnerDeactivated;
        _renderer.TransportResetStarted -= OnTransportResetStarted;
        foreach (var active in _active.Values)
        {
            active.Dispose();
        }

        _active.Clear();
    }

    /// <summary>
    /// Pairs one motion lease with its renderer owner and a one-shot start deadline; the lease and
    /// the deadline source are each swapped to null with Interlocked.Exchange, so each is disposed
    /// at most once even when Dispose and MarkStarted race.
    /// </summary>
    private sealed class ActiveMarketplaceMotionPlayback : IDisposable
    {
        private MarketplaceMotionRendererLease? _lease;
        private CancellationTokenSource? _startDeadline = new();

        public ActiveMarketplaceMotionPlayback(
            MarketplaceMotionRendererLease lease,
            RendererOwnerLease ownerLease)
        {
            _lease = lease;
            OwnerLease = ownerLease;
        }

        public RendererOwnerLease OwnerLease { get; }

        /// <summary>
        /// Once the deadline source has been cancelled and cleared, this returns an
        /// already-cancelled token, so a watcher that reads it late exits at once instead of
        /// waiting.
        /// </summary>
        public CancellationToken StartDeadlineToken =>
            _startDeadline?.Token ?? new CancellationToken(true);

        public void MarkStarted() => CancelStartDeadline();

        public void Dispose()
        {
            CancelStartDeadline();
            Interlocked.Exchange(ref _lease, null)?.Dispose();
        }

        private void CancelStartDeadline()
        {
            var deadline = Interlocked.Exchange(ref _startDeadline, null);
            if (deadline is null)
            {
                return;
            }

            // Only the caller that won the exchange gets here; Cancel is wrapped for
            // ObjectDisposedException and the source is then disposed.
            try
            {
                deadline.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            deadline.Dispose();
        }
    }

    /// <summary>
    /// A Playing event for an id this bridge does not track is ignored; the terminal states release
    /// the entry whichever method created it, and all other states leave it in place.
    /// </summary>
    private void OnMotionPlaybackStateChanged(MotionPlaybackStateEvent state)
    {
        if (state.State == MotionPlaybackState.Playing &&
            _active.TryGetValue(state.PlaybackId, out var active))
        {
            active.MarkStarted();
            return;
        }

        if (state.State is MotionPlaybackState.Completed or MotionPlaybackState.Failed or MotionPlaybackState.Canceled)
        {
            Release(state.PlaybackId);
        }
    }

    private void OnRendererOwnerDeactivated(RendererOwnerLease ownerLease) =>
        ReleaseWhere(active => active.OwnerLease == ownerLease);

    /// <summary>
    /// A transport reset releases all playbacks on that renderer target regardless of owner; the
    /// reset snapshot itself is not inspected.
    /// </summary>
    private void OnTransportResetStarted(
        CharacterRendererTarget target,
        EndpointResetOperationSnapshot e) =>
        ReleaseWhere(active => active.OwnerLease.Target == target);

    /// <summary>
    /// Returns quietly when MarkStarted or Dispose cancels the deadline. On timeout it releases
    /// only if the id still maps to this same instance, so an entry that was released and then
    /// replaced under a reused caller-supplied id is left alone.
    /// </summary>
    private async Task ReleaseIfStartTimesOutAsync(
        string playbackId,
        ActiveMarketplaceMotionPlayback active)
    {
        try
        {
            await Task.Delay(StartTimeout, active.StartDeadlineToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (_active.TryGetValue(playbackId, out var current) &&
            ReferenceEquals(current, active))
        {
            Release(playbackId);
        }
    }

    private void ReleaseWhere(Func<ActiveMarketplaceMotionPlayback, bool> predicate)
    {
        // Iterates a snapshot array so Release can remove entries while the loop runs.
        foreach (var entry in _active.ToArray())
        {
            if (predicate(entry.Value))
            {
                Release(entry.Key);
            }
        }
    }

    private void Release(string playbackId)
    {
        // TryRemove lets only one of several concurrent releasers, such as an event, the timeout
        // or a queue failure, obtain the entry and dispose it.
        if (_active.TryRemove(playbackId, out var lease))
        {
            lease.Dispose();
        }
    }
}
