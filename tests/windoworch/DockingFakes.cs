/*
 * Shared test doubles for the drag-release tests. They cover a capture lease that always releases,
 * a dispatcher that runs work at once on the calling thread, a timeout scheduler that keeps its
 * callback for the test to fire, and a body that accepts drag completions and records plans and
 * aborts. Because dispatch is inline and timeouts are manual, every coordinator step a test
 * triggers runs synchronously and in a fixed order. The body raises committed events only when a
 * test calls Commit, but raises the aborted event itself inside AbortDragCompletion.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Tests.WindowOrchestration;

/// <summary>
/// Capture lease that starts active and reports success on every release, even a repeated one.
/// </summary>
internal sealed class Lease : IPhysicalDragCaptureLease
{
    public bool IsCaptureActive { get; set; } = true;

    public bool TryReleaseCapture()
    {
        IsCaptureActive = false;
        return true;
    }
}

/// <summary>
/// Both methods run the action before returning, so handlers finish inside the triggering call.
/// </summary>
internal sealed class InlineDispatcher : IUiDispatcher
{
    public void Dispatch(Action action) => action();

    public Task DispatchAsync(Action action)
    {
        action();
        return Task.CompletedTask;
    }
}

/// <summary>
/// Never fires by itself. A test invokes Pending to simulate the timeout expiring.
/// </summary>
internal sealed class ManualTimeouts : IDragReleaseTimeoutScheduler
{
    /// <summary>
    /// Holds only the last scheduled callback. An earlier one is overwritten.
    /// </summary>
    public Action? Pending { get; private set; }

    public IDisposable Schedule(TimeSpan dueTime, Action callback)
    {
        Pending = callback;
        // The returned handle is a fresh token source tied to nothing, so disposing it has no
        // effect the tests observe.
        return new CancellationTokenSource();
    }
}

/// <summary>
/// Stands in for the body: accepts each completion with a fresh epoch and records what it is
/// handed; tests raise its terminal events.
/// </summary>
internal sealed class Body : IDragCompletionMotionPort, IStableConvergenceMotionPort
{
    /// <summary>
    /// Incremented before each key is issued, so the first completion gets epoch 1 and each key
    /// differs.
    /// </summary>
    private long _epoch;

    public List<DragReleasePlan> DragPlans { get; } = [];
    public List<(DragCompletionKey Key, DragCompletionAbortReason Reason)> DragAborts { get; } = [];
    public List<StableConvergencePlan> StablePlans { get; } = [];
    public List<(StableConvergenceKey Key, StableConvergenceAbortReason Reason)> StableAborts { get; } = [];
    public int StandingRequests { get; private set; }

    public event Action<CharacterRendererTarget, DragCompletionKey, DragReleasePlan>? DragCompletionCommitted;
    public event Action<CharacterRendererTarget, DragCompletionKey, DragReleasePlan, DragCompletionAbortReason>? DragCompletionAborted;
    public event Action<CharacterRendererTarget, StableConvergenceKey, StableConvergencePlan>? StableConvergenceCommitted;
    public event Action<CharacterRendererTarget, StableConvergenceKey, StableConvergencePlan, StableConvergenceAbortReason>? StableConvergenceAborted;

    /// <summary>
    /// Always accepts. The key carries the drag session id, 0 in its second slot, and the new
    /// epoch.
    /// </summary>
    public BeginDragCompletionResult BeginDragCompletion(CharacterRendererTarget target, long dragSessionId) =>
        BeginDragCompletionResult.Accepted(new DragCompletionKey(dragSessionId, 0, ++_epoch));

    public bool CompleteDrag(CharacterRendererTarget target, DragCompletionKey key, DragReleasePlan plan)
    {
        DragPlans.Add(plan);
        return true;
    }

    public bool AbortDragCompletion(CharacterRendererTarget target, DragCompletionKey key, DragCompletionAbortReason reason)
    {
        DragAborts.Add((key, reason));
        // Raises the aborted event synchronously with a StandingPlan for the session, so listeners
        // see the abort before this returns true.
        DragCompletionAborted?.Invoke(target, key, new StandingPlan(key.DragSessionId), reason);
        return true;
    }

    public void RequestStandingConvergence(CharacterRendererTarget target) => StandingRequests++;

    /// <summary>
    /// Throws. This double supports completing and aborting a convergence, not beginning one.
    /// </summary>
    public StableConvergenceKey? BeginStableConvergence(CharacterRendererTarget target, long expectedGeneration, SettleOrigin origin) =>
        throw new NotSupportedException();

    public bool CompleteStableConvergence(CharacterRendererTarget target, StableConvergenceKey key, StableConvergencePlan plan)
    {
        StablePlans.Add(plan);
        return true;
    }

    public bool AbortStableConvergence(CharacterRendererTarget target, StableConvergenceKey key, StableConvergenceAbortReason reason)
    {
        StableAborts.Add((key, reason));
        return true;
    }

    /// <summary>
    /// Simulates the body committing its most recent drag plan. DragPlans must be non-empty or the
    /// ^1 index throws.
    /// </summary>
    public void Commit(DragCompletionKey key) =>
        DragCompletionCommitted?.Invoke(CharacterRendererTarget.Desktop, key, DragPlans[^1]);

    /// <summary>
    /// Same as the drag overload, using the most recent stable plan.
    /// </summary>
    public void Commit(StableConvergenceKey key) =>
        StableConvergenceCommitted?.Invoke(CharacterRendererTarget.Desktop, key, StablePlans[^1]);
}
