/*
 * Tests the release transaction with no docking at all: the docking controller, projection port
 * and runtime are the unavailable singletons. Each test begins a dock drag, releases it through
 * the coordinator, and checks what the shared body was handed, the session coordinator's phase,
 * and which key the transaction holds. Stable convergences and standing recovery are covered too.
 * The tests show both being refused while a release still waits on the body.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Tests.WindowOrchestration;

public sealed class DragReleaseTransactionTests
{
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
            new ManualTimeouts(),
            new InlineDispatcher(),
            CharacterRendererTarget.Desktop,
            null);
    }

    /// <summary>
    /// Each call begins a new dock drag at endpoint generation 1. A second call displaces the
    /// current drag.
    /// </summary>
    private (long Id, Lease Lease) BeginDrag()
    {
        var lease = new Lease();
        return (_sessions.Begin(DragSource.DockNative, lease, 1).Session.DragSessionId, lease);
    }

    /// <summary>
    /// The presentation callback returns presented, so a test can make presentation fail.
    /// </summary>
    private DragReleaseTransactionStartResult Release(long id, Lease lease, bool presented = true) =>
        _coordinator.BeginRelease(id, DragSource.DockNative, lease, 1, PhysicalDragReleaseSignal.Release, _ => presented);

    [Fact]
    public void Release_HandsTheBodyAStandingPlanAndClearsTheSessionWhenItCommits()
    {
        var (id, lease) = BeginDrag();

        var result = Release(id, lease);

        Assert.Equal(BeginDragCompletionOutcome.Accepted, result.Outcome);
        // The capture is freed and the session waits for its successor before the body commits.
        Assert.True(result.PhysicalReleaseCommitted);
        Assert.False(lease.IsCaptureActive);
        Assert.Equal(new StandingPlan(id), Assert.Single(_body.DragPlans));
        Assert.Equal(PhysicalDragPhase.SuccessorLoading, _sessions.Phase);
        Assert.Equal(result.Key, _coordinator.ActiveKey);

        // Committing clears both the transaction key and the session.
        _body.Commit(result.Key!.Value);

        Assert.Null(_coordinator.ActiveKey);
        Assert.Null(_sessions.CurrentSession);
    }

    [Fact]
    public void Release_OfAStaleSessionIsRejectedBeforeTheBodyIsAsked()
    {
        var (id, lease) = BeginDrag();

        // An id one past the current session is stale, so nothing is committed and the drag stays
        // active.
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

        // Presentation fails after the physical release is committed, so the body gets a
        // ReleaseFailed abort and no plan.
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
        // Begins the next drag while the first release is still waiting on the body.
        var (nextId, _) = BeginDrag();

        // Reporting the new drag to the coordinator aborts the waiting release with ReDrag.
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
        // Adopting the same request again still returns true but gives the body no second plan.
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

        // Refused because the release still holds its key.
        var adopted = _coordinator.AdoptStableConvergence(new StableConvergenceRequest(
            CharacterRendererTarget.Desktop, SettleOrigin.MotionSourceActivated, 0, new StableConvergenceKey(0, 1)));

        Assert.False(adopted);
        Assert.Empty(_body.StablePlans);
    }

    [Fact]
    public void Invalidate_AbortsAConvergenceKeyThatWasNeverAdopted()
    {
        var key = new StableConvergenceKey(2, 5);

        // The key was never adopted, yet invalidating it still reports the abort to the body.
        _coordinator.Invalidate(key, StableConvergenceAbortReason.Deactivated);

        Assert.Equal((key, StableConvergenceAbortReason.Deactivated), Assert.Single(_body.StableAborts));
    }

    [Fact]
    public void StandingRecovery_AsksTheBodyToStandUnlessAReleaseIsRunning()
    {
        // A recovery request taken from convergence key (1, 1), with reason Failed.
        var request = new StableStandingRecoveryRequest(
            CharacterRendererTarget.Desktop,
            new StableStandingRecoverySource(new StableConvergenceKey(1, 1)),
            StableStandingRecoveryReason.Failed);
        var (id, lease) = BeginDrag();
        Release(id, lease);

        // Refused while the release waits on the body.
        Assert.False(_coordinator.AdoptStableStandingRecovery(request));

        // The commit ends the release. After that, recovery is adopted and the body gets exactly
        // one standing request.
        _body.Commit(_coordinator.ActiveKey!.Value);
        Assert.True(_coordinator.AdoptStableStandingRecovery(request));
        Assert.Equal(1, _body.StandingRequests);
    }
}
