/*
 * Coordinates the three renderer targets (Desktop, Preview and Wizard). Each target has its own
 * endpoint object that holds pending commands and reload-lifecycle state, and a shared target
 * state store tracks owner leases, desired state and the Preview mode. Every read or change of
 * that shared state happens inside `lock (_gate)`. Event publishing, observer callbacks and
 * `RequestFlush` run only after the lock is released. Receipts arriving from the renderer are
 * accepted only when they match the current owner lease, presentation, issuance and endpoint
 * correlation. The Preview mutators follow one pattern: change the store, prune or queue Preview
 * commands on `Applied`, then notify.
 */
using System.Diagnostics.CodeAnalysis;






using System.Text.Json;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.Display.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

public sealed partial class CharacterRendererSession : IAsyncDisposable, IRendererModelContextTransport
{
    /// <summary>
    /// Decides per target whether grounding is presented as a native window. The constructor
    /// rejects null, so `UsesNativeWindowPresentation` can always call it.
    /// </summary>
    private readonly IRendererGroundingPresentationModeResolver _groundingPresentationModeResolver;
    /// <summary>
    /// Its `BaseUri` feeds `Address`. While `BaseUri` is null, `Address` reports a bare loopback
    /// URI instead.
    /// </summary>
    private readonly CharacterRendererAssetServer _assetServer = new();
    /// <summary>
    /// The constructor fills one entry for each of the three targets. The `_endpoints[target]`
    /// lookups below rely on that, and would throw for a target without an entry.
    /// </summary>
    private readonly Dictionary<CharacterRendererTarget, RendererEndpoint> _endpoints = new();
    /// <summary>
    /// Holds per-target owner leases, desired state and the Preview readiness, calibration and
    /// suspension state. Every access in this code is made while holding `_gate`.
    /// </summary>
    private readonly RendererTargetStateStore _targetStateStore = new();
    private readonly HashSet<RendererOwnerLease> _pendingOwnerActivations = [];
    private readonly Dictionary<CharacterRendererTarget, RendererModelRecoveryRequest>
        _pendingNormalMotionRecoveries = [];
    /// <summary>
    /// Guards `_targetStateStore` and the mutable endpoint fields. Handlers and flushes are invoked
    /// after leaving the lock, so subscriber code never runs while `_gate` is held.
    /// </summary>
    private readonly object _gate = new();
    private readonly CharacterWindowDragCoordinator _rendererDragCoordinator = new("renderer");
    private const int RendererReadyFallbackDelayMilliseconds = 250;
    private const int RendererBridgeProbeRetryDelayMilliseconds = 250;
    private const int PreviewPageLeaveCleanupTimeoutMilliseconds = 1000;
    /// <summary>
    /// Captured under the lock when `BeginPreviewCalibration` applies, then invoked after the lock
    /// is released.
    /// </summary>
    private Action? _previewCalibrationBegunObserverForTesting;
    /// <summary>
    /// A hook that is stored here and not read anywhere in the code shown.
    /// </summary>
    private Action<RendererModelContextTransportEnqueueAttempt>?
        _beforeModelContextTransportEnqueueForTesting;
    private CharacterRendererTarget _activeTarget;
    private bool _nativeWindowDragActive;
    public event Action<string>? StatusChanged;
    public event Action<CharacterRendererTarget>? CharacterClicked;
    public event Action<RendererCharacterContextMenuRequestEvent>? CharacterContextMenuRequested;
    public event Action<RendererCharacterDisplayScaleRequestEvent>? CharacterDisplayScaleRequested;
    public event Action<RendererPointerHitStateEvent>? PointerHitStateChanged;
    public event Action<CharacterRendererTarget>? PointerHitStateInvalidated;
    public event Action<RendererPointerCaptureStateEvent>? PointerCaptureStateChanged;
    public event Action<CharacterRendererTarget, bool>? CharacterDragStateChanged;
    public event Action<RendererDomDragStateEvent>? RendererDomDragStateChanged;
    public event Action<ScreenPoint>? WindowMoved;
    public event Action<WindowInteractionStateEvent>? WindowInteractionStateChanged;
    public event Action<VrmLoadStateEvent>? VrmLoadStateChanged;
    public event Action<CharacterPresentedEvent>? CharacterPresented;
    public event Action<PreviewPresentationPreparedEvent>? PreviewPresentationPrepared;
    public event Action<PreviewFramePresentedEvent>? PreviewFramePresented;
    public event Action<PreviewFramePresentationInvalidatedEvent>? PreviewFramePresentationInvalidated;
    public event Action<MotionPlaybackStateEvent>? MotionPlaybackStateChanged;
    public event Action<MotionWindowPresentationEvent>? MotionWindowPresentationChanged;
    public event Action<CharacterVisualTopEvent>? CharacterVisualTopChanged;
    public event Action<CharacterRendererTarget, StageGroundingProjection>?
        StageGroundingProjectionChanged;
    public event Action<PreviewImageCaptureStateEvent>? PreviewImageCaptureStateChanged;
    public event Action<ExpressionPlaybackStateEvent>? ExpressionPlaybackStateChanged;
    public event Action<VrmExpressionCatalogEvent>? VrmExpressionCatalogChanged;
    public event Action<RendererOwnerLease, string>? WizardOverlayNameChanged;
    public event Action<RendererOwnerLease>? WizardOverlayCompleteRequested;
    public event Action<RendererOwnerLease>? WizardOverlayEnterDetailsRequested;
    public event Action<RendererOwnerLease>? WizardOverlayReplayGreetingRequested;
    public event Action<CharacterRendererTarget, string>? CommandQueued;
    public event Action<CharacterRendererTarget, EndpointResetOperationSnapshot>? TransportResetStarted;
    public event Action<FreshRendererModelContextRequest>? FreshLatestModelContextRequested;
    public event Action<RendererOwnerLease>? RendererOwnerActivated;
    public event Action<RendererOwnerLease>? RendererOwnerDeactivated;

    /// <summary>
    /// Raised after a Preview mutation moves the owner from not-normal to normal motion and an
    /// issuance token could be captured.
    /// </summary>
    internal event Action<RendererNormalMotionIssuanceToken>? PreviewNormalMotionIssuanceReady;

    /// <summary>
    /// Starting desktop position, (100, 100), until another value is recorded.
    /// </summary>
    private ScreenPoint _lastDesktopPosition = new() { X = 100, Y = 100 };

    /// <summary>
    /// Uses the resolver chosen for the running platform. The internal overload below lets callers
    /// supply their own resolver.
    /// </summary>
    public CharacterRendererSession()
        : this(RendererGroundingPresentationModeResolver.CreateForCurrentPlatform()) { }

    internal CharacterRendererSession(
        IRendererGroundingPresentationModeResolver groundingPresentationModeResolver)
    {
        // Fails fast on a null resolver, because every call to `UsesNativeWindowPresentation`
        // dereferences it.
        _groundingPresentationModeResolver =
            groundingPresentationModeResolver
            ?? throw new ArgumentNullException(nameof(groundingPresentationModeResolver));
        // Registers an endpoint for each target up front, so later indexing by Desktop, Preview or
        // Wizard finds an entry.
        _endpoints[CharacterRendererTarget.Desktop] = new(CharacterRendererTarget.Desktop);
        _endpoints[CharacterRendererTarget.Preview] = new(CharacterRendererTarget.Preview);
        _endpoints[CharacterRendererTarget.Wizard] = new(CharacterRendererTarget.Wizard);
        // Constructed after the endpoints exist and handed this session.
        ExpressionPlayer = new ExpressionPlayer(this);
    }

    public string SessionId { get; } = "taldevan-web-renderer";
    public string Token { get; } = "local";
    public Uri Address => _assetServer.BaseUri ?? new Uri("http://127.0.0.1/");
    public ExpressionPlayer ExpressionPlayer { get; }

    /// <summary>
    /// True only when the resolver returns `NativeWindow` for this target. Every other mode yields
    /// false.
    /// </summary>
    internal bool UsesNativeWindowPresentation(CharacterRendererTarget target)
    {
        return _groundingPresentationModeResolver.Resolve(target)
            == RendererGroundingPresentationMode.NativeWindow;
    }

    /// <summary>
    /// Reads the store's Preview owner snapshot under `_gate`, so the value is never observed while
    /// another thread is halfway through a mutation.
    /// </summary>
    public PreviewOwnerSnapshot PreviewOwner
    {
        get
        {
            lock (_gate)
            {
                return _targetStateStore.PreviewOwner;
            }
        }
    }

    public RendererOwnerSnapshot GetOwnerSnapshot(CharacterRendererTarget target)
    {
        lock (_gate)
        {
            return _targetStateStore.GetOwnerSnapshot(target);
        }
    }

    public bool TryGetCurrentOwnerLease(
        CharacterRendererTarget target,
        out RendererOwnerLease ownerLease)
    {
        lock (_gate)
        {
            return _targetStateStore.TryGetActiveLease(target, out ownerLease);
        }
    }

    /// <summary>
    /// Returns 0 when the target has no active lease. Otherwise it asks the target's endpoint for
    /// the revision recorded for that lease. For example, a target that has no owner yet reports 0.
    /// </summary>
    internal long GetLatestAcceptedMotionWindowPresentationRevision(CharacterRendererTarget target)
    {
        lock (_gate)
        {
            return _targetStateStore.TryGetActiveLease(target, out var ownerLease)
                ? _endpoints[target].GetLatestAcceptedMotionWindowPresentationRevision(ownerLease)
                : 0;
        }
    }

    /// <summary>
    /// Same shape as the motion-window revision query: 0 without an active lease, otherwise the
    /// endpoint's value for that lease.
    /// </summary>
    internal long GetLatestAcceptedCharacterVisualTopRevision(
        CharacterRendererTarget target)
    {
        lock (_gate)
        {
            return _targetStateStore.TryGetActiveLease(target, out var ownerLease)
                ? _endpoints[target].GetLatestAcceptedCharacterVisualTopRevision(ownerLease)
                : 0;
        }
    }

    /// <summary>
    /// Fails with a default correlation when the lease is no longer current. On success it pairs
    /// the lease with the lifecycle's `CurrentEndpoint` as it stood at capture time.
    /// </summary>
    internal bool TryCaptureModelContextTransportCorrelation(
        RendererOwnerLease ownerLease,
        out RendererModelContextTransportCorrelation correlation)
    {
        lock (_gate)
        {
            if (!IsCurrentOwnerLeaseUnsafe(ownerLease))
            {
                correlation = default;
                return false;
            }

            var endpoint = _endpoints[ownerLease.Target];
            // CurrentEndpoint is the Session's target-independent lifecycle authority for a reload generation,
            // including while Preview/Wizard still have no WebView2 document endpoint.
            correlation = new RendererModelContextTransportCorrelation(
                ownerLease,
                endpoint.Lifecycle.CurrentEndpoint);
            return true;
        }
    }

    /// <summary>
    /// Locked wrapper around `IsCurrentOwnerLeaseUnsafe`, which must only run with `_gate` held.
    /// </summary>
    public bool IsCurrentOwnerLease(RendererOwnerLease ownerLease)
    {
        lock (_gate)
        {
            return IsCurrentOwnerLeaseUnsafe(ownerLease);
        }
    }

    public bool IsCurrentPreviewPresentationPreparedReceipt(
        PreviewPresentationPreparedEvent prepared)
    {
        // These checks need no shared state, so they run before taking the lock. The target string
        // is compared case-insensitively against Preview's JSON name, the lease must target
        // Preview, and the endpoint token and presentation id must be non-blank. Any failure
        // returns false at once.
        ArgumentNullException.ThrowIfNull(prepared);

        if (!string.Equals(
                prepared.Target,
                ToJsonTarget(CharacterRendererTarget.Preview),
                StringComparison.OrdinalIgnoreCase)
            || prepared.Correlation.OwnerLease.Target != CharacterRendererTarget.Preview
            || string.IsNullOrWhiteSpace(prepared.Correlation.RendererEndpointToken)
            || string.IsNullOrWhiteSpace(prepared.PresentationId))
        {
            return false;
        }

        lock (_gate)
        {
            return IsCurrentPreviewPresentationPreparedReceiptUnsafe(prepared);
        }
    }

    /// <summary>
    /// The caller must hold `_gate`. The receipt's lease must equal the active Preview lease, and
    /// the desired Preview presentation id must match the receipt ordinally. The document endpoint
    /// must also be the lifecycle's current endpoint. Finally, the active event correlation's
    /// token, lease and endpoint must all match the receipt and that current endpoint. A receipt
    /// from before a reload fails the endpoint checks and returns false.
    /// </summary>
    private bool IsCurrentPreviewPresentationPreparedReceiptUnsafe(
        PreviewPresentationPreparedEvent prepared)
    {
        var correlation = prepared.Correlation;
        var endpoint = _endpoints[CharacterRendererTarget.Preview];
        if (string.Equals(
                prepared.Target,
                ToJsonTarget(CharacterRendererTarget.Preview),
                StringComparison.OrdinalIgnoreCase)
            && _targetStateStore.TryGetActiveLease(
                CharacterRendererTarget.Preview,
                out var activeLease)
            && activeLease == correlation.OwnerLease
            && _targetStateStore.TryGetDesiredState(
                CharacterRendererTarget.Preview,
                out var previewDesiredState)
            && previewDesiredState?.PreviewPresentation is { } desiredPresentation
            && string.Equals(
                desiredPresentation.PresentationId,
                prepared.PresentationId,
                StringComparison.Ordinal)
            && endpoint.DocumentEndpoint == endpoint.Lifecycle.CurrentEndpoint
            && endpoint.ActiveRendererEndpointEventCorrelation is { } activeCorrelation
            && string.Equals(
                activeCorrelation.Token.Value,
                correlation.RendererEndpointToken,
                StringComparison.Ordinal)
            && activeCorrelation.OwnerLease == correlation.OwnerLease
            && activeCorrelation.Endpoint == correlation.Endpoint
            && activeCorrelation.Endpoint == endpoint.Lifecycle.CurrentEndpoint
            && endpoint.DocumentEndpoint == activeCorrelation.Endpoint)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Applies the prepared-receipt prechecks plus a non-blank `PlaybackId`. Like that query, it
    /// only validates and changes no state.
    /// </summary>
    public bool IsCurrentPreviewFramePresentedReceipt(PreviewFramePresentedEvent presented)
    {
        ArgumentNullException.ThrowIfNull(presented);
        var correlation = presented.Correlation;
        if (!string.Equals(
                presented.Target,
                ToJsonTarget(CharacterRendererTarget.Preview),
                StringComparison.OrdinalIgnoreCase)
            || correlation.OwnerLease.Target != CharacterRendererTarget.Preview
            || string.IsNullOrWhiteSpace(correlation.RendererEndpointToken)
            || string.IsNullOrWhiteSpace(presented.PresentationId)
            || string.IsNullOrWhiteSpace(presented.PlaybackId))
        {
            return false;
        }

        lock (_gate)
        {
            return IsCurrentPreviewFramePresentedReceiptUnsafe(presented);
        }
    }

    /// <summary>
    /// This accepts a frame receipt at most once. Clearing the expected issuance and playback under
    /// the same lock means a duplicate receipt fails the expectation check on its next call and
    /// returns false; the presentation stays expected, so the next fenced playback's frame (a new
    /// issuance, as after a calibration) is accepted too.
    /// </summary>
    public bool TryAcceptPreviewFramePresentedReceipt(
        PreviewFramePresentedEvent presented)
    {
        // The endpoint is fetched before the lock. Only its mutable fields are touched inside the
        // lock.
        ArgumentNullException.ThrowIfNull(presented);
        var endpoint = _endpoints[CharacterRendererTarget.Preview];
        string command;
        bool shouldFlush;
        lock (_gate)
        {
            // Re-validates under the lock, so the check and the clearing of the expectation below
            // happen as one step.
            if (!IsCurrentPreviewFramePresentedReceiptUnsafe(presented))
            {
                return false;
            }

            var correlation = presented.Correlation;
            // The acknowledgement echoes the presentation id, the playback id and the issuance
            // revision derived from the receipt's normal-motion token.
            command = JsonSerializer.Serialize(
                new
                {
                    type = "ackPreviewFramePresented",
                    presentationId = presented.PresentationId,
                    playbackId = presented.PlaybackId,
                    issuanceRevision =
                        ToRendererNormalMotionIssuanceRevision(
                            correlation.NormalMotionIssuanceToken)
                },
                JsonOptions);
            // The ack is bound to the receipt's endpoint, lease and issuance token rather than the
            // current ones. All three were just shown to match the current state.
            endpoint.Pending.Add(new PendingRendererCommand(
                correlation.Endpoint,
                correlation.OwnerLease,
                command,
                NormalMotionIssuanceToken:
                    correlation.NormalMotionIssuanceToken));
            endpoint.PreviewFrameExpectationIssuance = null;
            endpoint.ExpectedPreviewFramePlaybackId = null;
            // `CanSend` is sampled under the lock. When it is false, the ack stays in `Pending`
            // and no flush is requested here.
            shouldFlush = endpoint.CanSend;
        }

        // The queued command is published even when no flush follows.
        PublishCommandQueued(CharacterRendererTarget.Preview, command);
        if (shouldFlush)
        {
            RequestFlush(endpoint);
        }

        return true;
    }

    /// <summary>
    /// The caller must hold `_gate`. Beyond the prepared-receipt rules, the issuance token's lease
    /// must equal the receipt's lease, and the endpoint's expected presentation id, issuance and
    /// playback id must all equal the receipt's. `CanIssueNormalMotion` must also still hold for
    /// the token. After a calibration replaces the issuance, an older frame receipt fails the
    /// issuance match.
    /// </summary>
    private bool IsCurrentPreviewFramePresentedReceiptUnsafe(
        PreviewFramePresentedEvent presented)
    {
        var correlation = presented.Correlation;
        var endpoint = _endpoints[CharacterRendererTarget.Preview];
        if (_targetStateStore.TryGetActiveLease(
                CharacterRendererTarget.Preview,
                out var activeLease)
            && activeLease == correlation.OwnerLease
            && correlation.NormalMotionIssuanceToken.OwnerLease == correlation.OwnerLease
            && _targetStateStore.TryGetDesiredState(
                CharacterRendererTarget.Preview,
                out var previewDesiredState)
            && previewDesiredState?.PreviewPresentation is { } desiredPresentation
            && string.Equals(
                desiredPresentation.PresentationId,
                presented.PresentationId,
                StringComparison.Ordinal)
            && string.Equals(
                endpoint.PreviewFrameExpectationPresentationId,
                presented.PresentationId,
                StringComparison.Ordinal)
            && endpoint.PreviewFrameExpectationIssuance
                == correlation.NormalMotionIssuanceToken
            && string.Equals(
                endpoint.ExpectedPreviewFramePlaybackId,
                presented.PlaybackId,
                StringComparison.Ordinal)
            && _targetStateStore.CanIssueNormalMotion(
                correlation.NormalMotionIssuanceToken)
            && endpoint.DocumentEndpoint == endpoint.Lifecycle.CurrentEndpoint
            && endpoint.ActiveRendererEndpointEventCorrelation is { } activeCorrelation
            && string.Equals(
                activeCorrelation.Token.Value,
                correlation.RendererEndpointToken,
                StringComparison.Ordinal)
            && activeCorrelation.OwnerLease == correlation.OwnerLease
            && activeCorrelation.Endpoint == correlation.Endpoint
            && activeCorrelation.Endpoint == endpoint.Lifecycle.CurrentEndpoint
            && endpoint.DocumentEndpoint == activeCorrelation.Endpoint)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The store decides whether the suspension applies. Only on `Applied` are Preview commands
    /// pruned and a suspension fence queued. Otherwise `fenceUpdate` stays null when it is
    /// published.
    /// </summary>
    internal RendererOwnerMutationOutcome SuspendPreviewForModelContextPending(
        RendererOwnerLease ownerLease)
    {
        PreviewFrameFenceUpdate? fenceUpdate = null;
        RendererOwnerMutationOutcome outcome;
        lock (_gate)
        {
            outcome = _targetStateStore.SuspendPreviewForModelContextPending(ownerLease);
            if (outcome == RendererOwnerMutationOutcome.Applied)
            {
                RemoveUndeliverableCommands(_endpoints[CharacterRendererTarget.Preview]);
                // Bypasses CanSend/BridgeReady by design: this race exception must ride an already-armed
                // owner-current endpoint and clear stale PreviewFrameExpectation without waiting for bridge.
                fenceUpdate = QueuePreviewFrameSuspensionUnsafe(ownerLease);
            }
        }

        // Published after the lock is released, so fence subscribers never run while `_gate` is
        // held.
        PublishPreviewFrameFenceUpdate(fenceUpdate);
        return outcome;
    }

    /// <summary>
    /// The expectation is keyed by the lease, the raw lifecycle generation value and the model
    /// identity. A null identity throws before any state changes.
    /// </summary>
    internal RendererOwnerMutationOutcome RegisterPreviewResidentContextExpectation(
        RendererOwnerLease ownerLease,
        EndpointLifecycleGeneration endpointLifecycleGeneration,
        ModelIntentIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        lock (_gate)
        {
            var outcome = _targetStateStore.RegisterPreviewResidentContextExpectation(
                ownerLease,
                endpointLifecycleGeneration.Value,
                identity);
            if (outcome == RendererOwnerMutationOutcome.Applied)
            {
                // Pruning happens only when the store applied the registration. Rejected calls
                // leave the Preview endpoint's commands untouched.
                RemoveUndeliverableCommands(_endpoints[CharacterRendererTarget.Preview]);
            }

            return outcome;
        }
    }

    /// <summary>
    /// The store checks the proof and the expected normal-motion issuance. On `Applied`, Preview
    /// commands are pruned and the test observer is captured for invocation after unlocking.
    /// </summary>
    internal RendererOwnerMutationOutcome BeginPreviewCalibration(
        RendererOwnerLease ownerLease,
        RendererResidentContextProof proof,
        RendererNormalMotionIssuanceToken expectedNormalMotionIssuance)
    {
        ArgumentNullException.ThrowIfNull(proof);
        RendererOwnerMutationOutcome outcome;
        Action? observer = null;
        lock (_gate)
        {
            outcome = _targetStateStore.BeginPreviewCalibration(
                ownerLease,
                proof,
                expectedNormalMotionIssuance);
            if (outcome == RendererOwnerMutationOutcome.Applied)
            {
                RemoveUndeliverableCommands(_endpoints[CharacterRendererTarget.Preview]);
                observer = _previewCalibrationBegunObserverForTesting;
            }
        }

        observer?.Invoke();
        return outcome;
    }

    internal RendererOwnerMutationOutcome MarkPreviewReady(
        RendererOwnerLease ownerLease,
        RendererResidentContextProof proof)
    {
        ArgumentNullException.ThrowIfNull(proof);
        RendererOwnerMutationOutcome outcome;
        RendererNormalMotionIssuanceToken? issuanceReady = null;
        lock (_gate)
        {
            // Sampled before the mutation, so the issuance-ready event fires only on a transition
            // into normal motion. If the owner was already normal, no event is published.
            var wasNormal = _targetStateStore.CanIssueNormalMotion(ownerLease);
            outcome = _targetStateStore.MarkPreviewReady(ownerLease, proof);
            if (outcome == RendererOwnerMutationOutcome.Applied
                && !wasNormal
                && _targetStateStore.TryCaptureNormalMotionIssuance(
                    ownerLease,
                    out var issuance))
            {
                issuanceReady = issuance;
            }
        }

        if (issuanceReady is { } readyIssuance)
        {
            PublishPreviewNormalMotionIssuanceReady(readyIssuance);
        }

        return outcome;
    }

    /// <summary>
    /// Same sequence as the model-context-pending suspension: store mutation, pruning and a
    /// suspension fence on `Applied`, then publication outside the lock.
    /// </summary>
    internal RendererOwnerMutationOutcome SuspendPreviewForNoMatchingResident(
        RendererOwnerLease ownerLease)
    {
        PreviewFrameFenceUpdate? fenceUpdate = null;
        RendererOwnerMutationOutcome outcome;
        lock (_gate)
        {
            outcome = _targetStateStore.SuspendPreviewForNoMatchingResident(ownerLease);
            if (outcome == RendererOwnerMutationOutcome.Applied)
            {
                RemoveUndeliverableCommands(_endpoints[CharacterRendererTarget.Preview]);
                fenceUpdate = QueuePreviewFrameSuspensionUnsafe(ownerLease);
            }
        }

        PublishPreviewFrameFenceUpdate(fenceUpdate);
        return outcome;
    }

    /// <summary>
    /// Captures a calibration issuance token for the lease under the lock. It returns false when
    /// the store refuses.
    /// </summary>
    internal bool TryCapturePreviewCalibrationIssuance(
        RendererOwnerLease ownerLease,
        out RendererPreviewCalibrationIssuanceToken token)
    {
        lock (_gate)
        {
            return _targetStateStore.TryCapturePreviewCalibrationIssuance(ownerLease, out token);
        }
    }

    /// <summary>
    /// Checks whether a previously captured calibration token is still issuable in the current
    /// store state.
    /// </summary>
    internal bool IsCurrentPreviewCalibrationIssuance(
        RendererPreviewCalibrationIssuanceToken token)
    {
        lock (_gate)
        {
            return _targetStateStore.CanIssuePreviewCalibration(token);
        }
    }

    /// <summary>
    /// Requires a proof, then shares the core path with the proof-less restore.
    /// </summary>
    internal RendererOwnerMutationOutcome RestorePreviewNormal(
        RendererOwnerLease ownerLease,
        RendererResidentContextProof proof)
    {
        ArgumentNullException.ThrowIfNull(proof);
        return RestorePreviewNormalCore(ownerLease, proof);
    }

    /// <summary>
    /// Passing a null proof makes the core call the store's without-resident-context restore.
    /// </summary>
    internal RendererOwnerMutationOutcome RestorePreviewNormalWithoutResidentContext(
        RendererOwnerLease ownerLease)
    {
        return RestorePreviewNormalCore(ownerLease, residentContextProof: null);
    }

    /// <summary>
    /// Unlike the core restore, this path never publishes an issuance-ready event. An unapplied
    /// outcome returns before any command is built or published.
    /// </summary>
    internal RendererOwnerMutationOutcome RestorePreviewNormalPendingModelContext(
        RendererOwnerLease ownerLease)
    {
        var endpoint = _endpoints[CharacterRendererTarget.Preview];
        string? command = null;
        var shouldFlush = false;
        RendererOwnerMutationOutcome outcome;
        lock (_gate)
        {
            outcome = _targetStateStore.RestorePreviewNormalPendingModelContext(ownerLease);
            if (outcome != RendererOwnerMutationOutcome.Applied)
            {
                return outcome;
            }

            // Calibration commands are removed before the normal-stage command is queued, so the
            // queue ends with the normal stage.
            RemovePreviewCalibrationCommandsUnsafe(endpoint);
            (command, shouldFlush) = QueuePreviewNormalStageUnsafe(endpoint, ownerLease);
        }

        PublishCommandQueued(CharacterRendererTarget.Preview, command);
        if (shouldFlush)
        {
            RequestFlush(endpoint);
        }

        return outcome;
    }

    /// <summary>
    /// Order after the lock: queued command, then the issuance-ready event, then the flush. The
    /// early return on a non-`Applied` outcome skips all three.
    /// </summary>
    private RendererOwnerMutationOutcome RestorePreviewNormalCore(
        RendererOwnerLease ownerLease,
        RendererResidentContextProof? residentContextProof)
    {
        RendererOwnerMutationOutcome outcome;
        RendererNormalMotionIssuanceToken? issuanceReady = null;
        // Starts empty, but is only published on the applied path, where
        // `QueuePreviewNormalStageUnsafe` has replaced it.
        var command = string.Empty;
        var shouldFlush = false;
        var endpoint = _endpoints[CharacterRendererTarget.Preview];
        lock (_gate)
        {
            // Captured before the restore so the issuance-ready event marks only a change from
            // not-normal to normal.
            var wasNormal = _targetStateStore.CanIssueNormalMotion(ownerLease);
            outcome = residentContextProof is null
                ? _targetStateStore.RestorePreviewNormalWithoutResidentContext(ownerLease)
                : _targetStateStore.RestorePreviewNormal(ownerLease, residentContextProof);
            if (outcome != RendererOwnerMutationOutcome.Applied)
            {
                return outcome;
            }

            RemovePreviewCalibrationCommandsUnsafe(endpoint);
            (command, shouldFlush) = QueuePreviewNormalStageUnsafe(endpoint, ownerLease);
            if (!wasNormal
                && _targetStateStore.TryCaptureNormalMotionIssuance(
                    ownerLease,
                    out var issuance))
            {
                issuanceReady = issuance;
            }
        }

        PublishCommandQueued(CharacterRendererTarget.Preview, command);
        if (issuanceReady is { } readyIssuance)
        {
            PublishPreviewNormalMotionIssuanceReady(readyIssuance);
        }

        if (shouldFlush)
        {
            RequestFlush(endpoint);
        }

        return outcome;
    }

    /// <summary>
    /// Lease-based check under the lock. The token overload below also pins a specific issuance.
    /// </summary>
    internal bool CanIssueNormalMotion(RendererOwnerLease ownerLease)
    {
        lock (_gate)
        {
            return _targetStateStore.CanIssueNormalMotion(ownerLease);
        }
    }

    /// <summary>
    /// Captures the current normal-motion issuance token for the lease. It fails when the store
    /// does not allow normal motion.
    /// </summary>
    internal bool TryCaptureNormalMotionIssuance(
        RendererOwnerLease ownerLease,
        out RendererNormalMotionIssuanceToken token)
    {
        lock (_gate)
        {
            return _targetStateStore.TryCaptureNormalMotionIssuance(ownerLease, out token);
        }
    }

    /// <summary>
    /// Token-based check. It is false once the store no longer accepts this issuance, even if the
    /// lease itself is still current.
    /// </summary>
    internal bool IsCurrentNormalMotionIssuance(RendererNormalMotionIssuanceToken token)
    {
        lock (_gate)
        {
            return _targetStateStore.CanIssueNormalMotion(token);
        }
    }
}
