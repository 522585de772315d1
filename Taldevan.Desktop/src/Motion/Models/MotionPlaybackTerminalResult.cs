/*
 * Immutable value record for how a playback ended: its terminal status, receipt, failure category,
 * optional reason and message.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;

namespace Taldevan.Desktop.Features.Motion.Models;

public sealed record MotionPlaybackTerminalResult(
    MotionPlaybackTerminalStatus Status,
    MotionPlaybackReceipt Receipt,
    MotionPlaybackFailureCategory FailureCategory,
    MotionPlaybackFailureReason? FailureReason,
    string Message);
