/*
 * Covers the docking rules one at a time. It checks which settle origins the posture-docking
 * controller ignores, when a stable-convergence request must carry a key, and how the desktop
 * relay holds requests until a handler attaches. It also checks how the clip plan keeps a window
 * on its owner screen, how the overlay capability publishes changes, and when the input gate lets
 * clicks through. Each test builds its own inputs and shares no state with the others.
 */
using Avalonia;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Views;

namespace Taldevan.Tests.WindowOrchestration;

public sealed class DockingRulesTests
{
    /// <summary>
    /// A window at (100, 100), 400x600, on one screen at scaling 1, with no sit surfaces and no
    /// drag in progress. Each call returns a new snapshot.
    /// </summary>
    private static CharacterPostureDockingSnapshot FreeSnapshot() =>
        new(
            new GroundingOperationCorrelation(
                new RendererOwnerLease(CharacterRendererTarget.Desktop, new RendererOwnerLeaseGeneration(1)),
                new RendererEndpointLifecycleStamp(new EndpointLifecycleGeneration(0), new RendererNavigationVersion(0)),
                targetGeneration: 1),
            new DockingWindowGeometrySnapshot(new PixelPoint(100, 100), new PixelSize(400, 600), "screen-1", 1, 1),
            Array.Empty<ProjectableSitSurfaceSnapshot>(),
            new PhysicalDragStateSnapshot(new PhysicalDragStateStamp(1), PhysicalDragPhase.Inactive, null));

    [Fact]
    public void PostureDocking_IgnoresTheAppsOwnMovesAndSettlesExternalOnes()
    {
        // With the unavailable projection port, the controller has no stage to project onto.
        var controller = new CharacterPostureDockingController(UnavailableGroundingStageProjectionPort.Instance);

        // InternalClamp is a move the app made itself, so the controller ignores it.
        var internalMove = controller.BeginSettle(SettleOrigin.InternalClamp, FreeSnapshot());
        var screensChanged = controller.BeginSettle(SettleOrigin.ScreensChanged, FreeSnapshot());

        Assert.Equal(CharacterPostureDockingTransitionOutcome.IgnoredInternalOrigin, internalMove.Outcome);
        Assert.NotEqual(CharacterPostureDockingTransitionOutcome.IgnoredInternalOrigin, screensChanged.Outcome);
        // A revision of 1 after two calls shows that the ignored internal settle was not counted.
        Assert.Equal(1, controller.SettleRevision);
    }

    [Fact]
    public void StableConvergenceRequest_ExternalOriginsCarryAKeyAndInternalOnesNone()
    {
        // The key is built from (4, 1). The requests below also pass 4 as their generation.
        var key = new StableConvergenceKey(4, 1);

        Assert.True(SettleOrigin.ModelRecovered.IsExternal());
        Assert.False(SettleOrigin.InternalSurfaceFollow.IsExternal());
        _ = new StableConvergenceRequest(CharacterRendererTarget.Desktop, SettleOrigin.MotionSourceActivated, 4, key);
        // The constructor rejects a key paired with an internal origin, and a missing key paired
        // with an external one.
        Assert.Throws<ArgumentException>(
            () => new StableConvergenceRequest(CharacterRendererTarget.Desktop, SettleOrigin.InternalRollback, 4, key));
        Assert.Throws<ArgumentException>(
            () => new StableConvergenceRequest(CharacterRendererTarget.Desktop, SettleOrigin.ModelRecovered, 4, null));
    }

    [Fact]
    public void ConvergenceRelay_KeepsDesktopRequestsForALaterOwnerAndRefusesOtherTargets()
    {
        var relay = new DesktopStableConvergenceRelay();
        var key = new StableConvergenceKey(2, 1);
        var request = new StableConvergenceRequest(CharacterRendererTarget.Desktop, SettleOrigin.ModelRecovered, 2, key);

        // A request for the Preview target is refused outright.
        Assert.False(relay.RequestConvergence(
            new StableConvergenceRequest(CharacterRendererTarget.Preview, SettleOrigin.ModelRecovered, 2, key)));
        // No handler is attached yet, but the desktop request is still accepted and kept.
        Assert.True(relay.RequestConvergence(request));

        var delivered = new List<StableConvergenceRequest>();
        // Attach hands the kept request to the new handler before it returns. The attachment is
        // disposed when the test ends.
        using var attachment = relay.Attach(r =>
        {
            delivered.Add(r);
            return true;
        });

        // Exactly the one desktop request arrives. The refused Preview request was never stored.
        Assert.Equal(new[] { request }, delivered);
    }

    [Fact]
    public void ClipPlan_KeepsTheHostOnScreenAndShiftsTheContentBack()
    {
        // The owner is a single 1920x1080 screen.
        var owner = new PixelRect(0, 0, 1920, 1080);

        // A 400x400 frame at X -100 sticks 100 px off the left edge. The host moves to X 0, and
        // the content is offset by -100 so it stays where it was drawn.
        Assert.True(MotionCalibratedWindowClipPlan.TryCreate(
            new PixelRect(-100, 600, 400, 400), owner, 1000, 400, out var plan, out var failure));
        Assert.Equal(MotionCalibratedWindowClipPlanFailure.None, failure);
        Assert.Equal(new PixelRect(0, 600, 400, 400), plan.CanonicalHostFrame);
        Assert.Equal(new PixelPoint(-100, 0), plan.ContentOffset);
        // Visible content starts 100 px in and is 300 px wide. The part left of the screen edge is
        // clipped away.
        Assert.Equal(new PixelRect(100, 0, 300, 400), plan.VisibleContentRect);

        // A 2000-px-wide frame cannot fit in a 1920-px owner.
        Assert.False(MotionCalibratedWindowClipPlan.TryCreate(
            new PixelRect(0, 0, 2000, 400), owner, 400, 400, out _, out failure));
        Assert.Equal(MotionCalibratedWindowClipPlanFailure.RenderSurfaceLargerThanOwner, failure);
        // Keeping an on-screen frame but changing the third argument from 1000 to 900 is reported
        // as a contact mismatch.
        Assert.False(MotionCalibratedWindowClipPlan.TryCreate(
            new PixelRect(0, 600, 400, 400), owner, 900, 400, out _, out failure));
        Assert.Equal(MotionCalibratedWindowClipPlanFailure.ContactInvariantMismatch, failure);
    }

    [Fact]
    public void DockOverlayCapability_PublishesOnlyChangesWithARisingRevision()
    {
        var state = new DockOverlayCapabilityState();
        var seen = new List<long>();
        state.Changed += snapshot => seen.Add(snapshot.Revision);

        // Publishing false first returns false and raises no event, so the initial state already
        // counts as not eligible.
        Assert.False(state.Publish(false));
        Assert.True(state.Publish(true));
        // Repeating the current value is a no-op: it returns false and raises no event.
        Assert.False(state.Publish(true));
        Assert.True(state.Publish(false));

        // Two real changes produce two events, the second with the larger revision.
        Assert.Equal(2, seen.Count);
        Assert.True(seen[1] > seen[0]);
        Assert.False(state.CaptureSnapshot().IsEligible);
    }

    [Fact]
    public void InputTransparency_ClicksPassThroughUnlessArmedHitOrCaptured()
    {
        var gate = new CharacterInputTransparencyGate();
        // With no mode, hit or capture set, clicks pass through by default.
        Assert.True(gate.ShouldIgnoreMouseEvents);

        gate.SetPointerHit(true);
        Assert.False(gate.ShouldIgnoreMouseEvents);
        // The reset clears both the hit and the capture, so clicks pass through again.
        gate.SetPointerCaptureActive(true);
        gate.ResetPointerInteraction();
        Assert.True(gate.ShouldIgnoreMouseEvents);

        // MoveArmed keeps the window taking clicks even across a reset, which clears only pointer
        // state.
        gate.SetInteractionMode(WindowInteractionMode.MoveArmed);
        Assert.False(gate.ShouldIgnoreMouseEvents);
        gate.ResetPointerInteraction();
        Assert.False(gate.ShouldIgnoreMouseEvents);
    }
}
