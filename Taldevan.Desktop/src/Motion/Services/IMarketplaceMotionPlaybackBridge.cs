using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.Motion.Services;

/// <summary>
/// Plays motions whose asset source is the marketplace; local files never go through it.
/// </summary>
internal interface IMarketplaceMotionPlaybackBridge
{
    Task<MotionPlaybackQueueResult> PlayAsync(
        RendererOwnerLease ownerLease,
        MotionPlaybackSnapshot snapshot,
        RendererNormalMotionIssuanceToken? normalMotionIssuanceToken,
        CancellationToken cancellationToken);

    Task<MotionPlaybackQueueResult> PlayPreviewCalibrationAsync(
        RendererPreviewCalibrationIssuanceToken calibrationIssuanceToken,
        MotionPlaybackSnapshot snapshot,
        string playbackId,
        CancellationToken cancellationToken);
}
