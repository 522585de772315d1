/*
 * Accepts events from the worker runtime, applies them in order, and turns their effects into
 * throttled snapshots. Each runtime gets a handler bound to the runtime event generation at
 * creation; the handler chains each accepted event onto one tail task, so events apply one after
 * another. Before applying, every event is checked against the current runtime, event generation
 * and user session, and stale events are dropped. While an event is applied, snapshots from that
 * flow are suppressed through flow-local scope contexts, and afterwards a single throttled flush
 * publishes the final state. Status changes, approval requests and configuration results pass
 * through the same currency checks, and draining waits until no event task remains.
 */
using System.Diagnostics;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon
{
    /// <summary>
    /// True while the current async flow runs inside a suppression scope that has not ended, unless
    /// an allowance scope inside it lets character presentation snapshots through.
    /// </summary>
    private bool IsRuntimeEventSnapshotSuppressed()
    {
        // A flow-local context is not enough on its own: its generation must also still be in the
        // active set. A context that flowed into a task outliving its scope therefore stops
        // suppressing once the scope ends. Example: suppression 5 active and no allowance gives
        // true; adding an active allowance 6 gives false.
        var suppression = _runtimeSnapshotSuppressionContext.Value;
        if (suppression is null || !_activeRuntimeSnapshotSuppressions.ContainsKey(suppression.Generation))
        {
            return false;
        }

        var allowance = _runtimeSnapshotAllowanceContext.Value;
        return allowance is null || !_activeRuntimeSnapshotAllowances.ContainsKey(allowance.Generation);
    }

    /// <summary>
    /// Snapshots emitted while one runtime event is applied are held back; the event's throttled
    /// flush publishes the final state once.
    /// </summary>
    private RuntimeSnapshotSuppressionScope SuppressRuntimeEventSnapshots()
    {
        // Both scope kinds draw from one interlocked counter, so every generation is unique across
        // suppressions and allowances.
        var generation = Interlocked.Increment(ref _runtimeSnapshotScopeGeneration);
        // The new context keeps the previous one, so ending a nested scope restores the outer
        // scope.
        var context = new RuntimeSnapshotScopeContext(generation, _runtimeSnapshotSuppressionContext.Value);
        // The dictionary is used as a concurrent set of live generations; the stored value is not
        // used.
        _activeRuntimeSnapshotSuppressions[generation] = 0;
        _runtimeSnapshotSuppressionContext.Value = context;
        return new RuntimeSnapshotSuppressionScope(this, context, generation);
    }

    private RuntimeSnapshotAllowanceScope AllowRuntimeEventSnapshotsForCharacterPresentation()
    {
        var generation = Interlocked.Increment(ref _runtimeSnapshotScopeGeneration);
        var context = new RuntimeSnapshotScopeContext(generation, _runtimeSnapshotAllowanceContext.Value);
        _activeRuntimeSnapshotAllowances[generation] = 0;
        _runtimeSnapshotAllowanceContext.Value = context;
        return new RuntimeSnapshotAllowanceScope(this, context, generation);
    }

    private void EndRuntimeEventSnapshotSuppression(RuntimeSnapshotScopeContext context, long generation)
    {
        // Removal comes first, so any flow still holding this context stops being affected, even a
        // flow whose local value cannot be restored here.
        _activeRuntimeSnapshotSuppressions.TryRemove(generation, out _);
        // The outer context is restored only when this flow's current value is this scope's
        // context. Ending out of order or from another flow leaves the flow-local value untouched.
        if (ReferenceEquals(_runtimeSnapshotSuppressionContext.Value, context))
        {
            _runtimeSnapshotSuppressionContext.Value = context.Previous;
        }
    }

    private void EndRuntimeEventSnapshotAllowance(RuntimeSnapshotScopeContext context, long generation)
    {
        _activeRuntimeSnapshotAllowances.TryRemove(generation, out _);
        if (ReferenceEquals(_runtimeSnapshotAllowanceContext.Value, context))
        {
            _runtimeSnapshotAllowanceContext.Value = context.Previous;
        }
    }

    private void InvalidateRuntimeSnapshotFlush(bool clearDirty)
    {
        RuntimeSnapshotThrottleTicket? staleTicket;
        lock (_runtimeEventTasksLock)
        {
            // The throttle is changed under the lock, while the stale ticket is cancelled after
            // the lock is released.
            staleTicket = _runtimeSnapshotThrottle.Invalidate(clearDirty);
        }

        staleTicket?.Cancel();
    }

    /// <summary>
    /// Opens runtime event intake for a new user session; StopAcceptingRuntimeEvents closes it.
    /// </summary>
    private void SubscribeToRuntimeEvents()
    {
        lock (_runtimeEventTasksLock)
        {
            // Only opens the flag. Each handler checks it for every event together with its
            // generation.
            _runtimeEventsAccepting = true;
        }
    }

    /// <summary>
    /// Builds the handler attached to one runtime. Events run one after another on a tail task;
    /// an event from an older runtime generation or user session is dropped.
    /// </summary>
    private Action<AgentRuntimeEvent> CreateRuntimeEventHandler(
        IAgentRuntime runtime,
        long userSessionGeneration,
        CancellationToken userSessionCancellationToken,
        out int runtimeEventGeneration)
    {
        int eventGeneration;
        lock (_runtimeEventTasksLock)
        {
            // The generation is read once, when the handler is built. After
            // _runtimeEventGeneration advances, this handler drops all of its events.
            eventGeneration = _runtimeEventGeneration;
        }

        runtimeEventGeneration = eventGeneration;
        var providerId = runtime.ProviderId;
        return runtimeEvent =>
        {
            lock (_runtimeEventTasksLock)
            {
                if (!_runtimeEventsAccepting || _runtimeEventGeneration != eventGeneration)
                {
                    return;
                }

                // Each new task awaits the previous tail, so a delta followed by a completion for
                // the same turn applies in that order.
                var previous = _runtimeEventTail;
                var task = RunRuntimeEventAfterAsync(
                    previous,
                    runtime,
                    eventGeneration,
                    providerId,
                    userSessionGeneration,
                    userSessionCancellationToken,
                    runtimeEvent);
                _runtimeEventTail = task;
                // Tracked so DrainRuntimeEventTasksAsync can wait for it. The synchronous
                // continuation removes the task once it finishes, whatever its outcome.
                _runtimeEventTasks.Add(task);
                _ = task.ContinueWith(
                    completed =>
                    {
                        lock (_runtimeEventTasksLock)
                        {
                            _runtimeEventTasks.Remove(completed);
                        }
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
        };
    }

    private async Task RunRuntimeEventAfterAsync(
        Task previous,
        IAgentRuntime runtime,
        int runtimeEventGeneration,
        string providerId,
        long userSessionGeneration,
        CancellationToken userSessionCancellationToken,
        AgentRuntimeEvent runtimeEvent)
    {
        try
        {
            // A failure of the previous event is ignored here, so one failed event does not stop
            // the events queued behind it.
            await previous.ConfigureAwait(false);
        }
        catch
        {
            // 前のイベントの失敗は、そのイベントの処理内で記録済み。
        }

        // Rechecked after waiting, because the runtime or session may have been replaced while
        // this event was queued.
        if (!IsCurrentRuntimeEvent(runtime, runtimeEventGeneration, userSessionGeneration))
        {
            return;
        }

        try
        {
            // The scope ends before RequestRuntimeSnapshot, so snapshots emitted while the event
            // is applied are held back and replaced by one throttled request.
            using (SuppressRuntimeEventSnapshots())
            {
                await ApplyRuntimeEventAsync(
                        runtime,
                        runtimeEventGeneration,
                        userSessionGeneration,
                        userSessionCancellationToken,
                        runtimeEvent)
                    .ConfigureAwait(false);
            }

            RequestRuntimeSnapshot(
                runtime,
                runtimeEventGeneration,
                providerId,
                userSessionGeneration,
                userSessionCancellationToken);
        }
        catch (OperationCanceledException) when (userSessionCancellationToken.IsCancellationRequested)
        {
            // セッション終了による取り消しは失敗として扱わない。
        }
        catch (Exception exception)
        {
            // Any other failure is traced, kept as _lastError, and published at once with an
            // unthrottled snapshot for the event's session.
            Trace.TraceWarning($"[runtime-event] {runtimeEvent.Kind} failed: {exception.Message}");
            _lastError = exception.Message;
            EmitSnapshot(userSessionGeneration);
        }
    }

    private bool IsCurrentRuntimeEvent(IAgentRuntime runtime, int runtimeEventGeneration, long userSessionGeneration)
    {
        lock (_runtimeEventTasksLock)
        {
            if (!_runtimeEventsAccepting || _runtimeEventGeneration != runtimeEventGeneration)
            {
                return false;
            }
        }

        // The generation and accepting flag are checked under the lock. The runtime identity and
        // the session generation are checked after it is released.
        return ReferenceEquals(_runtime, runtime) && IsRunningUserSessionGeneration(userSessionGeneration);
    }

    private async Task ApplyRuntimeEventAsync(
        IAgentRuntime runtime,
        int runtimeEventGeneration,
        long userSessionGeneration,
        CancellationToken cancellationToken,
        AgentRuntimeEvent runtimeEvent)
    {
        var turnId = runtimeEvent.TurnId;
        // Delta, completion and turn-completed events without a turn id match no case and are
        // ignored.
        switch (runtimeEvent.Kind)
        {
            case AgentRuntimeEventKind.TurnStarted:
                // A turn announced while a start is pending is a candidate of that start.
                if (!string.IsNullOrEmpty(turnId))
                {
                    // A start candidate is registered for any session's turn, even before the
                    // work-thread check below.
                    TryRegisterStartingWorkerTurnCandidate(runtimeEvent.SessionId, turnId);
                }

                if (IsWorkThread(runtimeEvent.SessionId))
                {
                    _workerStatus = "実行中";
                }

                break;
            case AgentRuntimeEventKind.MessageDelta when !string.IsNullOrEmpty(turnId):
                // Deltas accumulate per turn. Text is preferred, and Message is used when Text is
                // null.
                if (!_workTextByTurn.TryGetValue(turnId, out var builder))
                {
                    builder = new System.Text.StringBuilder();
                    _workTextByTurn[turnId] = builder;
                }

                builder.Append(runtimeEvent.Text ?? runtimeEvent.Message);
                break;
            case AgentRuntimeEventKind.MessageCompleted when !string.IsNullOrEmpty(turnId):
                // A non-empty completed text replaces the accumulated deltas; an empty or missing
                // one keeps them.
                if (runtimeEvent.Text is { Length: > 0 } completedText)
                {
                    _workTextByTurn[turnId] = new System.Text.StringBuilder(completedText);
                }

                break;
            case AgentRuntimeEventKind.Progress:
                // The progress key combines event generation, session, turn (empty when absent),
                // kind and message. The event time falls back to the time provider's current UTC
                // time.
                _workerDetailText = _workerProgressAggregator.Record(
                    new ConsecutiveWorkerProgressKey(
                        runtimeEventGeneration,
                        runtimeEvent.SessionId,
                        turnId ?? string.Empty,
                        runtimeEvent.Kind.ToString(),
                        runtimeEvent.Message),
                    _workerDetailText,
                    runtimeEvent.CreatedAt ?? _runtimeEventTimeProvider.GetUtcNow());
                break;
            case AgentRuntimeEventKind.TurnCompleted when !string.IsNullOrEmpty(turnId):
                // A turn completion without a status is treated as completed.
                await CompleteWorkTurnWithGateAsync(
                        turnId,
                        runtimeEvent.Status ?? "completed",
                        runtimeEvent.ErrorMessage,
                        cancellationToken,
                        userSessionGeneration)
                    .ConfigureAwait(false);
                break;
            case AgentRuntimeEventKind.Error:
                // The error message falls back to Message. The turn is completed as failed only
                // when the event names a turn.
                _lastError = runtimeEvent.ErrorMessage ?? runtimeEvent.Message;
                if (!string.IsNullOrEmpty(turnId))
                {
                    await CompleteWorkTurnWithGateAsync(
                            turnId,
                            "failed",
                            _lastError,
                            cancellationToken,
                            userSessionGeneration)
                        .ConfigureAwait(false);
                }

                break;
            case AgentRuntimeEventKind.Disconnected:
                TryRecordStartingWorkerDisconnect(runtimeEvent.Message);
                // The session generation check and the unavailable mark run under a single hold of
                // _userSessionLock.
                lock (_userSessionLock)
                {
                    EnsureRunningUserSessionGenerationLocked(userSessionGeneration, cancellationToken);
                    MarkProviderUnavailable(
                        CreateProviderConnectionFailureMessage(runtime.ProviderId),
                        isConnectionFailure: true);
                }

                break;
            case AgentRuntimeEventKind.ConfigurationChanged:
                // Passes this event's generation on to the model options refresh.
                await RefreshWorkModelOptionsAsync(runtime, cancellationToken, runtimeEventGeneration).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// Marks the runtime state dirty and, for the first request in a throttle window, schedules one
    /// flush; the flush emits only if its ticket is still current when the window ends.
    /// </summary>
    private void RequestRuntimeSnapshot(
        IAgentRuntime runtime,
        int runtimeEventGeneration,
        string providerId,
        long userSessionGeneration,
        CancellationToken userSessionCancellationToken)
    {
        RuntimeSnapshotThrottleTicket? ticket;
        lock (_runtimeEventTasksLock)
        {
            // ReserveDirty marks the state dirty under the lock and returns a ticket only when no
            // flush is already reserved. Later requests in the same window return null and share
            // the pending flush.
            ticket = _runtimeSnapshotThrottle.ReserveDirty(reserved => FlushRuntimeSnapshot(
                new RuntimeSnapshotFlushContext(
                    reserved,
                    runtime,
                    runtimeEventGeneration,
                    providerId,
                    userSessionGeneration,
                    userSessionCancellationToken)));
        }

        if (ticket is null)
        {
            return;
        }

        try
        {
            // If scheduling fails, the reservation is cancelled but the state stays dirty, and a
            // snapshot is emitted immediately so the update is not lost.
            _runtimeSnapshotThrottle.Schedule(ticket);
        }
        catch
        {
            _runtimeSnapshotThrottle.CancelReservation(ticket, clearDirty: false);
            EmitSnapshot(userSessionGeneration);
        }
    }

    /// <summary>
    /// Runs when the throttle window ends; emits only if the ticket, runtime, event generation and
    /// user session it was taken for are all still current.
    /// </summary>
    private void FlushRuntimeSnapshot(RuntimeSnapshotFlushContext context)
    {
        // The checks short-circuit, so TryFlush is called only after the cancellation, runtime,
        // event generation and provider checks have all passed.
        if (context.UserSessionCancellationToken.IsCancellationRequested ||
            !IsCurrentRuntimeEvent(
                context.ExpectedRuntime,
                context.RuntimeEventGeneration,
                context.UserSessionGeneration) ||
            !IsCurrentRuntimeProvider(context.ExpectedRuntime, context.ExpectedProviderId) ||
            !_runtimeSnapshotThrottle.TryFlush(context.Ticket))
        {
            return;
        }

        EmitSnapshot(context.UserSessionGeneration);
    }

    private void OnRuntimeStatusChanged(
        IAgentRuntime runtime,
        int runtimeEventGeneration,
        string providerId,
        long userSessionGeneration,
        CancellationToken cancellationToken,
        string status)
    {
        if (cancellationToken.IsCancellationRequested ||
            !IsCurrentRuntimeEvent(runtime, runtimeEventGeneration, userSessionGeneration) ||
            !IsCurrentRuntimeProvider(runtime, providerId))
        {
            return;
        }

        // The status is stored only while this runtime, generation, session and provider are all
        // still current.
        _lastStatus = status;
        EmitSnapshot(userSessionGeneration);
    }

    private void OnRuntimeApprovalRequestReceived(
        IAgentRuntime runtime,
        int runtimeEventGeneration,
        string providerId,
        long userSessionGeneration,
        CancellationToken cancellationToken,
        AgentRuntimeApprovalRequest request)
    {
        if (cancellationToken.IsCancellationRequested ||
            !IsCurrentRuntimeEvent(runtime, runtimeEventGeneration, userSessionGeneration) ||
            !IsCurrentRuntimeProvider(runtime, providerId))
        {
            return;
        }

        // Requests are keyed by view id. A repeated id replaces the pending request, and its old
        // list entry is removed before the new view is added, so the list never holds it twice.
        _pendingApprovalRequests[request.View.Id] = request;
        _approvals.RemoveAll(approval => string.Equals(approval.Id, request.View.Id, StringComparison.Ordinal));
        _approvals.Add(request.View);
        SetStatus("WorkerAIが承認を求めています。");
    }

    /// <summary>
    /// A runtime's results count only while it is the current runtime and serves the provider the
    /// settings select.
    /// </summary>
    private bool IsCurrentRuntimeProvider(IAgentRuntime runtime, string providerId)
    {
        // Both provider ids are normalized before the ordinal comparison, so two spellings that
        // normalize alike count as the same provider.
        return ReferenceEquals(_runtime, runtime) &&
            string.Equals(
                WorkerAgentProviderIds.Normalize(providerId),
                WorkerAgentProviderIds.Normalize(_settings.ResolvedRuntime.ProviderId),
                StringComparison.Ordinal);
    }

    /// <summary>
    /// A configuration result is published only by the newest request, while its runtime is still
    /// the current one for the same provider and workspace, and, for a request made from a runtime
    /// event, while that event generation is still current.
    /// </summary>
    private bool IsCurrentRuntimeConfigurationSource(
        IAgentRuntime runtime,
        string providerId,
        string workspace,
        long configurationRequestGeneration,
        int? runtimeEventGeneration)
    {
        // Interlocked.Read reads the 64-bit request generation atomically. Any newer request makes
        // every older result stale.
        if (Interlocked.Read(ref _runtimeConfigurationRequestGeneration) != configurationRequestGeneration ||
            !IsCurrentRuntimeProvider(runtime, providerId) ||
            !string.Equals(_settings.Workspace, workspace, StringComparison.Ordinal))
        {
            return false;
        }

        // A request not made from a runtime event passes null and skips the event generation
        // check.
        if (runtimeEventGeneration is { } generation)
        {
            lock (_runtimeEventTasksLock)
            {
                return _runtimeEventGeneration == generation;
            }
        }

        return true;
    }

    private async Task DrainRuntimeEventTasksAsync()
    {
        // The loop repeats because events can add tasks while earlier ones are awaited. It returns
        // only once it sees the set empty under the lock.
        while (true)
        {
            Task[] tasks;
            lock (_runtimeEventTasksLock)
            {
                if (_runtimeEventTasks.Count == 0)
                {
                    return;
                }

                tasks = _runtimeEventTasks.ToArray();
            }

            try
            {
                // Failures are ignored here; only completion matters for draining.
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch
            {
                // 各イベントの失敗は処理内で記録済み。
            }
        }
    }
}
