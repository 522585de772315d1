/*
 * Checks the physical drag session coordinator on its own: beginning a drag, the two-step release
 * where prepare returns an authorization that commit consumes, which release signals count as
 * stale, and the native begin result. A local Lease hides the shared one so tests can count
 * releases and see whether a release found the capture active. A mismatched endpoint generation,
 * or a capture-loss signal while the capture is held, is treated as stale. A committed
 * authorization cannot be committed again.
 */
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Tests.WindowOrchestration;

public sealed class PhysicalDragTests
{
    /// <summary>
    /// Unlike the shared Lease, counts releases and returns false once the capture is already gone.
    /// </summary>
    private sealed class Lease : IPhysicalDragCaptureLease
    {
        public bool IsCaptureActive { get; set; } = true;
        public int Releases { get; private set; }

        public bool TryReleaseCapture()
        {
            Releases++;
            var wasActive = IsCaptureActive;
            IsCaptureActive = false;
            // Reports whether there was anything to release, so a second call returns false.
            return wasActive;
        }
    }

    [Fact]
    public void DockDrag_ReleaseIsPreparedCommittedOnceAndFreesTheCapture()
    {
        var coordinator = new PhysicalDragSessionCoordinator();
        var lease = new Lease();
        var start = coordinator.Begin(DragSource.DockNative, lease, endpointLifecycleGeneration: 2);

        Assert.Equal(PhysicalDragPhase.PhysicalDragActive, coordinator.Phase);
        Assert.Null(start.DisplacedSession);

        // Same id, source, lease and generation as the begin, with a plain release signal.
        var prepared = coordinator.PrepareRelease(
            start.Session.DragSessionId, DragSource.DockNative, lease, 2, PhysicalDragReleaseSignal.Release);
        Assert.Equal(PhysicalDragReleaseOutcome.Accepted, prepared.Outcome);

        Assert.Equal(PhysicalDragReleaseOutcome.Accepted, coordinator.CommitRelease(prepared.Authorization!.Value));
        // After the commit the phase is ReleasePreparing, and the capture has been freed exactly
        // once.
        Assert.Equal(PhysicalDragPhase.ReleasePreparing, coordinator.Phase);
        Assert.Equal(1, lease.Releases);
        // A second commit of the same authorization is rejected as a duplicate.
        Assert.Equal(
            PhysicalDragReleaseOutcome.RejectedDuplicateReleaseNoOp,
            coordinator.CommitRelease(prepared.Authorization!.Value));
    }

    [Fact]
    public void Begin_RefusesAnInactiveCaptureAndReleasesADisplacedOne()
    {
        var coordinator = new PhysicalDragSessionCoordinator();
        // A lease whose capture is already inactive cannot start a drag.
        Assert.ThrowsAny<InvalidOperationException>(
            () => coordinator.Begin(DragSource.DockNative, new Lease { IsCaptureActive = false }, 0));

        var first = new Lease();
        var firstStart = coordinator.Begin(DragSource.RendererDom, first, 0);
        // The second begin displaces the first drag, reports it with its phase, and frees its
        // capture at once, leaving no cleanup pending.
        var second = coordinator.Begin(DragSource.DockNative, new Lease(), 0);

        Assert.Equal(firstStart.Session, second.DisplacedSession);
        Assert.Equal(PhysicalDragPhase.PhysicalDragActive, second.DisplacedPhase);
        Assert.Equal(1, first.Releases);
        Assert.False(coordinator.HasPendingCaptureCleanup);
    }

    [Fact]
    public void PrepareRelease_RejectsStaleAndInactiveCaptures()
    {
        var coordinator = new PhysicalDragSessionCoordinator();
        var lease = new Lease();
        var id = coordinator.Begin(DragSource.DockNative, lease, 1).Session.DragSessionId;

        // A capture-loss signal while the capture is still held, and another endpoint generation,
        // both describe a drag that is not this one.
        Assert.Equal(
            PhysicalDragReleaseOutcome.RejectedStaleSession,
            coordinator.PrepareRelease(id, DragSource.DockNative, lease, 1, PhysicalDragReleaseSignal.NativeCaptureLost).Outcome);
        Assert.Equal(
            PhysicalDragReleaseOutcome.RejectedStaleSession,
            coordinator.PrepareRelease(id, DragSource.DockNative, lease, 2, PhysicalDragReleaseSignal.Release).Outcome);

        // With the capture gone, a release signal is reported as an inactive capture rather than a
        // stale session.
        lease.IsCaptureActive = false;
        Assert.Equal(
            PhysicalDragReleaseOutcome.RejectedCaptureInactive,
            coordinator.PrepareRelease(id, DragSource.DockNative, lease, 1, PhysicalDragReleaseSignal.Release).Outcome);
    }

    [Fact]
    public void NativeBegin_CommittedButNotAcceptedIsSuperseded()
    {
        // Session id 3, built directly rather than through the coordinator.
        var session = new PhysicalDragSession(3, DragSource.DockNative, new Lease(), 0);

        // Committed but not accepted maps to SupersededAfterCommit and keeps the session id.
        var result = NativePhysicalDragBeginResult.Committed(session, accepted: false);

        Assert.Equal(NativePhysicalDragBeginOutcome.SupersededAfterCommit, result.Outcome);
        Assert.Equal(3, result.DragSessionId);
        Assert.False(result.Accepted);
    }
}
