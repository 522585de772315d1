using System.Text.Json;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Tests.Desktop2;

namespace Taldevan.Tests.Calib28;

public sealed class SecondCalibrationAfterCancelTests
{
    private const CharacterRendererTarget Preview = CharacterRendererTarget.Preview;

    [Fact]
    public async Task SecondCalibrationStarts_WithTheIssuanceOfTheFrameShownAfterACancel()
    {
        var session = new CharacterRendererSession();
        session.SetAssetServerBaseUriForTesting(new Uri("http://127.0.0.1:1/"));
        var lease = session.AcquirePreviewOwnerForPage().Lease;
        session.CompleteOwnerActivation(lease);
        var endpoint = session.GetEndpointLifecycleForTesting(Preview).Generation;
        var identity = new ModelIntentIdentity("c1", new VrmIdentity(null, "/aoi.vrm"), 1);
        var proof = new RendererResidentContextProof(lease.Generation.Value, endpoint.Value, identity, 0, 0);
        session.RegisterPreviewResidentContextExpectation(lease, endpoint, identity);
        session.RestorePreviewNormal(lease, proof);
        Assert.True(session.QueuePreparePreviewPresentation(lease, "p1"));
        var played = new List<(string Id, string Revision)>();
        session.SetRendererDispatchForTesting(Preview, json =>
        {
            using var command = JsonDocument.Parse(json);
            var root = command.RootElement;
            if (root.GetProperty("type").GetString() == "playMotion")
            {
                lock (played) played.Add((root.GetProperty("playbackId").GetString()!,
                    root.GetProperty("normalMotionIssuanceRevision").GetString()!));
            }
            return Task.FromResult(true);
        });
        // The editor keeps the issuance of the last frame receipt the session accepts.
        RendererNormalMotionIssuanceToken? shown = null;
        session.PreviewFramePresented += presented =>
        {
            if (session.TryAcceptPreviewFramePresentedReceipt(presented)) shown = presented.Correlation.NormalMotionIssuanceToken;
        };
        var folder = Directory.CreateTempSubdirectory("calib28-").FullName;
        var motion = Path.Combine(folder, "motions", "standing", "base", "waiting", "m1.vrma");
        Directory.CreateDirectory(Path.GetDirectoryName(motion)!);
        File.WriteAllBytes(motion, [0]);
        var assignment = new MotionAssignmentSpec(MotionStateKey.StandingBaseWaiting.Value, MotionPlaybackRequestKind.Base,
            new MotionAssetRef("catalog", Path: "motions/standing/base/waiting/m1.vrma", MotionId: Guid.NewGuid()));
        var playback = new MotionPlaybackController(new MotionPlaybackService(session), new MotionAssetCatalog(folder));
        playback.SetCharacterMotionSource(Preview, new CharacterMotionSourceView("c1", folder, [assignment]));
        var sink = new StableConvergenceBehindActivationTests.StandingSink();
        await using var orchestrator = new BodyMotionOrchestrator(session, playback,
            new RendererMotionPlayer(session, playback.PlaybackTransport), new SystemMotionWatchdogScheduler(), sink);
        sink.Body = orchestrator;
        void Report(string playbackId, string state) => session.HandleRendererEventForTesting(Preview,
            $$"""{"type":"motionPlaybackState","requestId":"{{playbackId}}","state":"{{state}}"}""");
        void Present((string Id, string Revision) motion) => session.HandleRendererEventForTesting(Preview,
            $$"""{"type":"previewFramePresented","presentationId":"p1","playbackId":"{{motion.Id}}","normalMotionIssuanceRevision":"{{motion.Revision}}","rendererEndpointToken":"{{session.GetRendererEndpointEventTokenForTesting(Preview)}}"}""");
        async Task<(string Id, string Revision)> NextPlayedAsync(int count)
        {
            for (var i = 0; i < 100; i++, await Task.Delay(50))
            {
                await session.FlushPendingCommandsForTestingAsync(Preview);
                lock (played) if (played.Count >= count) return played[count - 1];
            }
            throw new TimeoutException("no motion was played");
        }

        var activation = new RendererMotionSourceActivationId(Guid.NewGuid());
        orchestrator.BeginMotionSourceActivation(Preview, activation, RendererMotionSourceActivationKind.MotionMapOnly, lease);
        orchestrator.CompleteMotionSourceActivation(Preview, activation, null);
        Report((await NextPlayedAsync(1)).Id, "playing");
        Report(played[0].Id, "completed");
        var baseSegment = await NextPlayedAsync(2);
        Report(baseSegment.Id, "playing");
        Present(baseSegment);

        // 接地調整 as the editor starts it, then キャンセル as the editor completes it.
        Assert.True(orchestrator.TryBeginPreviewCalibrationOverride(shown!.Value, out var calibration));
        Assert.Equal(RendererOwnerMutationOutcome.Applied, session.BeginPreviewCalibration(lease, proof, shown.Value));
        Report(baseSegment.Id, "canceled");
        orchestrator.CompletePreviewCalibrationOverride(calibration, PreviewCalibrationOverrideCompletionReason.Cancel);
        session.RestorePreviewNormalPendingModelContext(lease);
        session.MarkPreviewReady(lease, proof);
        var resumed = await NextPlayedAsync(3);
        Report(resumed.Id, "playing");
        Present(resumed);

        Assert.True(orchestrator.TryBeginPreviewCalibrationOverride(shown.Value, out _));
    }
}
