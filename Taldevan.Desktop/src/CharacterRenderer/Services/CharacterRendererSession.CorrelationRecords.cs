/*
 * Private value records that tie stage projections and wizard-overlay and renderer-endpoint events
 * to the owner lease and endpoint lifecycle stamp in force when they were created. Event tokens
 * are random GUID strings, and record equality compares every field.
 */
using System;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

public sealed partial class CharacterRendererSession : IAsyncDisposable, IRendererModelContextTransport
{
    private sealed partial record StageGroundingState
    {
        /// <summary>
        /// Lets the grounding state be unpacked positionally, e.g. var (anchor, inset, showGuide) =
        /// state.
        /// </summary>
        public void Deconstruct(out StageGroundingAnchor Anchor, out double FloorInsetPx, out bool ShowGuide)
        {
            Anchor = this.Anchor;
            FloorInsetPx = this.FloorInsetPx;
            ShowGuide = this.ShowGuide;
        }
    }

    /// <summary>
    /// Records the target, lease, endpoint stamp and revision a projection is computed for; two
    /// requests are equal only when all five values match.
    /// </summary>
    private sealed record StageProjectionRequest(
        CharacterRendererTarget Target,
        RendererOwnerLease OwnerLease,
        RendererEndpointLifecycleStamp Endpoint,
        long ProjectionRevision,
        StageGroundingProjectionContext? ProjectionContext);

    /// <summary>
    /// Pairs a computed projection with the request it was produced from.
    /// </summary>
    private sealed record CurrentStageProjection(
        StageProjectionRequest Request,
        StageGroundingProjection Projection);

    private readonly record struct WizardOverlayEventToken(string Value)
    {
        /// <summary>
        /// Each call makes a new token from a fresh GUID in "N" format: 32 hex digits without
        /// hyphens.
        /// </summary>
        public static WizardOverlayEventToken Create()
            => new(Guid.NewGuid().ToString("N"));
    }

    private readonly record struct WizardOverlayEventCorrelation(
        WizardOverlayEventToken Token,
        RendererOwnerLease OwnerLease,
        RendererEndpointLifecycleStamp Endpoint);

    private readonly record struct RendererEndpointEventToken(string Value)
    {
        /// <summary>
        /// Same scheme as the overlay token, kept as a separate type so the two kinds of token
        /// cannot be mixed up.
        /// </summary>
        public static RendererEndpointEventToken Create()
            => new(Guid.NewGuid().ToString("N"));
    }

    private readonly record struct RendererEndpointEventCorrelation(
        RendererEndpointEventToken Token,
        RendererOwnerLease OwnerLease,
        RendererEndpointLifecycleStamp Endpoint);

    private readonly partial record struct RendererDomDragCorrelation(
        RendererEndpointEventToken Token,
        RendererOwnerLease OwnerLease,
        RendererEndpointLifecycleStamp Endpoint,
        long DragSessionId);
}
