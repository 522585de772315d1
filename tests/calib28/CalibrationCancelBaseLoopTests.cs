using System.Text.Json;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Tests.Desktop2;

namespace Taldevan.Tests.Calib28;

public sealed class CalibrationCancelBaseLoopTests
{
    private const CharacterRendererTarget Preview = CharacterRendererTarget.Preview;

    [Fact]
    public async Task BasePlaysAgain_AfterACalibrationOverrideIsCancelled()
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
        var played = new List<string>();
        session.SetRendererDispatchForTesting(Preview, json =>
        {
            using var command = JsonDocument.Parse(json);
            if (command.RootElement.GetProperty("type").GetString() == "playMotion")
            {
                lock (played) played.Add(command.RootElement.GetProperty("playbackId").GetString()!);
            }
            return Task.FromResult(true);
        });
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
        async Task<string> NextPlayedAsync(int count)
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
        Report(await NextPlayedAsync(1), "playing");
        Report(played[0], "completed");
        var baseSegment = await NextPlayedAsync(2);
        Report(baseSegment, "playing");
        Assert.True(session.TryCaptureNormalMotionIssuance(lease, out var issuance));

        // The editor's 接地調整 hands the preview over to calibration, then キャンセル restores it.
        Assert.True(orchestrator.TryBeginPreviewCalibrationOverride(issuance, out var token));
        Assert.True(session.QueueCancelMotionPlayback(lease));
        Report(baseSegment, "canceled");
        Assert.Equal(PreviewCalibrationOverrideCompletionOutcome.CompletedWithoutRecovery,
            orchestrator.CompletePreviewCalibrationOverride(token, PreviewCalibrationOverrideCompletionReason.Cancel));
        session.RestorePreviewNormalPendingModelContext(lease);
        session.MarkPreviewReady(lease, proof);

        Report(await NextPlayedAsync(3), "playing");
        Assert.True(session.TryCaptureNormalMotionIssuance(lease, out var restored));
        Assert.True(orchestrator.TryBeginPreviewCalibrationOverride(restored, out _));
    }
}
