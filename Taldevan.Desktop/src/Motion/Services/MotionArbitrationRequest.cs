/*
 * Immutable inputs that MotionArbitrationPolicy.Evaluate compares. Optional state members default
 * to no pending drag, transition or request and no current playback.
 */
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.Motion.Services;

public sealed record MotionArbitrationState(
    MotionActivity Activity,
    bool HasPendingDrag = false,
    bool HasPendingTransition = false,
    MotionArbitrationRequest? PendingRequest = null,
    MotionArbitrationPlayback? CurrentPlayback = null);

public sealed record MotionArbitrationRequest(
    MotionArbitrationIntent Intent,
    MotionEventPriority Priority);

public sealed record MotionArbitrationPlayback(
    MotionPlaybackRequestKind Kind,
    MotionEventPriority Priority);
