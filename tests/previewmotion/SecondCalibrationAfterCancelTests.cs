/*
 * Checks that a second preview calibration can start after the first is canceled and the base has
 * resumed, using the issuance token of the last frame receipt the session accepted. The test
 * subscribes to presented frames and keeps the token of each accepted receipt. It starts and
 * presents the base, then begins and cancels calibration in the editor's order. After restoring
 * normal and readiness, it waits for the resumed playMotion, presents it, and retries with the
 * kept token.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Tests.PreviewMotion;

public sealed class SecondCalibrationAfterCancelTests
{
    [Fact]
    public async Task SecondCalibrationStarts_WithTheIssuanceOfTheFrameShownAfterACancel()
    {
        await using var preview = new PreviewMotionHarness();
        var session = preview.Session;
        // The frame events built below carry the same presentation id, p1.
        Assert.True(session.QueuePreparePreviewPresentation(preview.Lease, "p1"));
        // The editor keeps the issuance of the last frame receipt the session accepts.
        RendererNormalMotionIssuanceToken? shown = null;
        session.PreviewFramePresented += presented =>
        {
            if (session.TryAcceptPreviewFramePresentedReceipt(presented)) shown = presented.Correlation.NormalMotionIssuanceToken;
        };
        // Builds a frame receipt for a motion's playback id and revision, stamped with the
        // session's current endpoint token for the preview target.
        void Present((string Id, string Revision) motion) => session.HandleRendererEventForTesting(CharacterRendererTarget.Preview,
            $$"""{"type":"previewFramePresented","presentationId":"p1","playbackId":"{{motion.Id}}","normalMotionIssuanceRevision":"{{motion.Revision}}","rendererEndpointToken":"{{session.GetRendererEndpointEventTokenForTesting(CharacterRendererTarget.Preview)}}"}""");

        var baseSegment = await preview.StartBaseAsync();
        Present(baseSegment);

        // 接地調整 as the editor starts it, then キャンセル as the editor completes it.
        Assert.True(preview.Orchestrator.TryBeginPreviewCalibrationOverride(shown!.Value, out var calibration));
        Assert.Equal(RendererOwnerMutationOutcome.Applied, session.BeginPreviewCalibration(preview.Lease, preview.Proof, shown.Value));
        preview.Report(baseSegment.Id, "canceled");
        preview.Orchestrator.CompletePreviewCalibrationOverride(calibration, PreviewCalibrationOverrideCompletionReason.Cancel);
        session.RestorePreviewNormalPendingModelContext(preview.Lease);
        session.MarkPreviewReady(preview.Lease, preview.Proof);
        // The third playMotion is the one sent after the cancel; presenting it updates shown to
        // that motion's issuance before the second attempt.
        var resumed = await preview.NextPlayedAsync(3);
        preview.Report(resumed.Id, "playing");
        Present(resumed);

        Assert.True(preview.Orchestrator.TryBeginPreviewCalibrationOverride(shown.Value, out _));
    }
}
