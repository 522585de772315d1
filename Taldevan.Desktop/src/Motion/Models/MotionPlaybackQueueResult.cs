/*
 * Outcome of trying to queue a playback. Only the Success and Failure factories can build it, so a
 * queued result always carries a ticket and a failed one never does.
 */
namespace Taldevan.Desktop.Features.Motion.Models;

public sealed record MotionPlaybackQueueResult
{
    private MotionPlaybackQueueResult(
        bool queued,
        string message,
        MotionPlaybackTicket? ticket,
        MotionPlaybackQueueFailureReason? failureReason)
    {
        Queued = queued;
        Message = message;
        Ticket = ticket;
        FailureReason = failureReason;
    }

    public bool Queued { get; }
    /// <summary>
    /// Message alone is init-settable, so a with-expression can change the text while the flag,
    /// ticket and reason stay as created.
    /// </summary>
    public string Message { get; init; }
    public MotionPlaybackTicket? Ticket { get; }
    public MotionPlaybackQueueFailureReason? FailureReason { get; }
    /// <summary>
    /// Null for every failure, since failures carry no ticket.
    /// </summary>
    public string? PlaybackId => Ticket?.PlaybackId;

    public static MotionPlaybackQueueResult Success(
        string message,
        MotionPlaybackTicket ticket)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        return new MotionPlaybackQueueResult(true, message, ticket, null);
    }

    public static MotionPlaybackQueueResult Failure(
        string message,
        MotionPlaybackQueueFailureReason? failureReason = null)
    {
        return new MotionPlaybackQueueResult(false, message, null, failureReason);
    }
}
