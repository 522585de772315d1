using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.Motion.Services;

/// <summary>
/// Queues resolved motions on the renderer and follows each one through the renderer's playback
/// state events: Playing starts its handle, and Completed, Failed or Canceled end it. A playback
/// that never reaches Playing within the start timeout ends as StartTimedOut.
/// </summary>
public sealed class RendererMotionPlayer : IAsyncDisposable
{
    /// <summary>
    /// The timeout is measured from when queueing succeeds, not from when StartAsync is entered.
    /// </summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(10);
    private readonly CharacterRendererSession _renderer;
    private readonly MotionPlaybackService _playback;
    private readonly IMotionWatchdogScheduler _watchdogScheduler;
    /// <summary>
    /// Every handle that has not ended, keyed by playback ID with ordinal comparison. A handle
    /// leaves it only through Terminate or a failed start.
    /// </summary>
    private readonly Dictionary<string, MotionPlaybackHandle> _active = new(StringComparer.Ordinal);
    /// <summary>
    /// The latest accepted handle per target. A newer start overwrites it here without ending the
    /// older handle, which stays in _active.
    /// </summary>
    private readonly Dictionary<CharacterRendererTarget, MotionPlaybackHandle> _current = new();
    /// <summary>
    /// Cancelled on dispose, which stops every pending start watchdog.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Guards _active, _current and _disposed. Events and handle results are always raised outside
    /// this lock.
    /// </summary>
    private readonly object _gate = new();
    private bool _disposed;

    public RendererMotionPlayer(CharacterRendererSession renderer, MotionPlaybackService playback)
        : this(renderer, playback, new SystemMotionWatchdogScheduler())
    {
    }

    internal RendererMotionPlayer(
        CharacterRendererSession renderer,
        MotionPlaybackService playback,
        IMotionWatchdogScheduler watchdogScheduler)
    {
        _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
        _playback = playback ?? throw new ArgumentNullException(nameof(playback));
        _watchdogScheduler = watchdogScheduler ?? throw new ArgumentNullException(nameof(watchdogScheduler));
        // Unsubscribed in DisposeAsync. Events for IDs not in _active are ignored.
        _renderer.MotionPlaybackStateChanged += OnMotionPlaybackStateChanged;
    }

    /// <summary>Raised once per handle when the renderer reports it playing.</summary>
    public event Action<MotionPlaybackHandle, MotionPlaybackReceipt>? PlaybackStarted;

    /// <summary>Raised once per handle when it ends, whether it started or not.</summary>
    public event Action<MotionPlaybackHandle, MotionPlaybackTerminalResult>? PlaybackTerminated;

    internal Task<MotionPlaybackStartAttempt> StartAsync(
        ResolvedMotionPlaybackRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        return StartAsync(
            request.OwnerLease,
            request.Snapshot,
            request.NormalMotionIssuanceToken,
            cancellationToken);
    }

    internal async Task<MotionPlaybackStartAttempt> StartAsync(
        RendererOwnerLease ownerLease,
        MotionPlaybackSnapshot snapshot,
        RendererNormalMotionIssuanceToken? normalMotionIssuanceToken,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The issuance is captured here when the caller gave none, so the handle's ticket carries
        // the same token the queue call checks.
        if (normalMotionIssuanceToken is null
            && _playback.TryCaptureNormalMotionIssuance(ownerLease, out var capturedIssuance))
        {
            normalMotionIssuanceToken = capturedIssuance;
        }

        // A fresh 32-character hex ID per start. The service queues under it unless the
        // marketplace bridge returns its own ticket.
        var ticket = new MotionPlaybackTicket(ownerLease, Guid.NewGuid().ToString("N"), normalMotionIssuanceToken);
        // Captured before queueing, so receipts name the endpoint that was current when the
        // request was made.
        var endpoint = _renderer.GetCurrentEndpointLifecycle(ownerLease.Target);
        var handle = new MotionPlaybackHandle(ticket, endpoint, snapshot, CancelHandle);
        // The handle is tracked before the queue call, so a Playing event that arrives before the
        // call returns still finds it.
        lock (_gate) _active[ticket.PlaybackId] = handle;
        MotionPlaybackQueueResult queued;
        try
        {
            queued = normalMotionIssuanceToken is { } issuance
                ? await _playback.QueueSnapshotAsync(ownerLease, snapshot, ticket.PlaybackId, issuance, cancellationToken)
                    .ConfigureAwait(false)
                : await _playback.QueueSnapshotAsync(ownerLease, snapshot, ticket.PlaybackId, cancellationToken)
                    .ConfigureAwait(false);
        }
        catch
        {
            // A throwing queue call leaves nothing tracked and starts no watchdog.
            lock (_gate) _active.Remove(ticket.PlaybackId);
            throw;
        }

        // A success that carries no ticket is treated as a rejection.
        if (!queued.Queued || queued.Ticket is not { } queuedTicket)
        {
            lock (_gate) _active.Remove(ticket.PlaybackId);
            // RendererUnavailable, and any other reason not listed, map to RendererError.
            return MotionPlaybackStartAttempt.Rejected(
                MotionPlaybackStartAttemptStatus.Unavailable,
                queued.Message,
                queued.FailureReason switch
                {
                    MotionPlaybackQueueFailureReason.AssetUnavailable => MotionPlaybackFailureCategory.AssetUnavailable,
                    MotionPlaybackQueueFailureReason.InvalidAsset => MotionPlaybackFailureCategory.InvalidAsset,
                    _ => MotionPlaybackFailureCategory.RendererError
                },
                queued.FailureReason);
        }

        lock (_gate)
        {
            // Marketplace motions are queued under the bridge's own playback id, so the handle is
            // tracked again under the ticket the queue returned.
            if (queuedTicket != ticket)
            {
                _active.Remove(ticket.PlaybackId);
                handle = new MotionPlaybackHandle(queuedTicket, endpoint, snapshot, CancelHandle);
                _active[queuedTicket.PlaybackId] = handle;
            }
            // Set only after queueing succeeds, so a rejected start never displaces the current
            // handle of its target.
            _current[ownerLease.Target] = handle;
        }

        // Not awaited. The watchdog ends the handle itself and nothing observes its task.
        _ = WatchStartAsync(handle);
        return MotionPlaybackStartAttempt.Accepted(queued.Message, handle);
    }

    /// <summary>
    /// Asks the renderer to cancel the playback; its Canceled event ends the handle. When the
    /// renderer cannot take the request, the handle is ended here as canceled.
    /// </summary>
    internal bool Cancel(MotionPlaybackTicket ticket)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        // When the cancel is queued, the handle stays tracked until the renderer's Canceled event
        // ends it.
        if (_renderer.QueueCancelMotionPlayback(ticket.OwnerLease, ticket.PlaybackId))
        {
            return true;
        }

        MotionPlaybackHandle? handle;
        lock (_gate)
        {
            // Both the ID and the ticket must match, so a stale ticket cannot end a handle tracked
            // under a different ticket.
            if (!_active.TryGetValue(ticket.PlaybackId, out handle) || handle.Ticket != ticket)
            {
                return false;
            }
        }

        // Ends as Failed with category Canceled, the same result a renderer Canceled event gives.
        return Terminate(
            handle,
            MotionPlaybackTerminalStatus.Failed,
            MotionPlaybackFailureCategory.Canceled,
            null,
            "モーション再生を取り消しました。");
    }

    /// <summary>
    /// Ends every playback queued under the lease as superseded, because the motion source it was
    /// resolved from is being replaced, and asks the renderer to cancel it.
    /// </summary>
    internal void SupersedeForMotionSourceChange(RendererOwnerLease ownerLease)
    {
        List<MotionPlaybackHandle> superseded;
        lock (_gate)
        {
            // The list is taken under the lock. Terminate checks each handle again, so handles
            // that ended in the meantime are skipped.
            superseded = _active.Values.Where(handle => handle.OwnerLease == ownerLease).ToList();
        }

        foreach (var handle in superseded)
        {
            if (Terminate(
                    handle,
                    MotionPlaybackTerminalStatus.Failed,
                    MotionPlaybackFailureCategory.Superseded,
                    null,
                    "モーションの参照元が切り替わりました。"))
            {
                // A cancel is sent only for handles this call ended, so the renderer's later
                // Canceled event finds nothing tracked.
                _renderer.QueueCancelMotionPlayback(ownerLease, handle.PlaybackId);
            }
        }
    }

    /// <summary>True while the handle is the latest playback of its target and has not ended.</summary>
    internal bool IsCurrent(MotionPlaybackHandle handle)
    {
        ArgumentNullException.ThrowIfNull(handle);
        lock (_gate)
        {
            // Reference equality, so a newer handle for the same target makes older ones not
            // current.
            return _current.TryGetValue(handle.OwnerLease.Target, out var current)
                && ReferenceEquals(current, handle);
        }
    }

    /// <summary>
    /// Only the first call does any work; later calls return at once.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        List<MotionPlaybackHandle> remaining;
        lock (_gate)
        {
            if (_disposed)
            {
                return ValueTask.CompletedTask;
            }

            _disposed = true;
            remaining = _active.Values.ToList();
        }

        _renderer.MotionPlaybackStateChanged -= OnMotionPlaybackStateChanged;
        // Pending watchdogs see OperationCanceledException and return without ending their
        // handles.
        _lifetime.Cancel();
        // Terminate ends each handle at most once, so a renderer event already in flight cannot
        // report it a second time.
        foreach (var handle in remaining)
        {
            Terminate(
                handle,
                MotionPlaybackTerminalStatus.Failed,
                MotionPlaybackFailureCategory.Canceled,
                null,
                "モーション再生を終了しました。");
        }

        _lifetime.Dispose();
        return ValueTask.CompletedTask;
    }

    private bool CancelHandle(MotionPlaybackHandle handle) => Cancel(handle.Ticket);

    private void OnMotionPlaybackStateChanged(MotionPlaybackStateEvent stateEvent)
    {
        MotionPlaybackHandle? handle;
        lock (_gate)
        {
            // Events for unknown or already-ended IDs are dropped.
            if (!_active.TryGetValue(stateEvent.PlaybackId, out handle))
            {
                return;
            }
        }

        switch (stateEvent.State)
        {
            case MotionPlaybackState.Playing:
                var receipt = CreateReceipt(handle);
                // TrySetStarted succeeds only once, so a repeated Playing event raises
                // PlaybackStarted once. Playing leaves the handle tracked.
                if (handle.TrySetStarted(MotionStartResult.Success(receipt, stateEvent.Message)))
                {
                    PlaybackStarted?.Invoke(handle, receipt);
                }
                break;
            case MotionPlaybackState.Completed:
                Terminate(handle, MotionPlaybackTerminalStatus.Completed, MotionPlaybackFailureCategory.None, null,
                    stateEvent.Message);
                break;
            case MotionPlaybackState.Failed:
                Terminate(handle, MotionPlaybackTerminalStatus.Failed,
                    stateEvent.FailureReason switch
                    {
                        MotionPlaybackFailureReason.AssetFailed => MotionPlaybackFailureCategory.AssetUnavailable,
                        MotionPlaybackFailureReason.ModelUnavailable => MotionPlaybackFailureCategory.ModelUnavailable,
                        MotionPlaybackFailureReason.InvalidPayload => MotionPlaybackFailureCategory.InvalidPayload,
                        _ => MotionPlaybackFailureCategory.RendererError
                    },
                    stateEvent.FailureReason,
                    stateEvent.Message);
                break;
            case MotionPlaybackState.Canceled:
                Terminate(handle, MotionPlaybackTerminalStatus.Failed, MotionPlaybackFailureCategory.Canceled, null,
                    stateEvent.Message);
                break;
        }
    }

    private async Task WatchStartAsync(MotionPlaybackHandle handle)
    {
        try
        {
            await _watchdogScheduler.DelayAsync(StartTimeout, _lifetime.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // A handle that has started is left alone, because the timeout covers only the start.
        if (!handle.Started.IsCompleted
            && Terminate(
                handle,
                MotionPlaybackTerminalStatus.Failed,
                MotionPlaybackFailureCategory.StartTimedOut,
                null,
                "モーションの開始がタイムアウトしました。"))
        {
            _renderer.QueueCancelMotionPlayback(handle.OwnerLease, handle.PlaybackId);
        }
    }

    /// <summary>
    /// Ends a tracked handle once: its start result is set when it never started, its terminal
    /// result is set, and PlaybackTerminated is raised. False when the handle had already ended.
    /// </summary>
    private bool Terminate(
        MotionPlaybackHandle handle,
        MotionPlaybackTerminalStatus status,
        MotionPlaybackFailureCategory failureCategory,
        MotionPlaybackFailureReason? failureReason,
        string message)
    {
        lock (_gate)
        {
            // Both the ID and the instance must match, so an old handle object cannot end a newer
            // one tracked under the same ID.
            if (!_active.TryGetValue(handle.PlaybackId, out var tracked) || !ReferenceEquals(tracked, handle))
            {
                return false;
            }

            _active.Remove(handle.PlaybackId);
            if (_current.TryGetValue(handle.OwnerLease.Target, out var current) && ReferenceEquals(current, handle))
            {
                _current.Remove(handle.OwnerLease.Target);
            }
        }

        var receipt = CreateReceipt(handle);
        // If the handle already started, this has no effect. A Completed event that arrives before
        // Playing reports a successful start.
        handle.TrySetStarted(failureCategory switch
        {
            MotionPlaybackFailureCategory.None => MotionStartResult.Success(receipt, message),
            MotionPlaybackFailureCategory.StartTimedOut => MotionStartResult.TimedOut(message),
            MotionPlaybackFailureCategory.Canceled => MotionStartResult.Canceled(message),
            MotionPlaybackFailureCategory.Superseded => MotionStartResult.Superseded(message),
            _ => MotionStartResult.Failure(failureCategory, message, failureReason)
        });
        var terminal = new MotionPlaybackTerminalResult(status, receipt, failureCategory, failureReason, message);
        handle.TrySetCompletion(terminal);
        PlaybackTerminated?.Invoke(handle, terminal);
        return true;
    }

    /// <summary>
    /// Reads the latest accepted presentation revision when the receipt is made, so start and
    /// terminal receipts may carry different revisions.
    /// </summary>
    private MotionPlaybackReceipt CreateReceipt(MotionPlaybackHandle handle) =>
        new(
            handle.Ticket,
            handle.Endpoint,
            handle.Snapshot,
            _renderer.GetLatestAcceptedMotionWindowPresentationRevision(handle.OwnerLease.Target));
}
