/*
 * Private helper types nested in the orchestrator. Sealed records bundle values that travel
 * together: a shutdown snapshot, commit notifications and their combined effects, and a posture
 * change. One mutable class tracks a pending preview issuance recovery. A shared do-nothing
 * convergence sink rounds out the set.
 */
using System.Threading.Channels;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Desktop.Features.Motion.Services;

public sealed partial class BodyMotionOrchestrator : IDisposable, IAsyncDisposable,
    IDragCompletionMotionPort, IStableConvergenceMotionPort,
    INativeWindowLandingPresentationMotionPort, IGroundingOperationCorrelationSource
{
    private sealed record PreviewCalibrationOverrideOperation(
        PreviewCalibrationOverrideToken Token);

    // One owner's ready issuance awaiting content application before reveal. Keyed by Generation while current.
    // MotionIntentRevision lets a newer ready issuance or reveal cancellation invalidate a pending recovery.
    private sealed class PendingPreviewIssuanceRecovery
    {
        /// <summary>
        /// Only the lease, generation and revision are supplied, so a new entry starts with no
        /// ready issuance and with RecoveryInFlight false.
        /// </summary>
        public PendingPreviewIssuanceRecovery(
            RendererOwnerLease ownerLease,
            long generation,
            long motionIntentRevision)
        {
            OwnerLease = ownerLease;
            Generation = generation;
            MotionIntentRevision = motionIntentRevision;
        }

        public RendererOwnerLease OwnerLease { get; }
        public long Generation { get; }
        /// <summary>
        /// Unlike OwnerLease and Generation, the revision is settable, so an existing entry can be
        /// re-stamped in place rather than replaced.
        /// </summary>
        public long MotionIntentRevision { get; set; }
        public RendererNormalMotionIssuanceToken? LatestReadyIssuance { get; set; }
        public bool RecoveryInFlight { get; set; }
    }

    /// <summary>
    /// Holds cancellation sources alongside an array of tracked tasks, so shutdown has both what to
    /// cancel and what to await.
    /// </summary>
    private sealed record BodyMotionShutdown(
        IReadOnlyCollection<CancellationTokenSource> Cancellations,
        Task[] TrackedOperations);

    private sealed record DragCompletionCommitNotification(
        DragCompletionKey Key,
        DragReleasePlan Plan);
    /// <summary>
    /// Each part is nullable, so any combination of successor and commit notifications can be
    /// absent; PostureChanged is reported separately.
    /// </summary>
    private sealed record SuccessorBaseCommitEffects(
        PostureSuccessorTransaction? Successor,
        DragCompletionCommitNotification? DragCompletionCommit,
        StableConvergenceCommitNotification? StableConvergenceCommit,
        bool PostureChanged);

    private sealed record PostureChange(
        CharacterRendererTarget Target,
        MotionPosture Posture);

    /// <summary>
    /// Shared through Instance; both requests return false without acting.
    /// </summary>
    private sealed class NoOpStableConvergenceSink : IStableConvergenceSink
    {
        public static NoOpStableConvergenceSink Instance { get; } = new();
        public bool RequestConvergence(StableConvergenceRequest request) => false;
        public bool RequestStandingRecovery(StableStandingRecoveryRequest request) => false;
    }
}
