/*
 * Routes model-context requests for each renderer target through a lock-guarded host that keeps a
 * session, a runtime and an intent publisher consistent with each other. The constructor seeds one
 * coordinator per target from the session's current owner and endpoint generations, then
 * subscribes to session events that feed owner changes, endpoint resets, resume requests and VRM
 * load terminals into the runtime. Public operations take the gate, capture a transport
 * correlation whose generations must agree with the runtime, publish, retry or reload through the
 * publisher and runtime, and then resynchronize preview issuance. Mutating paths open an effect
 * scope before the lock, so terminal notifications can be handed to the scope instead of being
 * raised directly. Once disposed, most members throw, while the query members return false or
 * null.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

public sealed class RendererModelContextHost : IDisposable
{
    /// <summary>
    /// Source of owner leases, endpoint lifecycles and transport correlations; the host also
    /// subscribes to its events for its whole lifetime.
    /// </summary>
    private readonly CharacterRendererSession _session;
    private readonly RendererModelContextRuntime _runtime;
    /// <summary>
    /// Wraps the runtime and holds the current desired intent per target, which the update, retry
    /// and preview-sync paths read back.
    /// </summary>
    private readonly RendererModelIntentPublisher _publisher;
    /// <summary>
    /// Set only inside Dispose under the gate; event handlers and commit callbacks check it under
    /// the same gate before they touch the runtime.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Single lock that serializes every access to the runtime and publisher, including session
    /// event handlers and the deferred commit callback built in
    /// TryApplyCurrentMotionSourceActivation.
    /// </summary>
    private readonly object _gate = new();

    public RendererModelContextHost(
        CharacterRendererSession session,
        IRendererMotionSourceActivationSink motionSourceActivationSink)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(motionSourceActivationSink);
        _session = session;
        // Each coordinator starts from the session's generations at construction time, so the
        // runtime's view matches the session before any event arrives.
        var coordinators = new Dictionary<CharacterRendererTarget, RendererModelContextCoordinator>();
        foreach (var target in Enum.GetValues<CharacterRendererTarget>())
        {
            var owner = session.GetOwnerSnapshot(target);
            var endpoint = session.GetCurrentEndpointLifecycle(target);
            coordinators.Add(
                target,
                new RendererModelContextCoordinator(
                    endpoint.Generation.Value,
                    owner.Generation.Value,
                    owner.IsActive,
                    false));
        }

        _runtime = new RendererModelContextRuntime(session, motionSourceActivationSink, coordinators);
        _publisher = new RendererModelIntentPublisher(_runtime);
        // Subscriptions come last, after the runtime and publisher fields are assigned, so a
        // handler raised straight away never sees them unset.
        _session.RendererOwnerActivated += OnRendererOwnerActivated;
        _session.RendererOwnerDeactivated += OnRendererOwnerDeactivated;
        _session.TransportResetStarted += OnTransportResetStarted;
        _session.FreshLatestModelContextRequested += OnFreshLatestModelContextRequested;
        _session.VrmLoadStateChanged += OnVrmLoadStateChanged;
    }

    /// <summary>
    /// Raised only from the VRM load-state path, after the gate is released, either directly or
    /// through an effect captured by the active scope.
    /// </summary>
    public event Action<RendererModelContextTerminalEvent>? TerminalObserved;

    public bool Publish(RendererModelContextPublishRequest request) =>
        Publish(request, out _);

    /// <summary>
    /// Success is judged by whether the publisher holds a current desired intent for request.Target
    /// afterwards, not by the publisher's own return value; acceptedIdentity then carries that
    /// intent's identity.
    /// </summary>
    public bool Publish(
        RendererModelContextPublishRequest request,
        out ModelIntentIdentity? acceptedIdentity)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cleared up front so every false return, including the early ones, leaves
        // acceptedIdentity null.
        acceptedIdentity = null;
        // The using declaration lives at method scope, so the effect scope is disposed only after
        // the lock block has exited.
        using var effectScope = RendererModelContextEffectScope.Begin();
        lock (_gate)
        {
            ThrowIfDisposed();
            if (!TryCaptureSynchronizedTransportCorrelation(
                    request.OwnerLease,
                    out var transportCorrelation))
            {
                return false;
            }

            // For the preview target the session is put into its model-context-pending state
            // before the desired intent changes; other targets skip this.
            BeginPreviewModelContextPublication(request.OwnerLease);
            _publisher.Publish(
                transportCorrelation,
                request.CharacterId,
                request.VrmIdentity,
                request.LoadSpec,
                request.MotionSource,
                request.PublishCause);
            if (!_publisher.TryGetCurrentDesired(request.Target, out var desired) ||
                desired is null)
            {
                return false;
            }

            acceptedIdentity = desired.Identity;
            // Returns at once for non-preview targets, so only preview publications register a
            // resident-context expectation here.
            SynchronizePreviewIssuance(request.OwnerLease);
            return true;
        }
    }

    /// <summary>
    /// Resolves the target's current owner lease first; with no lease it returns false without
    /// touching the runtime.
    /// </summary>
    public bool RetryCurrentDesired(CharacterRendererTarget target)
    {
        using var effectScope = RendererModelContextEffectScope.Begin();
        lock (_gate)
        {
            ThrowIfDisposed();
            return _session.TryGetCurrentOwnerLease(target, out var ownerLease) && RetryCurrentDesiredUnsafe(ownerLease);
        }
    }

    /// <summary>
    /// Queues a session-side cancellation tagged with the current load request id, or null when
    /// none exists, and clears local state only after the queue call succeeds. If the queue call
    /// throws, local state is still cleared before the exception propagates; if it returns false,
    /// nothing is cleared.
    /// </summary>
    public bool ClearActiveModelContext(RendererOwnerLease ownerLease)
    {
        using var effectScope = RendererModelContextEffectScope.Begin();
        lock (_gate)
        {
            ThrowIfDisposed();
            if (!_session.IsCurrentOwnerLease(ownerLease))
                return false;

            var loadRequestId = _runtime.GetCurrentModelLoadRequestId(ownerLease);
            string? requestId = loadRequestId?.ToString();
            bool queuedCancellation;
            try
            {
                queuedCancellation = _session.QueueModelContextCancellationForOwner(
                    ownerLease, requestId);
            }
            catch
            {
                ClearActiveModelContextStateUnsafe(ownerLease);
                throw;
            }

            if (!queuedCancellation)
                return false;
            return ClearActiveModelContextStateUnsafe(ownerLease);
        }
    }

    /// <summary>
    /// Rechecks the lease so nothing is cleared once it is no longer current; the publisher's
    /// desired entry is dropped before the runtime's active context.
    /// </summary>
    private bool ClearActiveModelContextStateUnsafe(RendererOwnerLease ownerLease)
    {
        if (!_session.IsCurrentOwnerLease(ownerLease))
            return false;

        _publisher.ClearTarget(ownerLease.Target);
        return _runtime.ClearActiveModelContext(ownerLease);
    }

    public bool RetryCurrentDesired(RendererOwnerLease ownerLease)
    {
        using var effectScope = RendererModelContextEffectScope.Begin();
        lock (_gate)
        {
            ThrowIfDisposed();
            return RetryCurrentDesiredUnsafe(ownerLease);
        }
    }

    public bool ReloadCurrentDesired(RendererOwnerLease ownerLease)
    {
        using var effectScope = RendererModelContextEffectScope.Begin();
        lock (_gate)
        {
            ThrowIfDisposed();
            return ReloadCurrentDesiredUnsafe(ownerLease);
        }
    }

    /// <summary>
    /// Republishes the current desired character, VRM identity and load spec with only the motion
    /// source replaced, as a ContinueCurrent publication; a null motion source is passed through
    /// unchanged. Returns false if there is no desired intent to continue.
    /// </summary>
    public bool UpdateMotionSource(
        RendererOwnerLease ownerLease,
        RendererMotionSourceSnapshot? motionSource)
    {
        using var effectScope = RendererModelContextEffectScope.Begin();
        lock (_gate)
        {
            ThrowIfDisposed();
            if (!TryCaptureSynchronizedTransportCorrelation(
                    ownerLease,
                    out var transportCorrelation) ||
                !_publisher.TryGetCurrentDesired(ownerLease.Target, out var desired) ||
                desired is null)
            {
                return false;
            }

            BeginPreviewModelContextPublication(ownerLease);
            var applied = _publisher.Publish(
                transportCorrelation,
                desired.Identity.CharacterId,
                desired.Identity.VrmIdentity,
                desired.LoadSpec,
                motionSource,
                RendererModelContextPublishCause.ContinueCurrent);
            SynchronizePreviewIssuance(ownerLease);
            return applied;
        }
    }

    /// <summary>
    /// Validated before the scope and lock, so a blank or whitespace character id throws without
    /// any state change.
    /// </summary>
    public bool UpdateMotionSourceForCharacter(
        RendererOwnerLease ownerLease,
        string characterId,
        RendererMotionSourceSnapshot? motionSource)
    {
        if (string.IsNullOrWhiteSpace(characterId))
            throw new ArgumentException("Character ID must not be empty.", nameof(characterId));

        using var effectScope = RendererModelContextEffectScope.Begin();
        lock (_gate)
        {
            ThrowIfDisposed();
            // Besides the generic checks, the desired intent must belong to characterId and, when
            // a motion source is given, so must the motion source; both comparisons are ordinal
            // and case-sensitive.
            if (!TryCaptureSynchronizedTransportCorrelation(
                    ownerLease,
                    out var transportCorrelation) ||
                !_publisher.TryGetCurrentDesired(ownerLease.Target, out var desired) ||
                desired is null ||
                !string.Equals(desired.Identity.CharacterId, characterId, StringComparison.Ordinal) ||
                motionSource is not null && !string.Equals(
                    motionSource.CharacterId,
                    characterId,
                    StringComparison.Ordinal))
            {
                return false;
            }

            BeginPreviewModelContextPublication(ownerLease);
            var applied = _publisher.Publish(
                transportCorrelation,
                desired.Identity.CharacterId,
                desired.Identity.VrmIdentity,
                desired.LoadSpec,
                motionSource,
                RendererModelContextPublishCause.ContinueCurrent);
            SynchronizePreviewIssuance(ownerLease);
            return applied;
        }
    }

    /// <summary>
    /// Read-only query, so no effect scope is opened.
    /// </summary>
    public RendererModelContextSnapshot GetSnapshot(CharacterRendererTarget target)
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            return _runtime.GetSnapshot(target);
        }
    }

    /// <summary>
    /// Accepts only the 32-hex-digit "N" GUID format with no hyphens; a hyphenated GUID string or
    /// the all-zero GUID yields false. Unlike most members this returns false after disposal
    /// instead of throwing.
    /// </summary>
    internal bool IsCurrentTransportLoadRequest(CharacterRendererTarget target, string requestId)
    {
        if (!Guid.TryParseExact(requestId, "N", out var request) || request == Guid.Empty)
        {
            return false;
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return false;
            }

            return _runtime.IsCurrentTransportLoadRequest(
                target,
                new RendererTransportLoadRequestId(request));
        }
    }

    /// <summary>
    /// Same parsing and disposal rules as IsCurrentTransportLoadRequest, but checked against the
    /// owner lease rather than only the target.
    /// </summary>
    public bool IsCurrentModelCatalogRequest(RendererOwnerLease ownerLease, string requestId)
    {
        if (!Guid.TryParseExact(requestId, "N", out var request) || request == Guid.Empty)
            return false;

        lock (_gate)
        {
            if (_disposed)
                return false;

            return _runtime.IsCurrentModelCatalogRequest(
                ownerLease,
                new RendererTransportLoadRequestId(request));
        }
    }

    /// <summary>
    /// Returns null both after disposal and when the runtime holds no current load request for the
    /// lease.
    /// </summary>
    public string? GetCurrentModelLoadRequestId(RendererOwnerLease ownerLease)
    {
        lock (_gate)
        {
            if (_disposed)
                return null;

            return _runtime.GetCurrentModelLoadRequestId(ownerLease)?.ToString();
        }
    }

    public bool TryCreateResidentContextProof(
        CharacterRendererTarget target,
        out RendererResidentContextProof? proof)
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            return _runtime.TryCreateResidentContextProof(target, out proof);
        }
    }

    /// <summary>
    /// Checks run in order and stop at the first failure; the correlation capture can start an
    /// endpoint reset in the runtime even when a later check rejects the call. The proof is
    /// returned only when the session reports the calibration as Applied.
    /// </summary>
    public bool TryBeginPreviewCalibration(
        RendererOwnerLease ownerLease,
        ModelIntentIdentity expectedIdentity,
        RendererNormalMotionIssuanceToken expectedNormalMotionIssuance,
        out RendererResidentContextProof? proof)
    {
        ArgumentNullException.ThrowIfNull(expectedIdentity);
        using var effectScope = RendererModelContextEffectScope.Begin();
        lock (_gate)
        {
            ThrowIfDisposed();
            if (ownerLease.Target != CharacterRendererTarget.Preview ||
                expectedNormalMotionIssuance.OwnerLease != ownerLease ||
                !TryCaptureSynchronizedTransportCorrelation(
                    ownerLease,
                    out _) ||
                !_session.IsCurrentNormalMotionIssuance(expectedNormalMotionIssuance) ||
                !_runtime.TryCreateResidentContextProof(
                    CharacterRendererTarget.Preview,
                    out var candidate) ||
                candidate is null ||
                !ModelIntentAliasesCorrelate(candidate.Identity, expectedIdentity) ||
                _session.BeginPreviewCalibration(
                    ownerLease,
                    candidate,
                    expectedNormalMotionIssuance) !=
                    RendererOwnerMutationOutcome.Applied)
            {
                proof = null;
                return false;
            }

            proof = candidate;
            return true;
        }
    }

    /// <summary>
    /// Two identities correlate when character id (ordinal), model intent revision and persistent
    /// VRM path all match; asset ids are compared only when both sides have one. For example, null
    /// and some GUID correlate, while two different GUIDs do not.
    /// </summary>
    private static bool ModelIntentAliasesCorrelate(
        ModelIntentIdentity left,
        ModelIntentIdentity right)
    {
        if (!string.Equals(
                left.CharacterId,
                right.CharacterId,
                StringComparison.Ordinal) ||
            left.ModelIntentRevision != right.ModelIntentRevision ||
            !left.VrmIdentity.HasSamePersistentPath(right.VrmIdentity))
        {
            return false;
        }

        return left.VrmIdentity.AssetId is not Guid leftAssetId ||
            right.VrmIdentity.AssetId is not Guid rightAssetId ||
            leftAssetId == rightAssetId;
    }

    public bool IsCurrentResidentContextProof(
        CharacterRendererTarget target,
        RendererResidentContextProof proof)
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            return _runtime.IsCurrentResidentContextProof(target, proof);
        }
    }

    /// <summary>
    /// Never throws after disposal; the Unsafe check returns false instead.
    /// </summary>
    public bool IsCurrentTerminal(RendererModelContextTerminalEvent terminal)
    {
        lock (_gate)
            return IsCurrentTerminalUnsafe(terminal);
    }

    /// <summary>
    /// The apply callback runs while the gate is held, so no other call on this host can change
    /// state between the currency check and the action.
    /// </summary>
    public bool TryApplyCurrentTerminal(
        RendererModelContextTerminalEvent terminal,
        Action apply)
    {
        ArgumentNullException.ThrowIfNull(apply);
        using var effectScope = RendererModelContextEffectScope.Begin();
        lock (_gate)
        {
            if (!IsCurrentTerminalUnsafe(terminal))
                return false;
            apply();
            return true;
        }
    }

    public bool IsCurrentMotionSourceActivation(
        RendererMotionSourceActivationId activationId,
        RendererMotionSourceActivationCorrelation correlation)
    {
        ArgumentNullException.ThrowIfNull(correlation);
        lock (_gate)
            return IsCurrentMotionSourceActivationUnsafe(activationId, correlation);
    }

    /// <summary>
    /// Builds a commit callback: if the runtime has a recovery operation awaiting this activation,
    /// the callback acknowledges that operation as committed; otherwise it does nothing. apply
    /// decides whether and when to run the callback, and its result is returned.
    /// </summary>
    public bool TryApplyCurrentMotionSourceActivation(
        RendererMotionSourceActivationId activationId,
        RendererMotionSourceActivationCorrelation correlation,
        Func<Action, bool> apply)
    {
        ArgumentNullException.ThrowIfNull(correlation);
        ArgumentNullException.ThrowIfNull(apply);
        using var effectScope = RendererModelContextEffectScope.Begin();
        lock (_gate)
        {
            if (!IsCurrentMotionSourceActivationUnsafe(activationId, correlation))
                return false;
            var committed = _runtime.TryGetAwaitingModelRecoveryOperation(
                    correlation.Target,
                    activationId,
                    out var recoveryOperationId)
                ? new Action(() =>
                {
                    // The callback takes the gate and checks disposal itself, because apply may
                    // run it later, after this method has released the lock.
                    lock (_gate)
                    {
                        if (_disposed)
                            return;
                        _runtime.AcknowledgeModelRecoveryStateCommitted(
                            correlation.Target,
                            activationId,
                            recoveryOperationId);
                    }
                })
                : new Action(() =>
                {
                });
            return apply(committed);
        }
    }

    /// <summary>
    /// Idempotent; a second call returns at once. Handlers already waiting on the gate see the
    /// disposed flag and exit without acting.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            _session.RendererOwnerActivated -= OnRendererOwnerActivated;
            _session.RendererOwnerDeactivated -= OnRendererOwnerDeactivated;
            _session.TransportResetStarted -= OnTransportResetStarted;
            _session.FreshLatestModelContextRequested -= OnFreshLatestModelContextRequested;
            _session.VrmLoadStateChanged -= OnVrmLoadStateChanged;
        }
    }

    /// <summary>
    /// Replaces whatever owner the runtime currently has with the new lease. For example, runtime
    /// generation 3 active and a lease of generation 4 gives: clear the desired intent, deactivate
    /// 3, activate 4.
    /// </summary>
    private void OnRendererOwnerActivated(RendererOwnerLease ownerLease)
    {
        using var effectScope = RendererModelContextEffectScope.Begin();
        lock (_gate)
        {
            if (_disposed)
                return;
            var before = _runtime.GetSnapshot(ownerLease.Target);
            _publisher.ClearTarget(ownerLease.Target);
            if (before.IsOwnerActive)
                _runtime.DeactivateOwner(ownerLease.Target, before.OwnerLeaseGeneration);
            _runtime.ActivateOwner(ownerLease.Target, ownerLease.Generation.Value);
        }
    }

    /// <summary>
    /// Ignores stale deactivations: with runtime generation 4 active, an event for generation 3
    /// changes nothing.
    /// </summary>
    private void OnRendererOwnerDeactivated(RendererOwnerLease ownerLease)
    {
        using var effectScope = RendererModelContextEffectScope.Begin();
        lock (_gate)
        {
            if (_disposed)
                return;
            var snapshot = _runtime.GetSnapshot(ownerLease.Target);
            if (!snapshot.IsOwnerActive ||
                snapshot.OwnerLeaseGeneration != ownerLease.Generation.Value)
            {
                return;
            }

            _publisher.ClearTarget(ownerLease.Target);
            _runtime.DeactivateOwner(ownerLease.Target, ownerLease.Generation.Value);
        }
    }

    /// <summary>
    /// Only a replacement endpoint newer than the runtime's starts a reset. With the runtime at 5,
    /// a replacement at 5 is ignored, for example when correlation capture has already begun that
    /// reset, while 6 begins one.
    /// </summary>
    private void OnTransportResetStarted(
        CharacterRendererTarget target,
        EndpointResetOperationSnapshot reset)
    {
        using var effectScope = RendererModelContextEffectScope.Begin();
        lock (_gate)
        {
            if (_disposed)
                return;
            var snapshot = _runtime.GetSnapshot(target);
            if (reset.ReplacementEndpoint.Generation.Value <= snapshot.EndpointLifecycleGeneration)
                return;
            _runtime.BeginEndpointReset(target, reset.ReplacementEndpoint);
        }
    }

    /// <summary>
    /// Resumes only when the freshly captured endpoint is the one requested, the runtime's owner
    /// and endpoint generations match the request, and the endpoint is not already ready; a ready
    /// endpoint means there is nothing to resume.
    /// </summary>
    private void OnFreshLatestModelContextRequested(FreshRendererModelContextRequest request)
    {
        using var effectScope = RendererModelContextEffectScope.Begin();
        lock (_gate)
        {
            if (_disposed ||
                !TryCaptureSynchronizedTransportCorrelation(
                    request.OwnerLease,
                    out var transportCorrelation))
            {
                return;
            }

            if (transportCorrelation.Endpoint != request.Endpoint)
                return;

            var snapshot = _runtime.GetSnapshot(request.Target);
            if (!snapshot.IsOwnerActive ||
                snapshot.OwnerLeaseGeneration != request.OwnerLease.Generation.Value ||
                snapshot.EndpointLifecycleGeneration != request.Endpoint.Generation.Value ||
                snapshot.IsEndpointReady)
            {
                return;
            }

            _runtime.ResumeAfterEndpointReset(transportCorrelation);
            SynchronizePreviewIssuance(request.OwnerLease);
        }
    }

    /// <summary>
    /// Only Loaded and Failed states are terminal; other states, unknown target names and transfer
    /// ids not in "N" GUID form are dropped before any scope is opened.
    /// </summary>
    private void OnVrmLoadStateChanged(VrmLoadStateEvent state)
    {
        if (state.State is not VrmLoadState.Loaded and not VrmLoadState.Failed)
            return;
        if (!TryParseTarget(state.Target, out var target) ||
            !Guid.TryParseExact(state.TransferId, "N", out var transfer))
        {
            return;
        }

        var requestId = new RendererTransportLoadRequestId(transfer);
        // Begun manually with try/finally so the scope is also disposed on the disposed-host
        // return inside the lock.
        var effectScope = RendererModelContextEffectScope.Begin();
        try
        {
            RendererModelContextTerminalEvent modelContextTerminal;
            lock (_gate)
            {
                if (_disposed)
                    return;
                // The boolean passed is true only for Loaded, so Failed is reported as an
                // unsuccessful load.
                var terminal = _runtime.HandleLoadTerminalWithCorrelation(
                    target,
                    requestId,
                    state.State == VrmLoadState.Loaded);
                modelContextTerminal = new RendererModelContextTerminalEvent(
                    target,
                    requestId,
                    terminal.Outcome,
                    terminal.Correlation);
                // For the preview, the owner lease is rebuilt from the correlation's generation;
                // SynchronizePreviewIssuance then ignores it if that lease is no longer current.
                if (target == CharacterRendererTarget.Preview &&
                    terminal.Correlation is { } correlation)
                {
                    SynchronizePreviewIssuance(
                        new RendererOwnerLease(target, correlation.OwnerLeaseGeneration));
                }
            }

            // Raised after the lock is released, with the terminal built inside it.
            PublishTerminalObserved(modelContextTerminal);
        }
        finally
        {
            effectScope?.Dispose();
        }
    }

    /// <summary>
    /// The session's outcome is ignored here, unlike the retry and reload paths, which abort unless
    /// it is Applied.
    /// </summary>
    private void BeginPreviewModelContextPublication(RendererOwnerLease ownerLease)
    {
        if (ownerLease.Target == CharacterRendererTarget.Preview)
            _session.SuspendPreviewForModelContextPending(ownerLease);
    }

    /// <summary>
    /// Caller must hold the gate. CanRetryCurrentDesired is asked before suspending the preview, so
    /// the preview is not suspended for a retry that would be refused.
    /// </summary>
    private bool RetryCurrentDesiredUnsafe(RendererOwnerLease ownerLease)
    {
        if (!TryCaptureSynchronizedTransportCorrelation(
                ownerLease,
                out var transportCorrelation))
        {
            return false;
        }

        if (!_runtime.CanRetryCurrentDesired(transportCorrelation))
            return false;
        if (ownerLease.Target == CharacterRendererTarget.Preview &&
            _session.SuspendPreviewForModelContextPending(ownerLease) !=
            RendererOwnerMutationOutcome.Applied)
        {
            return false;
        }

        var result = _runtime.RetryCurrentDesired(transportCorrelation);
        if (ownerLease.Target == CharacterRendererTarget.Preview)
            SynchronizePreviewIssuance(ownerLease);
        return result;
    }

    /// <summary>
    /// Same sequence as RetryCurrentDesiredUnsafe, but gated by CanReloadCurrentDesired and
    /// performing a reload instead.
    /// </summary>
    private bool ReloadCurrentDesiredUnsafe(RendererOwnerLease ownerLease)
    {
        if (!TryCaptureSynchronizedTransportCorrelation(
                ownerLease,
                out var transportCorrelation))
        {
            return false;
        }

        if (!_runtime.CanReloadCurrentDesired(transportCorrelation))
            return false;
        if (ownerLease.Target == CharacterRendererTarget.Preview &&
            _session.SuspendPreviewForModelContextPending(ownerLease) !=
            RendererOwnerMutationOutcome.Applied)
        {
            return false;
        }

        var result = _runtime.ReloadCurrentDesired(transportCorrelation);
        if (ownerLease.Target == CharacterRendererTarget.Preview)
            SynchronizePreviewIssuance(ownerLease);
        return result;
    }

    /// <summary>
    /// Brings the runtime up to the session's endpoint before callers use the correlation. With the
    /// runtime at endpoint generation 7, a session correlation at 8 begins a reset and returns
    /// true, while 6 returns false. The runtime must also have this lease's owner generation
    /// active.
    /// </summary>
    private bool TryCaptureSynchronizedTransportCorrelation(
        RendererOwnerLease ownerLease,
        out RendererModelContextTransportCorrelation transportCorrelation)
    {
        if (!_session.TryCaptureModelContextTransportCorrelation(
                ownerLease,
                out transportCorrelation))
        {
            return false;
        }

        var snapshot = _runtime.GetSnapshot(ownerLease.Target);
        var observedGeneration = transportCorrelation.Endpoint.Generation.Value;
        if (observedGeneration < snapshot.EndpointLifecycleGeneration ||
            !snapshot.IsOwnerActive ||
            snapshot.OwnerLeaseGeneration != ownerLease.Generation.Value)
        {
            return false;
        }

        if (observedGeneration > snapshot.EndpointLifecycleGeneration)
            _runtime.BeginEndpointReset(ownerLease.Target, transportCorrelation.Endpoint);
        return true;
    }

    /// <summary>
    /// Applies only to the preview with a current lease and a desired intent. It registers the
    /// expected resident identity against the session's current endpoint generation. If the runtime
    /// can prove a matching resident context, the preview is marked ready.
    /// </summary>
    private void SynchronizePreviewIssuance(RendererOwnerLease ownerLease)
    {
        if (ownerLease.Target != CharacterRendererTarget.Preview ||
            !_session.IsCurrentOwnerLease(ownerLease) ||
            !_publisher.TryGetCurrentDesired(ownerLease.Target, out var desired) ||
            desired is null)
        {
            return;
        }

        var endpointGeneration = _session.GetCurrentEndpointLifecycle(
            ownerLease.Target).Generation;
        if (_session.RegisterPreviewResidentContextExpectation(
                ownerLease,
                endpointGeneration,
                desired.Identity) != RendererOwnerMutationOutcome.Applied)
        {
            return;
        }

        if (_runtime.TryCreateResidentContextProof(
                ownerLease.Target,
                out var proof) &&
            proof is not null)
        {
            _session.MarkPreviewReady(ownerLease, proof);
            return;
        }

        // Without a proof, the preview is suspended only when the endpoint is ready and no load is
        // in flight; while a load is pending or the endpoint is not ready, the preview is left as
        // it is.
        var snapshot = _runtime.GetSnapshot(ownerLease.Target);
        if (snapshot.IsEndpointReady && snapshot.InFlightModelContext is null)
            _session.SuspendPreviewForNoMatchingResident(ownerLease);
    }

    /// <summary>
    /// Case-insensitive match on three names; on failure the out value is set to Desktop only to
    /// satisfy the out parameter, and the sole caller returns on false.
    /// </summary>
    private static bool TryParseTarget(string value, out CharacterRendererTarget target)
    {
        if (value.Equals("desktop", StringComparison.OrdinalIgnoreCase))
        {
            target = CharacterRendererTarget.Desktop;
            return true;
        }

        if (value.Equals("preview", StringComparison.OrdinalIgnoreCase))
        {
            target = CharacterRendererTarget.Preview;
            return true;
        }

        if (value.Equals("wizard", StringComparison.OrdinalIgnoreCase))
        {
            target = CharacterRendererTarget.Wizard;
            return true;
        }

        target = CharacterRendererTarget.Desktop;
        return false;
    }

    /// <summary>
    /// An activation is current only when the host is live, the correlation's owner lease is still
    /// the session's, the session's endpoint generation equals the recorded one, and the runtime
    /// also accepts it.
    /// </summary>
    private bool IsCurrentMotionSourceActivationUnsafe(
        RendererMotionSourceActivationId activationId,
        RendererMotionSourceActivationCorrelation correlation)
    {
        if (_disposed ||
            !_session.IsCurrentOwnerLease(
                new RendererOwnerLease(correlation.Target, correlation.OwnerLeaseGeneration)) ||
            _session.GetCurrentEndpointLifecycle(correlation.Target).Generation !=
            correlation.EndpointLifecycleGeneration)
        {
            return false;
        }

        return _runtime.IsCurrentMotionSourceActivation(
            correlation.Target,
            activationId,
            correlation);
    }

    /// <summary>
    /// A terminal without a correlation, with a mismatched target, or with a request id other than
    /// the correlation's attempt id is never current; owner, endpoint and runtime checks follow.
    /// </summary>
    private bool IsCurrentTerminalUnsafe(RendererModelContextTerminalEvent terminal)
    {
        if (_disposed ||
            terminal.Correlation is not { } correlation ||
            terminal.Target != correlation.Target ||
            terminal.RequestId != correlation.AttemptRequestId ||
            !_session.IsCurrentOwnerLease(
                new RendererOwnerLease(
                    correlation.Target,
                    correlation.OwnerLeaseGeneration)) ||
            _session.GetCurrentEndpointLifecycle(terminal.Target).Generation !=
            correlation.EndpointLifecycleGeneration)
        {
            return false;
        }

        return _runtime.IsCurrentTerminalCorrelation(
            terminal.Target,
            terminal.Outcome,
            correlation);
    }

    /// <summary>
    /// If the active effect scope takes the effect, the event is raised when the scope publishes
    /// it; otherwise subscribers are invoked immediately.
    /// </summary>
    private void PublishTerminalObserved(RendererModelContextTerminalEvent terminal)
    {
        if (RendererModelContextEffectScope.TryCapture(
                new RendererTerminalObservedEffect(this, terminal)))
        {
            return;
        }

        PublishTerminalObservedNow(terminal);
    }

    private void PublishTerminalObservedNow(RendererModelContextTerminalEvent terminal) =>
        TerminalObserved?.Invoke(terminal);

    private void ThrowIfDisposed() =>
        ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Binds the host and terminal so a captured scope can raise TerminalObserved later through
    /// Publish.
    /// </summary>
    private sealed record RendererTerminalObservedEffect(
        RendererModelContextHost Host,
        RendererModelContextTerminalEvent Terminal) : IRendererModelContextEffect
    {
        public void Publish() => Host.PublishTerminalObservedNow(Terminal);
    }
}
