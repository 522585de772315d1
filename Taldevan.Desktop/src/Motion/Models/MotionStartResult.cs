/*
 * Immutable result of starting a motion, created only through public static factories behind a
 * private constructor. Only Success sets a receipt, and it pairs that receipt with the None
 * category and no reason; every other factory leaves Receipt null. TimedOut, Canceled and
 * Superseded each fix their own failure category and leave the reason null. Unavailable and
 * Failure take the category and optional reason from the caller and differ only in the status they
 * set.
 */
using System;
using Taldevan.Desktop.Features.CharacterRenderer.Models;

namespace Taldevan.Desktop.Features.Motion.Models;

public sealed record MotionStartResult
{
    private readonly MotionStartStatus status;
    private readonly MotionPlaybackReceipt? receipt;
    private readonly MotionPlaybackFailureCategory failureCategory;
    private readonly MotionPlaybackFailureReason? failureReason;
    private readonly string message;

    private MotionStartResult(
        MotionStartStatus status,
        MotionPlaybackReceipt? receipt,
        MotionPlaybackFailureCategory failureCategory,
        MotionPlaybackFailureReason? failureReason,
        string message)
    {
        this.status = status;
        this.receipt = receipt;
        this.failureCategory = failureCategory;
        this.failureReason = failureReason;
        // Null messages become empty strings, so Message is never null.
        this.message = message ?? string.Empty;
    }

    public MotionStartStatus Status => status;

    public MotionPlaybackReceipt? Receipt => receipt;

    public MotionPlaybackFailureCategory FailureCategory => failureCategory;

    public MotionPlaybackFailureReason? FailureReason => failureReason;

    public string Message => message;

    public static MotionStartResult Success(MotionPlaybackReceipt receipt, string message)
    {
        // A null receipt throws, so Receipt is non-null whenever Status is Started.
        ArgumentNullException.ThrowIfNull(receipt);
        return new MotionStartResult(
            MotionStartStatus.Started,
            receipt,
            MotionPlaybackFailureCategory.None,
            null,
            message);
    }

    /// <summary>
    /// The category and optional reason pass through unchanged; only the status Unavailable is
    /// fixed.
    /// </summary>
    public static MotionStartResult Unavailable(
        MotionPlaybackFailureCategory failureCategory,
        string message,
        MotionPlaybackFailureReason? failureReason = null)
    {
        return new MotionStartResult(
            MotionStartStatus.Unavailable,
            null,
            failureCategory,
            failureReason,
            message);
    }

    /// <summary>
    /// Category is fixed to StartTimedOut, so callers supply only a message.
    /// </summary>
    public static MotionStartResult TimedOut(string message)
    {
        return new MotionStartResult(
            MotionStartStatus.TimedOut,
            null,
            MotionPlaybackFailureCategory.StartTimedOut,
            null,
            message);
    }

    /// <summary>
    /// Same shape as Unavailable, but records Failed as the status.
    /// </summary>
    public static MotionStartResult Failure(
        MotionPlaybackFailureCategory failureCategory,
        string message,
        MotionPlaybackFailureReason? failureReason = null)
    {
        return new MotionStartResult(
            MotionStartStatus.Failed,
            null,
            failureCategory,
            failureReason,
            message);
    }

    /// <summary>
    /// Status and category are both fixed to Canceled.
    /// </summary>
    public static MotionStartResult Canceled(string message)
    {
        return new MotionStartResult(
            MotionStartStatus.Canceled,
            null,
            MotionPlaybackFailureCategory.Canceled,
            null,
            message);
    }

    /// <summary>
    /// Status and category are both fixed to Superseded, with no receipt or reason.
    /// </summary>
    public static MotionStartResult Superseded(string message)
    {
        return new MotionStartResult(
            MotionStartStatus.Superseded,
            null,
            MotionPlaybackFailureCategory.Superseded,
            null,
            message);
    }
}
