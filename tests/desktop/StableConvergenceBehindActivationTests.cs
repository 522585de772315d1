/*
 * Checks that, after a motion source is activated, the standing successor that the convergence
 * planned ends and frees the preview target for another convergence. A real renderer session,
 * playback stack and a one-file motion catalog are wired to an orchestrator, with a sink that
 * completes every convergence at once. The test then polls until a new convergence can begin.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Tests.Desktop;

public sealed class StableConvergenceBehindActivationTests
{
    private const CharacterRendererTarget Preview = CharacterRendererTarget.Preview;

    /// <summary>The window side: every convergence asked for settles standing at once.</summary>
    internal sealed class StandingSink : IStableConvergenceSink
    {
        public BodyMotionOrchestrator? Body { get; set; }

        /// <summary>
        /// Completes the requested convergence at once with a default standing plan. This needs
        /// `Body` to be set, and the request to carry a key.
        /// </summary>
        public bool RequestConvergence(StableConvergenceRequest request) =>
            Body!.CompleteStableConvergence(request.Target, request.Key!.Value, new StableStandingPlan());

        /// <summary>
        /// Standing recovery is never granted by this sink.
        /// </summary>
        public bool RequestStandingRecovery(StableStandingRecoveryRequest request) => false;
    }

    [Fact]
    public async Task MotionSourceActivation_RunsTheStandingSuccessorItsConvergencePlanned()
    {
        var session = new CharacterRendererSession();
        // Acquires the preview owner lease and completes its activation. The activation below
        // passes the same lease.
        var lease = session.AcquirePreviewOwnerForPage().Lease;
        session.CompleteOwnerActivation(lease);
        var folder = Directory.CreateTempSubdirectory("stable-convergence-").FullName;
        // The file is placed on the catalog path for the standing base waiting state. A single
        // byte is enough to make it exist.
        var motion = Path.Combine(folder, "motions", "standing", "base", "waiting", "m1.vrma");
        Directory.CreateDirectory(Path.GetDirectoryName(motion)!);
        File.WriteAllBytes(motion, [0]);
        var playback = new MotionPlaybackController(new MotionPlaybackService(session), new MotionAssetCatalog(folder));
        playback.SetCharacterMotionSource(Preview, new CharacterMotionSourceView("c1", folder,
            [new MotionAssignmentSpec(MotionStateKey.StandingBaseWaiting.Value, MotionPlaybackRequestKind.Base,
                new MotionAssetRef("catalog", Path: "motions/standing/base/waiting/m1.vrma", MotionId: Guid.NewGuid()))]));
        var sink = new StandingSink();
        // The orchestrator takes the sink, and the sink calls back into the orchestrator. `Body`
        // is therefore set only after both exist.
        await using var orchestrator = new BodyMotionOrchestrator(session, playback,
            new RendererMotionPlayer(session, playback.PlaybackTransport), new SystemMotionWatchdogScheduler(), sink);
        sink.Body = orchestrator;
        var activation = new RendererMotionSourceActivationId(Guid.NewGuid());

        orchestrator.BeginMotionSourceActivation(Preview, activation, RendererMotionSourceActivationKind.MotionMapOnly, lease);
        Assert.True(orchestrator.CompleteMotionSourceActivation(Preview, activation, null));

        // With no page the successor ends at once, which frees the target for the next convergence.
        var generation = orchestrator.GetCommittedGroundingSnapshot(Preview).TargetGeneration;
        StableConvergenceKey? next = null;
        // Polls up to 100 times at 100 ms, about 10 seconds in all, until `BeginStableConvergence`
        // returns a key instead of null.
        for (var i = 0; i < 100 && next is null; i++, await Task.Delay(100))
        {
            next = orchestrator.BeginStableConvergence(Preview, generation, SettleOrigin.ExternalProgrammaticMove);
        }

        Assert.NotNull(next);
    }
}
