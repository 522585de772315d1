/*
 * Nested types that hold the orchestrator's per-target motion state: a mutable TargetState with
 * counters, postures, in-flight operations, leases and idle timing; an ActivePlayback record
 * describing one started playback; a PendingPriorityMotion record for a queued priority request;
 * and PhysicalDragStartEffects, a deferred drag-start action bound to one orchestrator.
 * TargetState is a plain property bag with no locking of its own, so callers decide how access to
 * it is serialized.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Desktop.Features.Motion.Services;

public sealed partial class BodyMotionOrchestrator : IDisposable, IAsyncDisposable, IDragCompletionMotionPort,
    IStableConvergenceMotionPort, INativeWindowLandingPresentationMotionPort, IGroundingOperationCorrelationSource
{
    private sealed class TargetState
    {
        public long Generation { get; set; }
        /// <summary>
        /// A new state counts as active until something clears this flag.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public bool IsMotionIssuanceDeferred { get; set; }
        public bool IsMotionIssuanceResumeReady { get; set; }
        public RendererOwnerLease? OwnerLease { get; set; }
        public RendererOwnerLease? DeactivationSuspensionOwnerLease { get; set; }
        /// <summary>
        /// Current and desired posture both start as Standing, so a fresh state has no posture
        /// change pending.
        /// </summary>
        public MotionPosture CurrentPosture { get; set; } = MotionPosture.Standing;
        public MotionPosture DesiredPosture { get; set; } = MotionPosture.Standing;
        public long PostureIntentRevision { get; set; }
        public MotionActivity Activity { get; set; } = MotionActivity.Waiting;
        public long MotionIntentRevision { get; set; }
        public long NextPriorityMotionRequestId { get; set; }
        public PendingPriorityMotion? PendingPriorityMotion { get; set; }
        public long NextBaseTransactionId { get; set; }
        public BaseMotionTransaction? ActiveBaseTransaction { get; set; }
        public BaseMotionIntent? FailedMotionIntent { get; set; }
        public PreviewBaseMotionFailure? PreviewBaseMotionFailure { get; set; }
        public PreviewBaseMotionRetryOperation? PreviewBaseMotionRetry { get; set; }
        public long NextPostureSuccessorId { get; set; }
        public PostureSuccessorTransaction? ActivePostureSuccessor { get; set; }
        public PostureSuccessorIntent? FailedPostureSuccessorIntent { get; set; }
        public PhysicalDragSession? TaggedPhysicalDragSession { get; set; }
        public PhysicalDragPhase TaggedPhysicalDragPhase { get; set; }
        public long? RetiredPhysicalDragSessionId { get; set; }
        public bool IsDragActive { get; set; }
        public long NextDragReleaseEpoch { get; set; }
        public DragCompletionOperation? ActiveDragCompletion { get; set; }
        public long NextStableConvergenceRevision { get; set; }
        public StableConvergenceOperation? ActiveStableConvergence { get; set; }
        public CancellationTokenSource? PostureTransitionCancellation { get; set; }
        public CancellationTokenSource? PriorityMotionOperationOwner { get; set; }
        public long PostureTransitionRequestId { get; set; }
        public MotionPosture TransitionTarget { get; set; }
        public ActivePlayback? CurrentPlayback { get; set; }
        public ActivePlayback? ActiveTemporary { get; set; }
        public BodyModelRecoveryOperation? PendingModelRecovery { get; set; }
        public BodyMotionSourceActivationOperation? PendingMotionSourceActivation { get; set; }
        public PendingPreviewIssuanceRecovery? PendingPreviewIssuanceRecovery { get; set; }
        public PreviewCalibrationOverrideOperation? ActivePreviewCalibrationOverride { get; set; }
        /// <summary>
        /// Committed grounding starts from the snapshot that Initial returns for 0, so it is never
        /// null.
        /// </summary>
        public CommittedGroundingSnapshot CommittedGrounding { get; set; } = CommittedGroundingSnapshot.Initial(0);
        /// <summary>
        /// Both idle timestamps are taken when the state is constructed; with a 30-second
        /// SpecialWaitingMinimumIdle, NextSpecialWaitingAt lands 30 seconds after WaitingSince.
        /// </summary>
        public DateTimeOffset? WaitingSince { get; set; } = DateTimeOffset.UtcNow;
        public DateTimeOffset? NextSpecialWaitingAt { get; set; } = DateTimeOffset.UtcNow + SpecialWaitingMinimumIdle;
    }

    /// <summary>
    /// Positional record, so equality compares every listed member; Generation and
    /// PostureTransitionRequestId copy the counters in force when the playback began.
    /// </summary>
    private sealed record ActivePlayback(
        MotionPlaybackHandle Handle,
        MotionStateKey Key,
        MotionPlaybackRequestKind Kind,
        MotionEventPriority Priority,
        MotionPosture TargetPosture,
        long Generation,
        long PostureTransitionRequestId,
        MotionPlaybackSnapshot Snapshot,
        CommittedGroundingSnapshot FrozenSource,
        BaseGroundingSnapshot BaseSnapshot,
        ActivePlaybackRole Role,
        ActivePlaybackPhase Phase,
        BaseMotionTransaction? BaseTransaction,
        PostureSuccessorTransaction? PostureSuccessor)
    {
        /// <summary>
        /// Ticket and PlaybackId are read through Handle on each access rather than stored
        /// separately.
        /// </summary>
        public MotionPlaybackTicket Ticket => Handle.Ticket;
        public string PlaybackId => Handle.PlaybackId;
        /// <summary>
        /// Receipt is not a constructor parameter; it holds its type's default until an initializer
        /// or a with-expression sets it.
        /// </summary>
        public MotionPlaybackReceipt Receipt { get; init; }
    }

    /// <summary>
    /// Ties a queued request to its ID, its generation and the cancellation source that owns the
    /// operation.
    /// </summary>
    private sealed record PendingPriorityMotion(
        long RequestId,
        long Generation,
        MotionArbitrationRequest Request,
        CancellationTokenSource OperationOwner);

    /// <summary>
    /// Wraps a drag-start action so it runs at most once, and only for the orchestrator that
    /// created it.
    /// </summary>
    internal sealed class PhysicalDragStartEffects
    {
        private readonly BodyMotionOrchestrator _owner;
        /// <summary>
        /// Nullable because Run clears it once the action is taken.
        /// </summary>
        private Action? _run;

        internal PhysicalDragStartEffects(
            BodyMotionOrchestrator owner,
            CharacterRendererTarget target,
            PhysicalDragSession session,
            Action run)
        {
            _owner = owner;
            Target = target;
            Session = session;
            _run = run;
        }

        internal CharacterRendererTarget Target { get; }
        internal PhysicalDragSession Session { get; }

        internal void Run(BodyMotionOrchestrator owner)
        {
            // The owner check runs before the action is consumed, so a call from the wrong
            // orchestrator throws and leaves the action available.
            if (!ReferenceEquals(_owner, owner))
                throw new InvalidOperationException("Physical drag effects belong to another orchestrator.");
            // Exchange swaps in null atomically, so only the first of several calls, including
            // concurrent ones, gets the action and invokes it; later calls do nothing. The action
            // is cleared before it runs, so if it throws, it is not run again.
            Interlocked.Exchange(ref _run, null)?.Invoke();
        }
    }
}
