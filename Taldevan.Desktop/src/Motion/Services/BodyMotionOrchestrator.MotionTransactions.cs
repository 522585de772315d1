/*
 * Defines the private records and classes the orchestrator uses to track motion work. Base-motion
 * intents, transactions, fallback continuations and preview retries are immutable records.
 * Posture-successor transactions and drag-completion operations are mutable classes whose later
 * fields are filled in as the work advances. A drag completion can reference its posture
 * successor, and that successor can reference a drag completion, stable convergence and pending
 * landing presentation. A cleanup record gathers the cancellation sources, playback tickets, plan
 * and reason to act on when a drag completion ends.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Desktop.Features.Motion.Services;

public sealed partial class BodyMotionOrchestrator : IDisposable, IAsyncDisposable,
    IDragCompletionMotionPort,
    IStableConvergenceMotionPort,
    INativeWindowLandingPresentationMotionPort,
    IGroundingOperationCorrelationSource
{
    /// <summary>
    /// Being a positional record, two intents compare equal only when generation, revision,
    /// requested state and owner lease all match.
    /// </summary>
    private sealed record BaseMotionIntent(
        long Generation,
        long MotionIntentRevision,
        MotionStateKey RequestedBaseState,
        RendererOwnerLease OwnerLease);

    /// <summary>
    /// Pairs an intent with the state definition chosen for it; the preview issuance token may be
    /// null and cannot change after construction.
    /// </summary>
    private sealed record BaseMotionTransaction(
        long TransactionId,
        BaseMotionIntent Intent,
        MotionStateDefinition Definition,
        RendererNormalMotionIssuanceToken? PreviewIssuanceToken);

    /// <summary>
    /// Carries only the failure correlation of the preview attempt to retry.
    /// </summary>
    private sealed record PreviewBaseMotionRetryOperation(
        PreviewBaseMotionFailureCorrelation Correlation);

    /// <summary>
    /// Holds the transaction being retried together with the candidate tier to try next.
    /// </summary>
    private sealed record BaseMotionFallbackContinuation(
        BaseMotionTransaction Transaction,
        BaseMotionCandidateTier NextTier);

    private sealed record PostureSuccessorIntent(
        long Generation,
        long MotionIntentRevision,
        MotionPosture TargetPosture);

    /// <summary>
    /// A class rather than a record, so instances are shared by reference and compared by identity,
    /// which lets the linked operations below see each other's updates to phase, tickets and
    /// deadlines.
    /// </summary>
    private sealed class PostureSuccessorTransaction
    {
        public PostureSuccessorTransaction(
            long transactionId,
            long generation,
            long postureTransitionRequestId,
            MotionPosture sourcePosture,
            MotionPosture targetPosture,
            MotionStateDefinition destinationBaseDefinition,
            PostureSuccessorIntent intent,
            RendererOwnerLease ownerLease,
            RendererNormalMotionIssuanceToken? previewIssuanceToken)
        {
            // Everything assigned here is get-only and fixed for the transaction's lifetime; only
            // the members with setters below change afterwards.
            TransactionId = transactionId;
            Generation = generation;
            PostureTransitionRequestId = postureTransitionRequestId;
            SourcePosture = sourcePosture;
            TargetPosture = targetPosture;
            DestinationBaseDefinition = destinationBaseDefinition;
            Intent = intent;
            OwnerLease = ownerLease;
            PreviewIssuanceToken = previewIssuanceToken;
        }

        public long TransactionId { get; }
        public long Generation { get; }
        public long PostureTransitionRequestId { get; }
        public MotionPosture SourcePosture { get; }
        public MotionPosture TargetPosture { get; }
        public MotionStateDefinition DestinationBaseDefinition { get; }
        public PostureSuccessorIntent Intent { get; }
        public RendererOwnerLease OwnerLease { get; }
        /// <summary>
        /// Unlike the base transaction record, this token can be replaced or cleared after
        /// construction.
        /// </summary>
        public RendererNormalMotionIssuanceToken? PreviewIssuanceToken { get; set; }
        /// <summary>
        /// Init-only, so it can be given only in an object initializer at creation and stays null
        /// otherwise.
        /// </summary>
        public MotionStateDefinition? TransitionDefinition { get; init; }
        public bool TransitionWasPlaying { get; set; }
        public PostureSuccessorPhase Phase { get; set; }
        public BaseGroundingSnapshot? ReservedBase { get; set; }
        public MotionPlaybackTicket? ExpectedTicket { get; set; }
        /// <summary>
        /// Nullable until a deadline is armed; whoever holds the transaction reaches the source
        /// through this property.
        /// </summary>
        public CancellationTokenSource? DeadlineCancellation { get; set; }
        public DragCompletionOperation? DragCompletion { get; set; }
        public StableConvergenceOperation? StableConvergence { get; set; }
        public NativeWindowLandingPresentationPending? PresentationPending { get; set; }
    }

    /// <summary>
    /// Tracks one drag completion by key and session; the plan, successor and retained drag ticket
    /// start null and are attached later.
    /// </summary>
    private sealed class DragCompletionOperation
    {
        public DragCompletionOperation(
            DragCompletionKey key,
            PhysicalDragSession session,
            long postureIntentRevisionAtBegin)
        {
            Key = key;
            Session = session;
            PostureIntentRevisionAtBegin = postureIntentRevisionAtBegin;
        }

        public DragCompletionKey Key { get; }
        public PhysicalDragSession Session { get; }
        /// <summary>
        /// Captures the posture intent revision when the operation begins, so it stays fixed even
        /// if the live revision moves on.
        /// </summary>
        public long PostureIntentRevisionAtBegin { get; }
        public DragReleasePlan? Plan { get; set; }
        public PostureSuccessorTransaction? Successor { get; set; }
        public MotionPlaybackTicket? RetainedDragPlaybackTicket { get; set; }
    }

    private sealed partial record DragCompletionCleanup
    {
        /// <summary>
        /// The parameter names match the property names, so each assignment uses this. to reach the
        /// member instead of the parameter.
        /// </summary>
        public DragCompletionCleanup(
            CancellationTokenSource? PostureRequestCancellation,
            CancellationTokenSource? DeadlineCancellation,
            MotionPlaybackTicket? PlaybackTicket,
            CancellationTokenSource? DragPlaybackCancellation,
            MotionPlaybackTicket? DragPlaybackTicket,
            DragCompletionKey Key,
            DragReleasePlan Plan,
            DragCompletionAbortReason Reason,
            bool RequestConvergence)
        {
            this.PostureRequestCancellation = PostureRequestCancellation;
            this.DeadlineCancellation = DeadlineCancellation;
            this.PlaybackTicket = PlaybackTicket;
            this.DragPlaybackCancellation = DragPlaybackCancellation;
            this.DragPlaybackTicket = DragPlaybackTicket;
            this.Key = Key;
            this.Plan = Plan;
            this.Reason = Reason;
            this.RequestConvergence = RequestConvergence;
        }

        /// <summary>
        /// Init accessors let a with expression produce a copy that differs in one cancellation
        /// source or ticket.
        /// </summary>
        public CancellationTokenSource? PostureRequestCancellation { get; init; }
        public CancellationTokenSource? DeadlineCancellation { get; init; }
        public MotionPlaybackTicket? PlaybackTicket { get; init; }
        public CancellationTokenSource? DragPlaybackCancellation { get; init; }
        public MotionPlaybackTicket? DragPlaybackTicket { get; init; }
    }
}
