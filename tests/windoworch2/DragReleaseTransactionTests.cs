using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Tests.WindowOrchestration2;

public sealed class DragReleaseTransactionTests
{
    private sealed class Lease : IPhysicalDragCaptureLease
    {
        public bool IsCaptureActive { get; set; } = true;

        public bool TryReleaseCapture()
        {
            IsCaptureActive = false;
            return true;
        }
    }

    private sealed class InlineDispatcher : IUiDispatcher
    {
        public void Dispatch(Action action) => action();

        public Task DispatchAsync(Action action)
        {
            action();
            return Task.CompletedTask;
        }
    }

    private sealed class NoTimeouts : IDragReleaseTimeoutScheduler
    {
        public IDisposable Schedule(TimeSpan dueTime, Action callback) => new CancellationTokenSource();
    }

    /// <summary>
    /// Stands in for the body: accepts each completion with a fresh epoch and records what it is
    /// handed; tests raise its terminal events.
    /// </summary>
    private sealed class Body : IDragCompletionMotionPort, IStableConvergenceMotionPort
    {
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
            DragCompletionAborted?.Invoke(target, key, new StandingPlan(key.DragSessionId), reason);
            return true;
        }

        public void RequestStandingConvergence(CharacterRendererTarget target) => StandingRequests++;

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

        public void Commit(DragCompletionKey key) =>
            DragCompletionCommitted?.Invoke(CharacterRendererTarget.Desktop, key, DragPlans[^1]);

        public void Commit(StableConvergenceKey key) =>
            StableConvergenceCommitted?.Invoke(CharacterRendererTarget.Desktop, key, StablePlans[^1]);
    }

    private readonly PhysicalDragSessionCoordinator _sessions = new();
    private readonly Body _body = new();
    private readonly DragReleaseTransactionCoordinator _coordinator;

    public DragReleaseTransactionTests()
    {
        // Without a docking window every settle ends standing.
        _coordinator = new DragReleaseTransactionCoordinator(
            _sessions,
            _body,
            new CharacterPostureDockingController(UnavailableGroundingStageProjectionPort.Instance),
            UnavailableGroundingStageProjectionPort.Instance,
            UnavailableDragReleaseDockingRuntime.Instance,
            new LandingAttemptKeyIssuer(),
            new NoTimeouts(),
            new InlineDispatcher(),
            CharacterRendererTarget.Desktop,
            null);
    }

    private (long Id, Lease Lease) BeginDrag()
    {
        var lease = new Lease();
        return (_sessions.Begin(DragSource.DockNative, lease, 1).Session.DragSessionId, lease);
    }

    private DragReleaseTransactionStartResult Release(long id, Lease lease, bool presented = true) =>
        _coordinator.BeginRelease(id, DragSource.DockNative, lease, 1, PhysicalDragReleaseSignal.Release, _ => presented);

    [Fact]
    public void Release_HandsTheBodyAStandingPlanAndClearsTheSessionWhenItCommits()
    {
        var (id, lease) = BeginDrag();

        var result = Release(id, lease);

        Assert.Equal(BeginDragCompletionOutcome.Accepted, result.Outcome);
        Assert.True(result.PhysicalReleaseCommitted);
        Assert.False(lease.IsCaptureActive);
        Assert.Equal(new StandingPlan(id), Assert.Single(_body.DragPlans));
        Assert.Equal(PhysicalDragPhase.SuccessorLoading, _sessions.Phase);
        Assert.Equal(result.Key, _coordinator.ActiveKey);

        _body.Commit(result.Key!.Value);

        Assert.Null(_coordinator.ActiveKey);
        Assert.Null(_sessions.CurrentSession);
    }

    [Fact]
    public void Release_OfAStaleSessionIsRejectedBeforeTheBodyIsAsked()
    {
        var (id, lease) = BeginDrag();

        var result = Release(id + 1, lease);

        Assert.Equal(BeginDragCompletionOutcome.RejectedStaleSession, result.Outcome);
        Assert.False(result.PhysicalReleaseCommitted);
        Assert.Empty(_body.DragPlans);
        Assert.Equal(PhysicalDragPhase.PhysicalDragActive, _sessions.Phase);
    }

    [Fact]
    public void Release_WhosePresentationFailsIsAbortedButStaysCommitted()
    {
        var (id, lease) = BeginDrag();

        var result = Release(id, lease, presented: false);

        Assert.True(result.PhysicalReleaseCommitted);
        Assert.Equal((result.Key!.Value, DragCompletionAbortReason.ReleaseFailed), Assert.Single(_body.DragAborts));
        Assert.Empty(_body.DragPlans);
        Assert.Null(_coordinator.ActiveKey);
        Assert.Null(_sessions.CurrentSession);
    }

    [Fact]
    public void NewDrag_EndsTheReleaseStillWaitingForTheBody()
    {
        var (id, lease) = BeginDrag();
        var key = Release(id, lease).Key!.Value;
        var (nextId, _) = BeginDrag();

        _coordinator.ObservePhysicalDragStarted(_sessions.CurrentSession!.Value);

        Assert.Equal((key, DragCompletionAbortReason.ReDrag), Assert.Single(_body.DragAborts));
        Assert.Null(_coordinator.ActiveKey);
        Assert.Equal(nextId, _sessions.CurrentSession!.Value.DragSessionId);
    }

    [Fact]
    public void StableConvergence_IsAdoptedOnceAndEndsStanding()
    {
        var key = new StableConvergenceKey(3, 1);
        var request = new StableConvergenceRequest(CharacterRendererTarget.Desktop, SettleOrigin.ModelRecovered, 3, key);

        Assert.True(_coordinator.AdoptStableConvergence(request));
        Assert.True(_coordinator.AdoptStableConvergence(request));

        Assert.IsType<StableStandingPlan>(Assert.Single(_body.StablePlans));
        Assert.Equal(key, _coordinator.ActiveStableKey);
        _body.Commit(key);
        Assert.Null(_coordinator.ActiveStableKey);
    }

    [Fact]
    public void StableConvergence_IsRefusedWhileAReleaseOwnsTheWindow()
    {
        var (id, lease) = BeginDrag();
        Release(id, lease);

        var adopted = _coordinator.AdoptStableConvergence(new StableConvergenceRequest(
            CharacterRendererTarget.Desktop, SettleOrigin.MotionSourceActivated, 0, new StableConvergenceKey(0, 1)));

        Assert.False(adopted);
        Assert.Empty(_body.StablePlans);
    }

    [Fact]
    public void Invalidate_AbortsAConvergenceKeyThatWasNeverAdopted()
    {
        var key = new StableConvergenceKey(2, 5);

        _coordinator.Invalidate(key, StableConvergenceAbortReason.Deactivated);

        Assert.Equal((key, StableConvergenceAbortReason.Deactivated), Assert.Single(_body.StableAborts));
    }

    [Fact]
    public void StandingRecovery_AsksTheBodyToStandUnlessAReleaseIsRunning()
    {
        var request = new StableStandingRecoveryRequest(
            CharacterRendererTarget.Desktop,
            new StableStandingRecoverySource(new StableConvergenceKey(1, 1)),
            StableStandingRecoveryReason.Failed);
        var (id, lease) = BeginDrag();
        Release(id, lease);

        Assert.False(_coordinator.AdoptStableStandingRecovery(request));

        _body.Commit(_coordinator.ActiveKey!.Value);
        Assert.True(_coordinator.AdoptStableStandingRecovery(request));
        Assert.Equal(1, _body.StandingRequests);
    }
}
