/*
 * Coordinates stable convergence, drag completion and native-window landing presentation
 * separately for each renderer target (Desktop and Preview). It implements the motion port
 * interfaces explicitly and forwards each member to an internal method or event. All per-target
 * state lives in TargetState entries and is read and changed under _gate, while renderer and
 * playback calls, cleanup and successor execution run after the lock is released. A stable
 * convergence is reserved with BeginStableConvergence and then ends through
 * CompleteStableConvergence or AbortStableConvergence. A pending landing presentation is either
 * accepted, which commits grounding and the successor base, or rejected, which consumes the drag
 * or stable operation that owns it.
 */
using System.Runtime.CompilerServices;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Desktop.Features.Motion.Services;

/// <summary>Coordinates base body motion and existing crossing gestures for one window.</summary>
public sealed partial class BodyMotionOrchestrator : IDisposable, IAsyncDisposable, IDragCompletionMotionPort, IStableConvergenceMotionPort,
    INativeWindowLandingPresentationMotionPort, IGroundingOperationCorrelationSource
{
    public event Action<CharacterRendererTarget, MotionPosture>? PostureChanged;
    internal event Action<PreviewBaseMotionFailure>? PreviewBaseMotionExhausted;
    /// <summary>
    /// Each explicit port event adds and removes handlers on the matching internal event, so port
    /// subscribers and internal subscribers share one invocation list.
    /// </summary>
    event Action<CharacterRendererTarget, DragCompletionKey, DragReleasePlan>? IDragCompletionMotionPort.DragCompletionCommitted
    {
        add => DragCompletionCommitted += value;
        remove => DragCompletionCommitted -= value;
    }
    event Action<CharacterRendererTarget, DragCompletionKey, DragReleasePlan, DragCompletionAbortReason>?
        IDragCompletionMotionPort.DragCompletionAborted
    {
        add => DragCompletionAborted += value;
        remove => DragCompletionAborted -= value;
    }
    event Action<CharacterRendererTarget, StableConvergenceKey, StableConvergencePlan>? IStableConvergenceMotionPort
        .StableConvergenceCommitted
    {
        add => StableConvergenceCommitted += value;
        remove => StableConvergenceCommitted -= value;
    }
    event Action<CharacterRendererTarget, StableConvergenceKey, StableConvergencePlan, StableConvergenceAbortReason>?
        IStableConvergenceMotionPort.StableConvergenceAborted
    {
        add => StableConvergenceAborted += value;
        remove => StableConvergenceAborted -= value;
    }
    event Action<NativeWindowLandingPresentationPending>? INativeWindowLandingPresentationMotionPort
        .NativeWindowLandingPresentationPending
    {
        add => NativeWindowLandingPresentationPending += value;
        remove => NativeWindowLandingPresentationPending -= value;
    }
    /// <summary>
    /// Backing events for the explicit port events above; internal callers can subscribe to these
    /// directly.
    /// </summary>
    internal event Action<CharacterRendererTarget, DragCompletionKey, DragReleasePlan>? DragCompletionCommitted;
    internal event Action<CharacterRendererTarget, DragCompletionKey, DragReleasePlan, DragCompletionAbortReason>? DragCompletionAborted;
    internal event Action<CharacterRendererTarget, StableConvergenceKey, StableConvergencePlan>? StableConvergenceCommitted;
    internal event Action<CharacterRendererTarget, StableConvergenceKey, StableConvergencePlan, StableConvergenceAbortReason>? StableConvergenceAborted;
    internal event Action<NativeWindowLandingPresentationPending>? NativeWindowLandingPresentationPending;
    private readonly CharacterRendererSession _renderer;
    private readonly MotionPlaybackController _playback;
    private readonly RendererMotionPlayer _rendererMotionPlayer;
    private readonly IMotionWatchdogScheduler _watchdogScheduler;
    private readonly IStableConvergenceSink _stableConvergenceSink;
    private readonly Timer _specialWaitingTimer;
    private readonly MotionArbitrationPolicy _motionArbitrationPolicy = new();
    private readonly PostureMotionPlanner _postureMotionPlanner = new();
    /// <summary>
    /// Holds one TargetState per target; the constructor creates the Desktop and Preview entries.
    /// </summary>
    private readonly Dictionary<CharacterRendererTarget, TargetState> _states = new();
    private readonly Queue<PostureChange> _pendingPostureChanges = new();
    private readonly HashSet<Task> _trackedOperations = new();
    private readonly Random _random = new();
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// Guards _states, every TargetState and the landing presentation policy; methods capture
    /// values here and act on them after leaving the lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Stays null until ConfigureNativeWindowLandingPresentationPolicy stores a policy.
    /// </summary>
    private INativeWindowLandingPresentationPolicy? _nativeWindowLandingPresentationPolicy;
    private bool _stopping;
    private Task? _disposeTask;
    private bool _isDispatchingPostureChanges;

    /// <summary>Uses the production scheduler.</summary>
    public BodyMotionOrchestrator(CharacterRendererSession renderer, MotionPlaybackController playback)
        : this(renderer, playback, new RendererMotionPlayer(renderer, playback.PlaybackTransport))
    {
    }

    /// <summary>Uses the production watchdog scheduler and a no-op stable convergence sink.</summary>
    public BodyMotionOrchestrator(
        CharacterRendererSession renderer,
        MotionPlaybackController playback,
        RendererMotionPlayer rendererMotionPlayer)
        : this(renderer, playback, rendererMotionPlayer, new SystemMotionWatchdogScheduler())
    {
    }

    /// <summary>Uses a test watchdog scheduler while defaulting landing confirmation completion to no-op.</summary>
    internal BodyMotionOrchestrator(
        CharacterRendererSession renderer,
        MotionPlaybackController playback,
        RendererMotionPlayer rendererMotionPlayer,
        IMotionWatchdogScheduler watchdogScheduler)
        : this(renderer, playback, rendererMotionPlayer, watchdogScheduler, NoOpStableConvergenceSink.Instance)
    {
    }

    /// <summary>Tests and production windows provide the watchdog scheduler and native-settle sink explicitly.</summary>
    internal BodyMotionOrchestrator(
        CharacterRendererSession renderer,
        MotionPlaybackController playback,
        RendererMotionPlayer rendererMotionPlayer,
        IMotionWatchdogScheduler watchdogScheduler,
        IStableConvergenceSink stableConvergenceSink)
    {
        _renderer = renderer;
        _playback = playback;
        _rendererMotionPlayer = rendererMotionPlayer;
        _watchdogScheduler = watchdogScheduler;
        _stableConvergenceSink = stableConvergenceSink;
        // Both entries exist before the loop below seeds their leases and before any renderer
        // event handler is attached.
        _states[CharacterRendererTarget.Desktop] = new TargetState();
        _states[CharacterRendererTarget.Preview] = new TargetState();
        foreach (var (target, state) in _states)
        {
            // Adopts a lease that the renderer already holds for the target; without one,
            // OwnerLease stays empty and BeginStableConvergence refuses that target.
            if (_renderer.TryGetCurrentOwnerLease(target, out var lease)) state.OwnerLease = lease;
        }
        // Handlers are attached only after the state table is fully built.
        _renderer.CharacterClicked += OnCharacterClicked;
        _renderer.PreviewNormalMotionIssuanceReady += OnPreviewNormalMotionIssuanceReady;
        _renderer.MotionPlaybackStateChanged += OnRendererMotionPlaybackStateChanged;
        _rendererMotionPlayer.PlaybackStarted += OnRendererMotionPlaybackStarted;
        _rendererMotionPlayer.PlaybackTerminated += OnRendererMotionPlaybackTerminated;
        // As a System.Threading.Timer, it first fires after five seconds and then every five
        // seconds, running OnSpecialWaitingTimer on a thread-pool thread.
        _specialWaitingTimer = new Timer(OnSpecialWaitingTimer, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Each explicit port method here and below forwards unchanged to the internal method of the
    /// same purpose.
    /// </summary>
    BeginDragCompletionResult IDragCompletionMotionPort.BeginDragCompletion(
        CharacterRendererTarget target, long dragSessionId) => BeginDragCompletion(target, dragSessionId);

    bool IDragCompletionMotionPort.CompleteDrag(
        CharacterRendererTarget target, DragCompletionKey key, DragReleasePlan plan) => CompleteDrag(target, key, plan);

    bool IDragCompletionMotionPort.AbortDragCompletion(
        CharacterRendererTarget target, DragCompletionKey key, DragCompletionAbortReason reason) =>
        AbortDragCompletion(target, key, reason);

    /// <summary>
    /// Standing convergence is not a separate operation; it is an ordinary posture request for
    /// Standing.
    /// </summary>
    void IDragCompletionMotionPort.RequestStandingConvergence(CharacterRendererTarget target) =>
        RequestPosture(target, MotionPosture.Standing);

    StableConvergenceKey? IStableConvergenceMotionPort.BeginStableConvergence(
        CharacterRendererTarget target, long expectedGeneration, SettleOrigin origin) =>
        BeginStableConvergence(target, expectedGeneration, origin);

    bool IStableConvergenceMotionPort.CompleteStableConvergence(
        CharacterRendererTarget target, StableConvergenceKey key, StableConvergencePlan plan) =>
        CompleteStableConvergence(target, key, plan);

    bool IStableConvergenceMotionPort.AbortStableConvergence(
        CharacterRendererTarget target, StableConvergenceKey key, StableConvergenceAbortReason reason) =>
        AbortStableConvergence(target, key, reason);

    void INativeWindowLandingPresentationMotionPort.ConfigureNativeWindowLandingPresentationPolicy(
        INativeWindowLandingPresentationPolicy policy) => ConfigureNativeWindowLandingPresentationPolicy(policy);

    bool INativeWindowLandingPresentationMotionPort.AcceptNativeWindowLandingPresentation(
        NativeWindowLandingPresentationPending pending) => AcceptNativeWindowLandingPresentation(pending);

    bool INativeWindowLandingPresentationMotionPort.RejectNativeWindowLandingPresentation(
        NativeWindowLandingPresentationPending pending) => RejectNativeWindowLandingPresentation(pending);

    /// <summary>Starts the exclusive settle-completed stable convergence reservation.</summary>
    internal StableConvergenceKey? BeginStableConvergence(
        CharacterRendererTarget target, long expectedGeneration, SettleOrigin origin)
    {
        if (!Enum.IsDefined(target)) throw new ArgumentOutOfRangeException(nameof(target));
        if (expectedGeneration < 0) throw new ArgumentOutOfRangeException(nameof(expectedGeneration));
        // Only defined origins for which IsExternal is true may begin a stable convergence.
        if (!Enum.IsDefined(origin) || !origin.IsExternal()) throw new ArgumentOutOfRangeException(nameof(origin));
        lock (_gate)
        {
            var state = GetState(target);
            // A refused reservation returns null rather than throwing; it is refused while
            // stopping, for an inactive target, on a stale generation, without an owner lease,
            // while any stable, drag or posture-successor operation is active, or while a drag is
            // active or tagged.
            if (_stopping || !state.IsActive || state.Generation != expectedGeneration || !state.OwnerLease.HasValue
                || state.ActiveStableConvergence != null || state.ActiveDragCompletion != null
                || state.ActivePostureSuccessor != null || state.IsDragActive
                || state.TaggedPhysicalDragPhase != PhysicalDragPhase.Inactive)
            {
                return null;
            }

            // True when issuance was not already deferred at Begin; only then does this operation
            // own the deferral, and its barrier is released immediately.
            var submittedStableMotionIssuance = !state.IsMotionIssuanceDeferred;
            // The pre-increment gives each Begin a revision one higher than the previous one, so a
            // key from an earlier reservation never equals the current key.
            var key = new StableConvergenceKey(state.Generation, ++state.NextStableConvergenceRevision);
            state.ActiveStableConvergence = new StableConvergenceOperation(
                key, origin, state.PostureIntentRevision, submittedStableMotionIssuance)
            {
                IssuanceBarrierReleased = submittedStableMotionIssuance
            };
            // Motion issuance stays deferred while the reservation lasts, and resume-ready is
            // cleared only when this operation took over issuance.
            state.IsMotionIssuanceDeferred = true;
            if (submittedStableMotionIssuance) state.IsMotionIssuanceResumeReady = false;
            return key;
        }
    }

    /// <summary>Atomically commits one complete spans-only stable plan to the current successor/issuance pipeline.</summary>
    internal bool CompleteStableConvergence(
        CharacterRendererTarget target, StableConvergenceKey key, StableConvergencePlan plan)
    {
        key.Validate();
        ArgumentNullException.ThrowIfNull(plan);
        // A landing plan counts only when its attempt key has the same generation as the
        // reservation. For example, key generation 7 with a landing generation of 6 maps to
        // Unspecified and returns false, and the reservation stays open.
        var desiredPosture = plan switch
        {
            StableStandingPlan => MotionPosture.Standing,
            StableLandingPlan landing when landing.LandingAttemptKey.TargetGeneration == key.TargetGeneration =>
                MotionPosture.Sitting,
            _ => MotionPosture.Unspecified
        };
        if (desiredPosture == MotionPosture.Unspecified) return false;

        RendererOwnerLease lease;
        IReadOnlyList<MotionStateDefinition> definitions;
        MotionStateDefinition definition;
        lock (_gate)
        {
            var state = GetState(target);
            // A non-null Plan means the reservation was already completed, so a repeated Complete
            // call fails here.
            if (state.ActiveStableConvergence is not { } active || active.Key != key || active.Plan != null
                || state.Generation != key.TargetGeneration || !state.IsActive || !state.OwnerLease.HasValue)
            {
                return false;
            }
            lease = state.OwnerLease.Value;
            // Only the first and last planned definitions are used: the last is the final posture
            // motion, and the first becomes TransitionDefinition when the planner returns more
            // than one.
            definitions = _postureMotionPlanner.Plan(state.CurrentPosture, desiredPosture, state.Activity);
            definition = definitions[definitions.Count - 1];
        }

        // The lease check and base-snapshot lookup run outside the lock; if either fails, the
        // reservation is aborted as Failed before returning false.
        if (!_renderer.IsCurrentOwnerLease(lease) || !_playback.TryResolveBaseSnapshot(lease, definition.Key, out var reservedBase)
            || reservedBase == null)
        {
            AbortStableConvergence(target, key, StableConvergenceAbortReason.Failed);
            return false;
        }

        bool wholePlanStarted = false;
        // State may have changed while the lock was released, so everything is checked again, now
        // requiring the same lease and no successor or drag completion. A failure here returns
        // false without aborting the reservation.
        lock (_gate)
        {
            var state = GetState(target);
            if (state.ActiveStableConvergence is not { } active || active.Key != key || active.Plan != null
                || state.Generation != key.TargetGeneration || !state.IsActive
                || state.OwnerLease != lease || state.ActivePostureSuccessor != null || state.ActiveDragCompletion != null)
            {
                return false;
            }
            // The stable plan overwrites the desired posture only if no newer posture intent has
            // arrived since Begin, and the intent revision advances only when the value actually
            // changes.
            if (state.PostureIntentRevision == active.PostureIntentRevisionAtBegin)
            {
                if (state.DesiredPosture != desiredPosture) state.PostureIntentRevision++;
                state.DesiredPosture = desiredPosture;
            }
            var requestId = ++state.PostureTransitionRequestId;
            var intent = new PostureSuccessorIntent(state.Generation, state.MotionIntentRevision, desiredPosture);
            var cancellation = new CancellationTokenSource();
            var transaction = new PostureSuccessorTransaction(++state.NextPostureSuccessorId, state.Generation,
                requestId, state.CurrentPosture, desiredPosture, definition, intent, lease, previewIssuanceToken: null)
            {
                ReservedBase = reservedBase,
                StableConvergence = active,
                TransitionDefinition = definitions.Count > 1 ? definitions[0] : null
            };
            // Setting Plan marks the reservation as completed and links it to the new successor
            // transaction that becomes the target's active successor.
            active.Plan = plan;
            active.Successor = transaction;
            state.ActivePostureSuccessor = transaction;
            state.TransitionTarget = desiredPosture;
            state.PostureTransitionCancellation = cancellation;
            // Execution starts only if the helper reports that the whole plan has started;
            // otherwise the transaction stays installed without being run here.
            wholePlanStarted = TryMarkStableSuccessorStartedLocked(state, active);
        }
        // The successor is executed as a tracked task outside the lock.
        if (wholePlanStarted) StartTracked(() => ExecutePostureSuccessorAsync(target));
        return true;
    }

    /// <summary>Routes failure or close-invalid cancellation through the same retirement and anchor cleanup.</summary>
    internal bool AbortStableConvergence(
        CharacterRendererTarget target, StableConvergenceKey key, StableConvergenceAbortReason reason)
    {
        // An undefined reason throws; an unknown or outdated key returns false and changes
        // nothing.
        key.Validate();
        if (!Enum.IsDefined(reason)) throw new ArgumentOutOfRangeException(nameof(reason));
        StableConvergenceCleanup cleanup;
        lock (_gate)
        {
            var state = GetState(target);
            if (state.ActiveStableConvergence is not { } operation || operation.Key != key) return false;
            // The operation is consumed under the lock, and the cleanup it returns is executed
            // after the lock is released.
            cleanup = ConsumeStableConvergenceLocked(state, operation, reason);
        }
        ExecuteStableConvergenceCleanup(target, cleanup);
        return true;
    }

    /// <summary>Cancels the stable convergence that is current under the gate, if any.</summary>
    private void AbortCurrentStableConvergence(CharacterRendererTarget target, StableConvergenceAbortReason reason)
    {
        StableConvergenceKey? key;
        // The key is read under the lock and the abort runs after the lock is released; if another
        // reservation replaces it in between, AbortStableConvergence rejects the stale key and
        // returns false.
        lock (_gate) key = GetState(target).ActiveStableConvergence?.Key;
        if (key.HasValue) AbortStableConvergence(target, key.Value, reason);
    }

    /// <summary>Reads the immutable settled snapshot for host geometry/confirmation evaluation.</summary>
    internal CommittedGroundingSnapshot GetCommittedGroundingSnapshot(CharacterRendererTarget target)
    {
        lock (_gate) return GetState(target).CommittedGrounding;
    }

    /// <summary>Stores the target-owned policy used by local confirmation completion.</summary>
    internal void ConfigureNativeWindowLandingPresentationPolicy(INativeWindowLandingPresentationPolicy policy)
    {
        // A later call replaces the stored policy; the argument is stored without a null check.
        lock (_gate) _nativeWindowLandingPresentationPolicy = policy;
    }

    /// <summary>
    /// Completes a pending landing presentation by committing the successor base; returns false
    /// when the pending item no longer matches the current transaction.
    /// </summary>
    internal bool AcceptNativeWindowLandingPresentation(NativeWindowLandingPresentationPending pending)
    {
        ArgumentNullException.ThrowIfNull(pending);
        pending.Validate();
        SuccessorBaseCommitEffects? effects = null;
        lock (_gate)
        {
            var state = GetState(pending.Target);
            // A mismatched or outdated pending item leaves all state unchanged.
            if (!TryGetCurrentNativeWindowLandingPresentationLocked(state, pending, out var playback,
                out var transaction))
            {
                return false;
            }
            // The grounding snapshot is taken from the playback before its role is changed below.
            state.CommittedGrounding = CreateCommittedGroundingSnapshot(playback);
            // The successor playback becomes an ordinary base that is playing, with its successor
            // link detached.
            state.CurrentPlayback = playback with
            {
                Role = ActivePlaybackRole.OrdinaryBase,
                Phase = ActivePlaybackPhase.Playing,
                PostureSuccessor = null
            };
            // Clears the transaction's pending presentation before the successor base is
            // committed.
            transaction.PresentationPending = null;
            effects = CommitSuccessorBaseLocked(pending.Target, state, playback, transaction);
        }
        // Commit effects are dispatched outside the lock, like every other callback in this class.
        DispatchSuccessorBaseCommit(pending.Target, effects);
        return true;
    }

    /// <summary>
    /// Refuses a pending landing presentation by consuming the operation that owns its transaction.
    /// </summary>
    internal bool RejectNativeWindowLandingPresentation(NativeWindowLandingPresentationPending pending)
    {
        ArgumentNullException.ThrowIfNull(pending);
        pending.Validate();
        DragCompletionCleanup? dragCleanup = null;
        StableConvergenceCleanup? stableCleanup = null;
        lock (_gate)
        {
            var state = GetState(pending.Target);
            if (!TryGetCurrentNativeWindowLandingPresentationLocked(state, pending, out _, out var transaction))
            {
                return false;
            }
            // A drag completion takes precedence and is consumed as ReleaseFailed; only when there
            // is none is a stable convergence consumed as Failed.
            if (transaction.DragCompletion is { } drag)
            {
                dragCleanup = ConsumeDragCompletionLocked(
                    state, drag, DragCompletionAbortReason.ReleaseFailed);
            }
            else if (transaction.StableConvergence is { } stable)
            {
                stableCleanup = ConsumeStableConvergenceLocked(
                    state, stable, StableConvergenceAbortReason.Failed);
            }
        }
        if (dragCleanup != null)
        {
            // Drag cleanup also cancels the current playback.
            ExecuteDragCompletionCleanup(pending.Target, dragCleanup, cancelPlayback: true);
            return true;
        }
        if (stableCleanup != null)
        {
            ExecuteStableConvergenceCleanup(pending.Target, stableCleanup);
            return true;
        }
        // Reached when the matching transaction has neither a drag nor a stable owner; the call
        // returns false and nothing was consumed.
        return false;
    }
}
