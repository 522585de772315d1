/*
 * Checks that preview calibration can begin after the editor's play button has replaced the base
 * loop with a previewed motion and that preview has ended. The test starts the base through the
 * harness and captures the current issuance. It queues the previewed motion, reports the
 * renderer's state changes in order and waits for the fourth playMotion. Then it asks the
 * orchestrator to begin calibration with the captured issuance.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Tests.PreviewMotion;

public sealed class MotionPreviewBaseLoopTests
{
    [Fact]
    public async Task CalibrationStarts_AfterAMotionPreviewThatReplacedTheBaseHasEnded()
    {
        await using var preview = new PreviewMotionHarness();
        var baseSegment = await preview.StartBaseAsync();
        Assert.True(preview.Session.TryCaptureNormalMotionIssuance(preview.Lease, out var issuance));

        // The editor's ▷ plays the motion beside the orchestrator; the renderer replaces the base with it.
        var prepared = preview.Assignment with { Asset = new MotionAssetRef("character", Path: preview.MotionPath) };
        // The assignment is copied with a "character" asset holding the file's full path; Queued
        // must be true for a third playMotion to be dispatched.
        Assert.True((await preview.Playback.PlayAssignmentAsync(preview.Lease, prepared, issuance, CancellationToken.None)).Queued);
        var previewed = await preview.NextPlayedAsync(3);
        // Reports follow the renderer's order: the base is canceled when the preview replaces it,
        // the preview plays and completes, and the next playMotion after it is reported playing
        // before calibration is tried.
        preview.Report(baseSegment.Id, "canceled");
        preview.Report(previewed.Id, "playing");
        preview.Report(previewed.Id, "completed");
        preview.Report((await preview.NextPlayedAsync(4)).Id, "playing");

        Assert.True(preview.Orchestrator.TryBeginPreviewCalibrationOverride(issuance, out _));
    }
}
