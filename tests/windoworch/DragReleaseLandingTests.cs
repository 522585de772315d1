/*
 * Drives the whole drag-release landing path against a fake stage whose window bottom sits at Y
 * 1020, just below a work-area floor at Y 1000. The coordinator is wired to the shared body,
 * manual timeouts and inline dispatch. A release only queues a grounding projection on the stage.
 * When the test shows that projection, the coordinator snaps the window and hands the body a
 * landing plan, and when the body commits, the docking controller seats the character. If the
 * timeout fires first the body gets a standing plan and the window stays put. With auto-grounding
 * off, no projection is queued at all.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Tests.WindowOrchestration;

public sealed class DragReleaseLandingTests
{
    /// <summary>
    /// One window on one screen above a work-area floor at Y 1000; the renderer's projections are
    /// delivered by the test.
    /// </summary>
    private sealed class Stage : IDragReleaseDockingRuntime, IGroundingStageProjectionPort, IGroundingStageProjectionObservationSource
    {
        /// <summary>
        /// One fixed correlation, reused for both correlation slots of every snapshot.
        /// </summary>
        private static readonly GroundingOperationCorrelation Correlation = new(
            new RendererOwnerLease(CharacterRendererTarget.Desktop, new RendererOwnerLeaseGeneration(1)),
            new RendererEndpointLifecycleStamp(new EndpointLifecycleGeneration(0), new RendererNavigationVersion(0)),
            targetGeneration: 1);

        /// <summary>
        /// The only sit surface: a work-area floor at Y 1000 on screen "s", front-most at index 0.
        /// </summary>
        private static readonly ProjectableSitSurfaceSnapshot Floor = new(
            new DockingSitSurfaceCandidate(
                new SitSurfaceSnapshot(new SurfaceIdentity.WorkArea("s", 1), 1, "s", 1000, 0, 1920),
                orderingRevision: 1,
                frontToBackIndex: 0),
            rawInsetPhysical: 0);

        /// <summary>
        /// Starts at (100, 420), 400x600, so its bottom edge is at Y 1020. The pose revision starts
        /// at 1 and rises with each applied snap.
        /// </summary>
        public DockingWindowGeometrySnapshot Window { get; private set; } =
            new(new PixelPoint(100, 420), new PixelSize(400, 600), "s", 1, 1);

        /// <summary>
        /// Projection revision 1, with inset 30, is on display before any release.
        /// </summary>
        public StageGroundingProjection Displayed { get; private set; } = Projection(1, 30);

        public GroundingStageProjectionRequest? Queued { get; private set; }

        public event Action<SettleOrigin>? WindowPositionChanged;
        public event Action<GroundingStageProjectionObservation>? ProjectionObserved;

        private static StageGroundingProjection Projection(long revision, double inset) =>
            new(new StageProjectionIdentity(revision, 1, "s", 1), 600, inset);

        public bool TryCaptureSnapshot(
            PhysicalDragStateSnapshot physicalDragState,
            [NotNullWhen(true)] out CharacterPostureDockingSnapshot? snapshot)
        {
            snapshot = new CharacterPostureDockingSnapshot(
                Correlation, Window, [Floor], physicalDragState, Displayed, Correlation);
            return true;
        }

        /// <summary>
        /// Stores the request without showing it and returns the revision it will get: one past the
        /// displayed one.
        /// </summary>
        public long? QueueProjection(GroundingStageProjectionRequest request)
        {
            Queued = request;
            return Displayed.Identity.ProjectionRevision + 1;
        }

        /// <summary>
        /// The renderer shows the queued projection and reports it.
        /// </summary>
        public void ShowQueuedProjection()
        {
            // Must follow QueueProjection, since Queued is dereferenced unchecked. The shown
            // projection takes the queued floor inset and the revision QueueProjection promised.
            var revision = Displayed.Identity.ProjectionRevision + 1;
            Displayed = Projection(revision, Queued!.FloorInsetCssPx);
            ProjectionObserved?.Invoke(new GroundingStageProjectionObservation(Queued, revision, Displayed));
        }

        /// <summary>
        /// Moves the window to the authorized position, raises its pose revision and fires the move
        /// event with the given origin. The receipt returned holds the previous revision and the
        /// new geometry.
        /// </summary>
        public ProvisionalSnapApplyResult TryApplyProvisionalSnap(ProvisionalSnapAuthorization authorization, SettleOrigin origin)
        {
            var source = Window;
            Window = new DockingWindowGeometrySnapshot(
                authorization.TargetPosition, source.PhysicalSize, source.ScreenIdentity, source.Scaling, source.WindowPoseRevision + 1);
            WindowPositionChanged?.Invoke(origin);
            return ProvisionalSnapApplyResult.Applied(
                new ProvisionalSnapApplyReceipt(authorization.OperationKey, source.WindowPoseRevision, Window));
        }

        /// <summary>
        /// Rollback always fails on this stage.
        /// </summary>
        public bool TryRollbackProvisionalSnap(
            ProvisionalSnapAuthorization authorization, ProvisionalSnapApplyReceipt receipt, SettleOrigin origin) => false;
    }

    private readonly Stage _stage = new();
    private readonly Body _body = new();
    private readonly ManualTimeouts _timeouts = new();
    private readonly PhysicalDragSessionCoordinator _sessions = new();
    private readonly CharacterPostureDockingController _docking;
    private readonly DragReleaseTransactionCoordinator _coordinator;

    public DragReleaseLandingTests()
    {
        // One stage object serves as the controller's projection port, the projection observation
        // source and the docking runtime.
        _docking = new CharacterPostureDockingController(_stage);
        _coordinator = new DragReleaseTransactionCoordinator(
            _sessions, _body, _docking, _stage, _stage, new LandingAttemptKeyIssuer(), _timeouts,
            new InlineDispatcher(), CharacterRendererTarget.Desktop, null);
    }

    private DragCompletionKey Release()
    {
        var lease = new Lease();
        // Begins a dock drag at endpoint generation 1 and releases it at once. The presentation
        // callback always succeeds.
        var id = _sessions.Begin(DragSource.DockNative, lease, 1).Session.DragSessionId;
        return _coordinator.BeginRelease(id, DragSource.DockNative, lease, 1, PhysicalDragReleaseSignal.Release, _ => true).Key!.Value;
    }

    [Fact]
    public void Release_NearASurfaceSnapsOntoItLandsAndSeatsWhenTheBodyCommits()
    {
        var key = Release();
        // The release asked for a projection but has handed the body nothing yet, because landing
        // waits on that projection.
        Assert.NotNull(_stage.Queued);
        Assert.Empty(_body.DragPlans);

        // Showing the projection drives the rest of the landing synchronously through the inline
        // dispatcher.
        _stage.ShowQueuedProjection();

        var landing = Assert.IsType<LandingPlan>(Assert.Single(_body.DragPlans));
        // The snap moves the window from Y 420 to 400, which puts its bottom edge (400 + 600) on
        // the floor at Y 1000.
        Assert.Equal(new PixelPoint(100, 400), landing.SnapWindowPosition);
        Assert.Equal(new PixelPoint(100, 400), _stage.Window.Position);
        Assert.Equal(PhysicalDragPhase.SuccessorLoading, _sessions.Phase);

        // The body's commit is what seats the character and ends the transaction.
        _body.Commit(key);

        Assert.IsType<SeatedPostureDockingState>(_docking.State);
        Assert.Null(_coordinator.ActiveKey);
    }

    [Fact]
    public void Release_WhoseProjectionNeverComesStandsWhereItIs()
    {
        Release();

        // Firing the timeout before any projection is shown gives up on landing.
        _timeouts.Pending!();

        // The plan carries session id 1, the first one this fresh coordinator issued. The window
        // keeps Y 420.
        Assert.Equal(new StandingPlan(1), Assert.Single(_body.DragPlans));
        Assert.Equal(new PixelPoint(100, 420), _stage.Window.Position);
    }

    [Fact]
    public void Release_WithAutoGroundingOffAsksForNoProjection()
    {
        // Switched off before the release, so the body is handed a standing plan at once.
        _coordinator.SetAutoGroundingEnabled(false);

        Release();

        Assert.Null(_stage.Queued);
        Assert.IsType<StandingPlan>(Assert.Single(_body.DragPlans));
    }
}
