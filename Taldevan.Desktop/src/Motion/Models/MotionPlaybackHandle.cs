/*
 * Tracks one motion playback: it exposes the ticket's owner lease, playback id and issuance token,
 * the renderer endpoint stamp, the snapshot, and two tasks. Owning code completes the Started and
 * Completion tasks through the internal setters. Cancel passes this handle back to the delegate
 * given at construction.
 */
namespace Taldevan.Desktop.Features.Motion.Models;

using Taldevan.Desktop.Features.CharacterRenderer.Models;

public sealed class MotionPlaybackHandle
{
    private readonly Func<MotionPlaybackHandle, bool> _cancel;
    private readonly TaskCompletionSource<MotionStartResult> _started;
    private readonly TaskCompletionSource<MotionPlaybackTerminalResult> _completion;

    internal MotionPlaybackHandle(MotionPlaybackTicket ticket,
        RendererEndpointLifecycleStamp endpoint, MotionPlaybackSnapshot snapshot,
        Func<MotionPlaybackHandle, bool> cancel)
    {
        Ticket = ticket ?? throw new ArgumentNullException(nameof(ticket));
        Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        _cancel = cancel ?? throw new ArgumentNullException(nameof(cancel));
        Endpoint = endpoint;
        // Continuations run asynchronously, so code awaiting Started or Completion does not run
        // inline inside the caller of TrySetStarted or TrySetCompletion.
        _started = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public MotionPlaybackTicket Ticket { get; }
    public RendererOwnerLease OwnerLease => Ticket.OwnerLease;
    public string PlaybackId => Ticket.PlaybackId;
    public RendererNormalMotionIssuanceToken? NormalMotionIssuanceToken => Ticket.NormalMotionIssuanceToken;
    public RendererEndpointLifecycleStamp Endpoint { get; }
    public MotionPlaybackSnapshot Snapshot { get; }
    public Task<MotionStartResult> Started => _started.Task;
    public Task<MotionPlaybackTerminalResult> Completion => _completion.Task;

    public bool Cancel() => _cancel(this);

    /// <summary>
    /// TrySetResult returns false once a result is set, so only the first start result, and
    /// likewise the first completion, is kept.
    /// </summary>
    internal bool TrySetStarted(MotionStartResult result) => _started.TrySetResult(result);

    internal bool TrySetCompletion(MotionPlaybackTerminalResult result) => _completion.TrySetResult(result);
}
