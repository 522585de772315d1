/*
 * Records the final outcome of one model-load request for a renderer target. The constructor ties
 * the optional correlation token to that outcome and requires the token to name the same target
 * and request id.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using System;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public readonly record struct RendererModelContextTerminalEvent
{
    internal RendererModelContextTerminalEvent(
        CharacterRendererTarget target,
        RendererTransportLoadRequestId requestId,
        RendererLoadTerminalOutcome outcome,
        RendererModelContextTerminalCorrelation? correlation)
    {
        // A correlation is required exactly when the outcome is not RejectedStale. A RejectedStale
        // outcome that carries a token throws, and so does any other outcome without one.
        if ((outcome == RendererLoadTerminalOutcome.RejectedStale) != (correlation is null))
        {
            throw new ArgumentException(
                "Only accepted model-load terminals can carry a correlation token.",
                nameof(correlation));
        }

        // A token recorded for a different target or a different attempt throws, even when the
        // outcome is accepted.
        if (correlation is not null
            && (correlation.Target != target || correlation.AttemptRequestId != requestId))
        {
            throw new ArgumentException(
                "Terminal correlation must describe the observed target and request.",
                nameof(correlation));
        }

        Target = target;
        RequestId = requestId;
        Outcome = outcome;
        Correlation = correlation;
    }

    public CharacterRendererTarget Target { get; }

    public RendererTransportLoadRequestId RequestId { get; }

    public RendererLoadTerminalOutcome Outcome { get; }

    public RendererModelContextTerminalCorrelation? Correlation { get; }
}
