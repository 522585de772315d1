/*
 * Decides whether a motion request may start. Rules are checked in a fixed order and the first one
 * that applies is returned, so the order decides which rejection reason is reported. IsAllowed
 * reduces the decision to a bool.
 */
using System;
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.Motion.Services;

public sealed class MotionArbitrationPolicy
{
    public MotionArbitrationDecision Evaluate(
        MotionArbitrationState state,
        MotionArbitrationRequest request)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(request);

        // While speaking, only drag, transition and working-result intents pass, whatever their
        // priority.
        if (state.Activity == MotionActivity.Speaking &&
            request.Intent is not (MotionArbitrationIntent.Drag or
                MotionArbitrationIntent.Transition or
                MotionArbitrationIntent.WorkingResult))
        {
            return MotionArbitrationDecision.RejectedDuringSpeaking;
        }

        // This relies on the declared order of MotionEventPriority values: a request at Drag
        // priority or higher passes this check.
        if (state.HasPendingDrag && request.Priority < MotionEventPriority.Drag)
        {
            return MotionArbitrationDecision.RejectedByPendingDrag;
        }

        if (state.HasPendingTransition && request.Priority < MotionEventPriority.Transition)
        {
            return MotionArbitrationDecision.RejectedByPendingTransition;
        }

        var pendingRequest = state.PendingRequest;
        // Ties go to the pending request, so a request of equal priority is rejected.
        if (pendingRequest != null && pendingRequest.Priority >= request.Priority)
        {
            return MotionArbitrationDecision.RejectedByPendingRequest;
        }

        var currentPlayback = state.CurrentPlayback;
        // A playback of Unknown kind never blocks, however high its priority.
        if (currentPlayback != null &&
            currentPlayback.Kind != MotionPlaybackRequestKind.Unknown &&
            currentPlayback.Priority >= request.Priority)
        {
            return MotionArbitrationDecision.RejectedByCurrentPlayback;
        }

        return MotionArbitrationDecision.Allowed;
    }

    public bool IsAllowed(MotionArbitrationState state, MotionArbitrationRequest request)
    {
        return Evaluate(state, request) == MotionArbitrationDecision.Allowed;
    }
}
