using Taldevan.Desktop.Features.CharacterRenderer.Models;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

/// <summary>
/// Names the lifecycle generation for managed renderer work.
/// </summary>
/// <param name="OwnerLease">The logical owner settings for which the work was enqueued.</param>
/// <param name="Endpoint">The concrete renderer attachment/view observed by the command.</param>
public readonly record struct RendererModelContextTransportCorrelation(
    RendererOwnerLease OwnerLease,
    RendererEndpointLifecycleStamp Endpoint);

/// <summary>Names one transport enqueue attempt.</summary>
internal readonly record struct RendererModelContextTransportEnqueueAttempt(
    RendererModelContextTransportCommandKind CommandKind,
    RendererModelContextTransportCorrelation Correlation,
    RendererTransportLoadRequestId? RequestId);
