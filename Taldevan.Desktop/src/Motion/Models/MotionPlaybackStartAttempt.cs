/*
 * Immutable outcome of an attempt to queue a motion playback, created only through two internal
 * factories behind a private constructor. Accepted always yields the Queued status with a non-null
 * handle, the None category and no queue reason. Rejected yields a null handle with the caller's
 * status, failure category and optional queue failure reason.
 */
using System;

namespace Taldevan.Desktop.Features.Motion.Models;

public sealed record MotionPlaybackStartAttempt
{
    private readonly MotionPlaybackStartAttemptStatus status;
    private readonly string message;
    private readonly MotionPlaybackHandle? handle;
    private readonly MotionPlaybackFailureCategory failureCategory;
    private readonly MotionPlaybackQueueFailureReason? queueFailureReason;

    private MotionPlaybackStartAttempt(
        MotionPlaybackStartAttemptStatus status,
        string message,
        MotionPlaybackHandle? handle,
        MotionPlaybackFailureCategory failureCategory,
        MotionPlaybackQueueFailureReason? queueFailureReason)
    {
        this.status = status;
        // A null message is stored as an empty string, so Message never returns null.
        this.message = message ?? string.Empty;
        this.handle = handle;
        this.failureCategory = failureCategory;
        this.queueFailureReason = queueFailureReason;
    }

    public MotionPlaybackStartAttemptStatus Status => status;

    /// <summary>
    /// Derived from Status on each read rather than stored, so it always agrees with Status.
    /// </summary>
    public bool Queued => Status == MotionPlaybackStartAttemptStatus.Queued;

    public string Message => message;

    public MotionPlaybackHandle? Handle => handle;

    public MotionPlaybackFailureCategory FailureCategory => failureCategory;

    public MotionPlaybackQueueFailureReason? QueueFailureReason => queueFailureReason;

    internal static MotionPlaybackStartAttempt Accepted(string message, MotionPlaybackHandle handle)
    {
        // A null handle throws here, so Handle is non-null on every attempt built by Accepted.
        ArgumentNullException.ThrowIfNull(handle);
        return new MotionPlaybackStartAttempt(
            MotionPlaybackStartAttemptStatus.Queued,
            message,
            handle,
            MotionPlaybackFailureCategory.None,
            default);
    }

    internal static MotionPlaybackStartAttempt Rejected(
        MotionPlaybackStartAttemptStatus status,
        string message,
        MotionPlaybackFailureCategory failureCategory,
        MotionPlaybackQueueFailureReason? queueFailureReason = null)
    {
        // The status enum's default value is refused, so every rejection must name a status
        // explicitly.
        if (status == default)
        {
            throw new ArgumentOutOfRangeException(nameof(status));
        }

        // Rejections never carry a handle, whatever status they are given.
        return new MotionPlaybackStartAttempt(
            status,
            message,
            null,
            failureCategory,
            queueFailureReason);
    }
}
