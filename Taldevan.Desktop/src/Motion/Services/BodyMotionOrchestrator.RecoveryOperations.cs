/*
 * Defines the private state holders the orchestrator keeps for its longer-running operations:
 * model recovery, motion source activation, drag completion cleanup and stable convergence. Each
 * one pairs an identifying key or generation with the owner lease, cancellation sources or
 * playback tickets captured for it. Code that finishes or aborts an operation can then read
 * everything from one object. Members set through the constructor or positional parameters cannot
 * change, while settable properties such as ResidentStateReset, IssuanceBarrierReleased and
 * SuccessorStarted record progress afterwards.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Desktop.Features.Motion.Services;

public sealed partial class BodyMotionOrchestrator
    : IDisposable, IAsyncDisposable, IDragCompletionMotionPort,
      IStableConvergenceMotionPort, INativeWindowLandingPresentationMotionPort,
      IGroundingOperationCorrelationSource
{
    /// <summary>
    /// Holds one model recovery request together with the generation and owner lease it was started
    /// under; only ResidentStateReset can change after construction.
    /// </summary>
    private sealed class BodyModelRecoveryOperation
    {
        public BodyModelRecoveryOperation(
            RendererModelRecoveryRequest request,
            long generation,
            RendererOwnerLease ownerLease)
        {
            Request = request;
            Generation = generation;
            OwnerLease = ownerLease;
        }

        public RendererModelRecoveryRequest Request { get; }
        public long Generation { get; }
        public RendererOwnerLease OwnerLease { get; }
        /// <summary>
        /// The only mutable member here; it starts false until the orchestrator assigns it.
        /// </summary>
        public bool ResidentStateReset { get; set; }
    }

    private sealed partial record BodyMotionSourceActivationOperation(
        RendererMotionSourceActivationId ActivationId,
        RendererMotionSourceActivationKind Kind,
        long Generation,
        RendererOwnerLease OwnerLease,
        RendererModelRecoveryActivation? ModelRecovery,
        bool OwnsNormalMotionSuspension);

    private sealed partial record DragCompletionCleanup
    {
        public DragCompletionKey Key { get; init; }
        public DragReleasePlan Plan { get; init; }
        public DragCompletionAbortReason Reason { get; init; }
        public bool RequestConvergence { get; init; }

        /// <summary>
        /// Allows positional unpacking, for example var (postureCts, deadlineCts, ticket, dragCts,
        /// dragTicket, key, plan, reason, converge) = cleanup. Two cancellation sources and two
        /// tickets share types, so reordering these out parameters would silently swap values at
        /// every call site without a compile error.
        /// </summary>
        public void Deconstruct(
            out CancellationTokenSource? PostureRequestCancellation,
            out CancellationTokenSource? DeadlineCancellation,
            out MotionPlaybackTicket? PlaybackTicket,
            out CancellationTokenSource? DragPlaybackCancellation,
            out MotionPlaybackTicket? DragPlaybackTicket,
            out DragCompletionKey Key,
            out DragReleasePlan Plan,
            out DragCompletionAbortReason Reason,
            out bool RequestConvergence)
        {
            PostureRequestCancellation = this.PostureRequestCancellation;
            DeadlineCancellation = this.DeadlineCancellation;
            PlaybackTicket = this.PlaybackTicket;
            DragPlaybackCancellation = this.DragPlaybackCancellation;
            DragPlaybackTicket = this.DragPlaybackTicket;
            Key = this.Key;
            Plan = this.Plan;
            Reason = this.Reason;
            RequestConvergence = this.RequestConvergence;
        }
    }

    /// <summary>
    /// Tracks one stable convergence: key, origin, starting revision and deferral ownership are
    /// fixed at construction, while Plan and Successor start null and both flags start false until
    /// assigned.
    /// </summary>
    private sealed class StableConvergenceOperation
    {
        public StableConvergenceOperation(
            StableConvergenceKey key,
            SettleOrigin origin,
            long postureIntentRevisionAtBegin,
            bool ownsIssuanceDeferral)
        {
            Key = key;
            Origin = origin;
            PostureIntentRevisionAtBegin = postureIntentRevisionAtBegin;
            OwnsIssuanceDeferral = ownsIssuanceDeferral;
        }

        public StableConvergenceKey Key { get; }
        public SettleOrigin Origin { get; }
        public long PostureIntentRevisionAtBegin { get; }
        public bool OwnsIssuanceDeferral { get; }
        public bool IssuanceBarrierReleased { get; set; }
        public bool SuccessorStarted { get; set; }
        public StableConvergencePlan? Plan { get; set; }
        public PostureSuccessorTransaction? Successor { get; set; }
    }

    private sealed record StableConvergenceCommitNotification(
        StableConvergenceKey Key,
        StableConvergencePlan Plan);

    /// <summary>
    /// Immutable bundle for tearing down a convergence, carrying its abort reason; the two
    /// cancellation sources and the ticket may each be null.
    /// </summary>
    private sealed record StableConvergenceCleanup(
        CancellationTokenSource? PostureRequestCancellation,
        CancellationTokenSource? DeadlineCancellation,
        MotionPlaybackTicket? PlaybackTicket,
        StableConvergenceKey Key,
        StableConvergencePlan Plan,
        StableConvergenceAbortReason Reason,
        bool RequestStanding,
        long TargetGeneration);

    /// <summary>
    /// The cancellation source is non-nullable, while Playback may be null.
    /// </summary>
    private sealed record LogicalDragRelease(
        CancellationTokenSource PlaybackCancellation,
        ActivePlayback? Playback);

}
