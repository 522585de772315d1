/*
 * Coordinates each renderer target's model-context lifecycle across three parties: a per-target
 * coordinator that owns the load and spec state, a transport that enqueues VRM loads and
 * expression overrides, and a sink that begins and completes motion-source activations and model
 * recoveries. Public and internal entry points (desired updates, load terminals, retry and reload,
 * endpoint reset, owner changes) first check the caller's owner-lease and endpoint generations.
 * They then change the coordinator and run DispatchLoadChain followed by PumpResidentWork, so the
 * next load, spec applies and activations go out synchronously within the same call. Per-target
 * side tables record the correlation, dispatched load, catalog request, activation proofs, current
 * activation, terminal correlation and pending recovery, and owner or endpoint changes clear them
 * together. Later callbacks count only when they match these records and the coordinator still
 * reports the same generations.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using System;
using System.Collections.Generic;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

/// <summary>
/// Owns the synchronous transport and provider-activation chain above each target's
/// model-context coordinator. Callers own all coordinator state before passing it to the
/// runtime; every lifecycle mutation continues to pass through that target/generation-scoped
/// seam.
/// </summary>
public sealed class RendererModelContextRuntime : IRendererModelContextRuntime
{
    /// <summary>
    /// Receives load and expression-override enqueues; every enqueue outcome is handled as
    /// Enqueued, StaleCorrelation or TransportFailure, and any other value makes the runtime throw
    /// after releasing the coordinator's pending work.
    /// </summary>
    private readonly IRendererModelContextTransport _transport;
    /// <summary>
    /// Receives BeginModelRecovery and the begin/complete pair of each motion-source activation;
    /// the apply mode it returns on completion decides whether a pending recovery is acknowledged
    /// at once or left awaiting.
    /// </summary>
    private readonly IRendererMotionSourceActivationSink _motionSourceActivationSink;
    /// <summary>
    /// Private copy of the caller's registry; GetCoordinator throws for any target that was not
    /// present at construction.
    /// </summary>
    private readonly Dictionary<CharacterRendererTarget, RendererModelContextCoordinator> _coordinators;
    /// <summary>
    /// Last transport correlation accepted for each target. Spec applies, loads after the first in
    /// a chain, and the generation-based retry overloads resolve their correlation from here, and
    /// IsCurrentDesiredTransportCorrelation requires exact equality with it.
    /// </summary>
    private readonly Dictionary<CharacterRendererTarget, RendererModelContextTransportCorrelation> _desiredTransportCorrelations = new();
    /// <summary>
    /// At most one entry per target; DispatchLoadChain throws if a second load would be dispatched,
    /// and a load terminal is accepted only for the request stored here.
    /// </summary>
    private readonly Dictionary<CharacterRendererTarget, DispatchedModelLoad> _dispatchedLoads = new();
    /// <summary>
    /// Keeps the request of the last successful load after its dispatched entry is removed, so
    /// catalog work started by that request still passes IsCurrentModelCatalogRequest; it is
    /// dropped when a new load starts or the desired identity or VRM load spec revision changes.
    /// </summary>
    private readonly Dictionary<CharacterRendererTarget, ResidentModelCatalogRequest> _residentModelCatalogRequests = new();
    /// <summary>
    /// Proof of the last committed motion-source activation per target; comparing it with a proof
    /// built from the resident context stops the same resident from being activated again on every
    /// pump.
    /// </summary>
    private readonly Dictionary<CharacterRendererTarget, MotionSourceActivationProof> _sourceActivationProofs = new();
    /// <summary>
    /// Proof of an activation whose sink call threw; while it equals the resident's proof, no new
    /// activation is attempted and GetSnapshot reports ActivationFailed.
    /// </summary>
    private readonly Dictionary<CharacterRendererTarget, MotionSourceActivationProof> _failedSourceActivationProofs = new();
    /// <summary>
    /// Identifier and correlation of the latest committed activation, checked by
    /// IsCurrentMotionSourceActivation and TryGetAwaitingModelRecoveryOperation.
    /// </summary>
    private readonly Dictionary<CharacterRendererTarget, CurrentMotionSourceActivation> _currentSourceActivations = new();
    /// <summary>
    /// Stored only when a terminal leaves no load in flight, so an intermediate terminal in a chain
    /// never yields a correlation that IsCurrentTerminalCorrelation will accept.
    /// </summary>
    private readonly Dictionary<CharacterRendererTarget, RendererModelContextTerminalCorrelation> _currentTerminalCorrelations = new();
    /// <summary>
    /// Pending recovery per target, created only for Desktop and Preview while an owner is active;
    /// unlike the other tables it survives ClearActiveModelContext and is forcibly replaced on
    /// endpoint reset.
    /// </summary>
    private readonly Dictionary<CharacterRendererTarget, PendingModelRecovery> _modelRecoveries = new();

    /// <summary>
    /// Creates the runtime from an explicitly bounded registry. The dictionary is copied at
    /// construction, so callers cannot later alter which coordinator belongs to a target.
    /// </summary>
    public RendererModelContextRuntime(
        IRendererModelContextTransport transport,
        IRendererMotionSourceActivationSink motionSourceActivationSink,
        IReadOnlyDictionary<CharacterRendererTarget, RendererModelContextCoordinator> coordinators)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(motionSourceActivationSink);
        ArgumentNullException.ThrowIfNull(coordinators);
        // An empty registry is rejected because every call resolves a coordinator by target and
        // would otherwise always throw.
        if (coordinators.Count == 0)
        {
            throw new ArgumentException("At least one renderer target coordinator is required.", nameof(coordinators));
        }

        _transport = transport;
        _motionSourceActivationSink = motionSourceActivationSink;
        _coordinators = new Dictionary<CharacterRendererTarget, RendererModelContextCoordinator>();
        // Compared by reference, so the same coordinator instance registered under two targets is
        // rejected even if the coordinator type defines its own equality.
        var distinctCoordinators = new HashSet<RendererModelContextCoordinator>(ReferenceEqualityComparer.Instance);
        foreach (var pair in coordinators)
        {
            ArgumentNullException.ThrowIfNull(pair.Value);
            if (!distinctCoordinators.Add(pair.Value))
            {
                throw new ArgumentException("Each renderer target must own a distinct model context coordinator.", nameof(coordinators));
            }

            _coordinators.Add(pair.Key, pair.Value);
        }
    }

    /// <summary>
    /// Replaces the desired context for the correlation's target; throws instead of returning false
    /// when the correlation's owner or endpoint generation is not current.
    /// </summary>
    public void UpdateDesired(
        RendererModelContextTransportCorrelation correlation,
        CurrentDesiredModelContext desired)
    {
        var target = correlation.OwnerLease.Target;
        var coordinator = GetCoordinator(target);
        ValidateCurrentTransportCorrelation(coordinator, correlation);
        var previousDesired = coordinator.CurrentDesiredModelContext;
        // The resident catalog request is dropped when there was no previous desired context, the
        // identity differs, or the VRM load spec revision differs; for example revision 3 to 4
        // drops it, while a change in motion-source revision alone keeps it.
        if (previousDesired is null ||
            !Equals(previousDesired.Identity, desired.Identity) ||
            previousDesired.VrmLoadSpecRevision != desired.VrmLoadSpecRevision)
        {
            _residentModelCatalogRequests.Remove(target);
        }

        // Stored before the coordinator update so that spec applies and any follow-on loads in
        // this call resolve to this correlation.
        _desiredTransportCorrelations[target] = correlation;
        // The coordinator returns a new in-flight load, or null when the change needs no load.
        var load = coordinator.UpdateDesired(desired);
        DispatchLoadChain(target, coordinator, load, correlation);
        // Activations that the coordinator hands out here are tagged MotionMapOnly, whereas
        // terminals, retries and resumes tag them ResidentModelContext; ActivateResidentSource
        // always uses ResidentModelContext.
        PumpResidentWork(target, coordinator, RendererMotionSourceActivationKind.MotionMapOnly);
    }

    /// <summary>
    /// Revalidates the endpoint and UI owner without changing coordinator state. This permits
    /// callers such as catalog loading to do I/O after observing an existing desired state
    /// while still rejecting ownership or lifecycle changes.
    /// </summary>
    public bool RefreshTransportCorrelation(RendererModelContextTransportCorrelation correlation)
    {
        var target = correlation.OwnerLease.Target;
        var coordinator = GetCoordinator(target);
        // The owner must be active with a desired context, and both the lease and endpoint
        // generations must match the coordinator; otherwise the stored correlation is left
        // unchanged.
        var ownerIsCurrent = coordinator.IsOwnerActive &&
            coordinator.CurrentDesiredModelContext is not null &&
            coordinator.OwnerLeaseGeneration == correlation.OwnerLease.Generation.Value &&
            coordinator.EndpointLifecycleGeneration == correlation.Endpoint.Generation.Value;
        if (!ownerIsCurrent)
        {
            return false;
        }

        // With a stored correlation, the caller's must keep the same owner lease and endpoint
        // generation and may only keep or raise the navigation version: stored 5 accepts 5 or 7
        // but rejects 4. With none stored, a current owner's correlation is accepted directly.
        if (_desiredTransportCorrelations.TryGetValue(target, out var currentCorrelation))
        {
            var replacementCorrelation =
                currentCorrelation.OwnerLease == correlation.OwnerLease &&
                currentCorrelation.Endpoint.Generation == correlation.Endpoint.Generation &&
                correlation.Endpoint.NavigationVersion.Value >= currentCorrelation.Endpoint.NavigationVersion.Value;
            if (!replacementCorrelation)
            {
                return false;
            }
        }

        // Holders of the replaced correlation now fail IsCurrentDesiredTransportCorrelation,
        // because that check demands equality with the stored value.
        _desiredTransportCorrelations[target] = correlation;
        return true;
    }

    /// <summary>
    /// Builds a correlation from the coordinator's current owner and endpoint generations with
    /// navigation version 0, then follows the correlation path, which throws if the owner is
    /// inactive or the lease generation is not positive.
    /// </summary>
    internal void UpdateDesired(CharacterRendererTarget target, CurrentDesiredModelContext desired)
    {
        var coordinator = GetCoordinator(target);
        UpdateDesired(CreateTestingCorrelation(target, coordinator), desired);
    }

    /// <summary>
    /// Applies the VRM resource asset alias when it still belongs to the wrapper desired by
    /// the supplied current owner-lease/endpoint transport correlation.
    /// </summary>
    public bool TryCompleteVrmIdentityAlias(
        RendererModelContextTransportCorrelation correlation,
        ModelIntentIdentity expectedIdentity,
        Guid assetId)
    {
        var target = correlation.OwnerLease.Target;
        var coordinator = GetCoordinator(target);
        // Only the exact stored correlation may complete an alias, so a completion carrying an
        // older navigation version or lease is refused without touching the coordinator.
        if (!IsCurrentDesiredTransportCorrelation(target, coordinator, correlation))
        {
            return false;
        }

        // Proofs are records compared by value including Identity, so after the coordinator
        // attaches the asset to the resident identity, stored proofs built from the old identity
        // would stop matching the resident. Rewriting them keeps TryCreateResidentContextProof
        // valid and keeps ActivateResidentSource from activating the same resident again.
        var completed = coordinator.TryCompleteVrmIdentityAlias(expectedIdentity, assetId);
        if (completed && coordinator.ResidentModelContext is { } resident)
        {
            RewriteActivationProofIdentity(_sourceActivationProofs, target, resident);
            RewriteActivationProofIdentity(_failedSourceActivationProofs, target, resident);
        }

        return completed;
    }

    /// <summary>
    /// Completes alias resolution with a correlation minted from the coordinator's current owner
    /// and endpoint generations. Use the correlation-aware overload for browser/CEF completions
    /// that have already passed their live endpoint boundary.
    /// </summary>
    internal bool TryCompleteVrmIdentityAlias(
        CharacterRendererTarget target,
        ModelIntentIdentity expectedIdentity,
        Guid assetId)
    {
        // Delegates through a correlation minted from the coordinator's current generations, which
        // also becomes the only value that matches if it equals the stored correlation.
        var coordinator = GetCoordinator(target);
        return TryCompleteVrmIdentityAlias(
            CreateTestingCorrelation(target, coordinator),
            expectedIdentity,
            assetId);
    }

    /// <summary>
    /// Adapts a transport terminal for the target's coordinator. Only the transport request
    /// currently bound to an active model load can reach the coordinator.
    /// </summary>
    public RendererLoadTerminalOutcome HandleLoadTerminal(
        CharacterRendererTarget target,
        RendererTransportLoadRequestId requestId,
        bool succeeded)
    {
        // Same processing as the correlation-returning variant; only the outcome is exposed.
        return HandleLoadTerminalWithCorrelation(target, requestId, succeeded).Outcome;
    }

    /// <summary>
    /// Applies a live transport terminal and returns the terminal adoption capability for the
    /// same owner, endpoint lifecycle, navigation version, and desired revisions. Modeling must
    /// treat this as opaque terminal evidence and call back with the unchanged value when it
    /// accepts the outcome. Ready-phase state transitions are intentionally elsewhere.
    /// </summary>
    internal RendererLoadTerminalResult HandleLoadTerminalWithCorrelation(
        CharacterRendererTarget target,
        RendererTransportLoadRequestId requestId,
        bool succeeded)
    {
        // A terminal for a request with no dispatched entry, such as one already completed,
        // cleared by reset or owner change, or superseded by a newer dispatch, is rejected without
        // reaching the coordinator.
        if (!_dispatchedLoads.TryGetValue(target, out var dispatched) ||
            dispatched.TransportRequestId != requestId)
        {
            return RendererLoadTerminalResult.Rejected;
        }

        // Removed before the coordinator is consulted, so even a coordinator rejection consumes
        // the entry and a repeated terminal for the same request is rejected at the lookup.
        _dispatchedLoads.Remove(target);
        var coordinator = GetCoordinator(target);
        // Uses the load request id and endpoint generation captured at dispatch time, so the
        // coordinator decides whether this completion still belongs to its current attempt.
        var completion = coordinator.CompleteLoad(
            dispatched.ModelContext.LoadRequestId,
            dispatched.ModelContext.EndpointLifecycleGeneration,
            succeeded);
        if (!completion.Accepted)
        {
            return RendererLoadTerminalResult.Rejected;
        }

        // Only a successful load records the catalog request and marks the pending recovery as
        // having a committed model, which switches later recovery activations to preserving the
        // resident snapshot.
        if (succeeded)
        {
            _residentModelCatalogRequests[target] = new ResidentModelCatalogRequest(
                dispatched.TransportCorrelation.OwnerLease,
                dispatched.TransportCorrelation.Endpoint.Generation,
                requestId);
            MarkModelRecoveryModelCommitted(target, dispatched.ModelContext);
        }

        // No initial correlation is passed, so a follow-on load resolves its correlation from the
        // stored desired correlation.
        DispatchLoadChain(target, coordinator, completion.NextLoad);
        PumpResidentWork(target, coordinator, RendererMotionSourceActivationKind.ResidentModelContext);
        // Classified after dispatching and pumping, so the outcome reflects any next load and any
        // activation committed during this call.
        var outcome = ClassifyAcceptedTerminal(target);
        var snapshot = GetSnapshot(target);
        // When the coordinator no longer has a desired context, the dispatched load's own
        // identity, revisions, load spec and motion source stand in for it.
        var desired = snapshot.DesiredModelContext ?? new CurrentDesiredModelContext(
            dispatched.ModelContext.Identity,
            dispatched.ModelContext.VrmLoadSpecRevision,
            dispatched.ModelContext.LoadSpec,
            dispatched.ModelContext.MotionSourceRevision,
            dispatched.ModelContext.MotionSource);
        // Combines the generations captured at dispatch with the current desired revisions;
        // IsCurrentTerminalCorrelation later accepts it only while those generations are still
        // live and the revisions have not moved backwards.
        var correlation = new RendererModelContextTerminalCorrelation(
            target,
            new RendererOwnerLeaseGeneration(dispatched.ModelContext.OwnerLeaseGeneration),
            new EndpointLifecycleGeneration(dispatched.ModelContext.EndpointLifecycleGeneration),
            desired.Identity,
            desired.VrmLoadSpecRevision,
            desired.MotionSourceRevision,
            requestId);
        // Only a terminal that ends the chain becomes the current terminal correlation; when
        // another load is in flight, any earlier one is removed.
        if (snapshot.InFlightModelContext is null)
        {
            _currentTerminalCorrelations[target] = correlation;
        }
        else
        {
            _currentTerminalCorrelations.Remove(target);
        }

        return new RendererLoadTerminalResult(outcome, correlation);
    }

    /// <summary>
    /// Retries only while the endpoint lifecycle and remote viewer lease supplied by the caller
    /// are still the coordinator's current pair. This keeps a Retry task scheduled on an older
    /// UI/render thread from resurrecting a provider-capacity terminal.
    /// </summary>
    internal bool CanRetryCurrentDesired(RendererModelContextTransportCorrelation correlation)
    {
        // Requires both the exact stored correlation and the coordinator's own retry check for the
        // same endpoint and owner generations.
        var coordinator = GetCoordinator(correlation.OwnerLease.Target);
        return IsCurrentDesiredTransportCorrelation(correlation.OwnerLease.Target, coordinator, correlation) &&
            coordinator.CanRetryCurrentDesired(
                correlation.Endpoint.Generation.Value,
                correlation.OwnerLease.Generation.Value);
    }

    /// <summary>
    /// Whether a latest-intent repair would accept all live preparation and lease stamps.
    /// </summary>
    internal bool CanReloadCurrentDesired(RendererModelContextTransportCorrelation correlation)
    {
        // Same gate as the retry check, but asks the coordinator whether a reload, not a retry,
        // would be accepted.
        var coordinator = GetCoordinator(correlation.OwnerLease.Target);
        return IsCurrentDesiredTransportCorrelation(correlation.OwnerLease.Target, coordinator, correlation) &&
            coordinator.CanReloadCurrentDesired(
                correlation.Endpoint.Generation.Value,
                correlation.OwnerLease.Generation.Value);
    }

    /// <summary>
    /// Resolves the unknown-target exception first, then finds the stored correlation by owner and
    /// endpoint generation alone; its navigation version is not compared here.
    /// </summary>
    internal bool CanRetryCurrentDesired(
        CharacterRendererTarget target,
        EndpointLifecycleGeneration endpointLifecycleGeneration,
        RendererOwnerLeaseGeneration ownerLeaseGeneration)
    {
        _ = GetCoordinator(target);
        if (_desiredTransportCorrelations.TryGetValue(target, out var correlation) &&
            correlation.Endpoint.Generation == endpointLifecycleGeneration &&
            correlation.OwnerLease.Generation == ownerLeaseGeneration)
        {
            return CanRetryCurrentDesired(correlation);
        }

        return false;
    }

    /// <summary>
    /// Retries with whatever correlation is stored; returns false when none is.
    /// </summary>
    internal bool RetryCurrentDesired(CharacterRendererTarget target)
    {
        return _desiredTransportCorrelations.TryGetValue(target, out var correlation) &&
            RetryCurrentDesired(correlation);
    }

    internal bool RetryCurrentDesired(
        CharacterRendererTarget target,
        EndpointLifecycleGeneration endpointLifecycleGeneration,
        RendererOwnerLeaseGeneration ownerLeaseGeneration)
    {
        // Matches the stored correlation on generations only and returns false when the target has
        // no stored correlation or the generations differ.
        if (_desiredTransportCorrelations.TryGetValue(target, out var correlation) &&
            correlation.Endpoint.Generation == endpointLifecycleGeneration &&
            correlation.OwnerLease.Generation == ownerLeaseGeneration)
        {
            return RetryCurrentDesired(correlation);
        }

        return false;
    }

    /// <summary>
    /// Retry resets the coordinator's attempt through RetryCurrentDesired, in contrast to
    /// ReloadCurrentDesired below.
    /// </summary>
    internal bool RetryCurrentDesired(RendererModelContextTransportCorrelation correlation)
    {
        if (!CanRetryCurrentDesired(correlation))
        {
            return false;
        }

        var target = correlation.OwnerLease.Target;
        var coordinator = GetCoordinator(target);
        // The coordinator returns the load to dispatch, or null when it declines the retry.
        var retry = coordinator.RetryCurrentDesired(
            correlation.Endpoint.Generation.Value,
            correlation.OwnerLease.Generation.Value);
        return DispatchCurrentDesiredReload(target, coordinator, retry, correlation);
    }

    /// <summary>
    /// Resubmits the latest intent without resetting a coordinator-rejected attempt's transport
    /// budget. Use <see cref="RetryCurrentDesired(RendererModelContextTransportCorrelation)"/>
    /// for Retry; this is apply-only Reload.
    /// </summary>
    internal bool ReloadCurrentDesired(RendererModelContextTransportCorrelation correlation)
    {
        if (!CanReloadCurrentDesired(correlation))
        {
            return false;
        }

        var target = correlation.OwnerLease.Target;
        var coordinator = GetCoordinator(target);
        var reload = coordinator.ReloadCurrentDesired(
            correlation.Endpoint.Generation.Value,
            correlation.OwnerLease.Generation.Value);
        return DispatchCurrentDesiredReload(target, coordinator, reload, correlation);
    }

    /// <summary>
    /// Sends a retry or reload load through the normal chain and reports whether that exact load
    /// reached the transport.
    /// </summary>
    private bool DispatchCurrentDesiredReload(
        CharacterRendererTarget target,
        RendererModelContextCoordinator coordinator,
        InFlightModelContext? reload,
        RendererModelContextTransportCorrelation correlation)
    {
        if (reload is null)
        {
            return false;
        }

        DispatchLoadChain(target, coordinator, reload, correlation);
        PumpResidentWork(target, coordinator, RendererMotionSourceActivationKind.ResidentModelContext);
        // True only when the dispatched entry holds the same load request id and the same
        // correlation; if the first enqueue failed and the chain moved on to another load, or the
        // load was abandoned, the result is false even though a later load may be in flight.
        return _dispatchedLoads.TryGetValue(target, out var dispatched) &&
            dispatched.ModelContext.LoadRequestId == reload.LoadRequestId &&
            dispatched.TransportCorrelation == correlation;
    }

    /// <summary>
    /// Everything recorded for the old endpoint is discarded before the coordinator moves to the
    /// replacement generation; only the generation of the stamp is passed on.
    /// </summary>
    internal void BeginEndpointReset(
        CharacterRendererTarget target,
        RendererEndpointLifecycleStamp replacementEndpoint)
    {
        var coordinator = GetCoordinator(target);
        _desiredTransportCorrelations.Remove(target);
        _dispatchedLoads.Remove(target);
        _residentModelCatalogRequests.Remove(target);
        _sourceActivationProofs.Remove(target);
        _failedSourceActivationProofs.Remove(target);
        _currentSourceActivations.Remove(target);
        _currentTerminalCorrelations.Remove(target);
        // The coordinator is reset before the recovery is created, so EnsureModelRecovery stamps
        // the request with the new endpoint generation.
        coordinator.BeginEndpointReset(replacementEndpoint.Generation.Value);
        // forceNew replaces any pending recovery, even one for the same owner and endpoint, with a
        // new operation whose cause is EndpointReset.
        EnsureModelRecovery(target, coordinator, RendererModelRecoveryCause.EndpointReset, forceNew: true);
    }

    /// <summary>
    /// Wraps the raw generation in a stamp with navigation version 0.
    /// </summary>
    internal void BeginEndpointReset(CharacterRendererTarget target, long nextEndpointLifecycleGeneration)
    {
        BeginEndpointReset(
            target,
            new RendererEndpointLifecycleStamp(
                new EndpointLifecycleGeneration(nextEndpointLifecycleGeneration),
                new RendererNavigationVersion(0)));
    }

    internal void ResumeAfterEndpointReset(RendererModelContextTransportCorrelation correlation)
    {
        var target = correlation.OwnerLease.Target;
        var coordinator = GetCoordinator(target);
        // Throws unless the correlation's owner and endpoint generations are current, then stores
        // it so the resumed load and its spec applies use it.
        ValidateCurrentTransportCorrelation(coordinator, correlation);
        _desiredTransportCorrelations[target] = correlation;
        var load = coordinator.ResumeAfterEndpointReset();
        DispatchLoadChain(target, coordinator, load, correlation);
        PumpResidentWork(target, coordinator, RendererMotionSourceActivationKind.ResidentModelContext);
    }

    internal void ResumeAfterEndpointReset(CharacterRendererTarget target)
    {
        var coordinator = GetCoordinator(target);
        ResumeAfterEndpointReset(CreateTestingCorrelation(target, coordinator));
    }

    /// <summary>
    /// Side tables, including any pending recovery, are cleared only when the coordinator reports a
    /// transition, so a stale lease generation leaves all state untouched.
    /// </summary>
    public bool DeactivateOwner(CharacterRendererTarget target, long ownerLeaseGeneration)
    {
        var transitioned = GetCoordinator(target).DeactivateOwner(ownerLeaseGeneration);
        if (transitioned)
        {
            _desiredTransportCorrelations.Remove(target);
            _dispatchedLoads.Remove(target);
            _residentModelCatalogRequests.Remove(target);
            _sourceActivationProofs.Remove(target);
            _failedSourceActivationProofs.Remove(target);
            _currentSourceActivations.Remove(target);
            _currentTerminalCorrelations.Remove(target);
            _modelRecoveries.Remove(target);
        }

        return transitioned;
    }

    /// <summary>
    /// Clears every side table for the target before the coordinator takes the new lease
    /// generation, regardless of what the previous owner left behind.
    /// </summary>
    public void ActivateOwner(CharacterRendererTarget target, long nextOwnerLeaseGeneration)
    {
        _desiredTransportCorrelations.Remove(target);
        _dispatchedLoads.Remove(target);
        _residentModelCatalogRequests.Remove(target);
        _sourceActivationProofs.Remove(target);
        _failedSourceActivationProofs.Remove(target);
        _currentSourceActivations.Remove(target);
        _currentTerminalCorrelations.Remove(target);
        _modelRecoveries.Remove(target);
        GetCoordinator(target).ActivateOwner(nextOwnerLeaseGeneration);
    }

    /// <summary>
    /// Clears the term state belonging to a retained catalog owner while that UI currently
    /// owns the renderer target. An inactive replacement owner must fail closed so its stale
    /// callback cannot clear a newer owner's model facts.
    /// </summary>
    internal bool ClearActiveModelContext(RendererOwnerLease ownerLease)
    {
        var target = ownerLease.Target;
        var coordinator = GetCoordinator(target);
        // An inactive owner or a different lease generation returns false with no state changed.
        if (!coordinator.IsOwnerActive || coordinator.OwnerLeaseGeneration != ownerLease.Generation.Value)
        {
            return false;
        }

        _desiredTransportCorrelations.Remove(target);
        _dispatchedLoads.Remove(target);
        _residentModelCatalogRequests.Remove(target);
        _sourceActivationProofs.Remove(target);
        _failedSourceActivationProofs.Remove(target);
        _currentSourceActivations.Remove(target);
        _currentTerminalCorrelations.Remove(target);
        // A pending model recovery is kept: its barrier stays open in the sink for the same owner
        // and endpoint, and the next load under them takes it over.
        return coordinator.ClearActiveOwnerState(ownerLease.Generation.Value);
    }

    internal bool IsCurrentTerminalCorrelation(
        CharacterRendererTarget target,
        RendererLoadTerminalOutcome outcome,
        RendererModelContextTerminalCorrelation correlation)
    {
        ArgumentNullException.ThrowIfNull(correlation);
        // Because && binds tighter than ||, a reference match or a value match with the stored
        // terminal correlation is enough; a wrong target or no stored correlation fails.
        if (correlation.Target != target ||
            !_currentTerminalCorrelations.TryGetValue(target, out var current) ||
            !ReferenceEquals(current, correlation) &&
            !current.Equals(correlation))
        {
            return false;
        }

        // The stored correlation must still be live: owner active, no load in flight, generations
        // unchanged, identities that correlate as aliases, revisions not lower than recorded
        // (recorded 2, desired now 3 is accepted), and the same outcome when classified again.
        var snapshot = GetSnapshot(target);
        var desired = snapshot.DesiredModelContext;
        return snapshot.IsOwnerActive &&
            snapshot.InFlightModelContext is null &&
            desired is not null &&
            snapshot.OwnerLeaseGeneration == correlation.OwnerLeaseGeneration.Value &&
            snapshot.EndpointLifecycleGeneration == correlation.EndpointLifecycleGeneration.Value &&
            ModelIntentAliasesCorrelate(desired.Identity, correlation.Identity) &&
            desired.VrmLoadSpecRevision >= correlation.VrmLoadSpecRevision &&
            desired.MotionSourceRevision >= correlation.MotionSourceRevision &&
            ClassifyAcceptedTerminal(target) == outcome;
    }

    internal bool IsCurrentMotionSourceActivation(
        CharacterRendererTarget target,
        RendererMotionSourceActivationId activationId,
        RendererMotionSourceActivationCorrelation correlation)
    {
        ArgumentNullException.ThrowIfNull(correlation);
        // The activation id and correlation must both match the current activation, and a
        // committed proof must exist.
        if (correlation.Target != target ||
            !_currentSourceActivations.TryGetValue(target, out var current) ||
            current.ActivationId != activationId ||
            !ReferenceEquals(current.Correlation, correlation) &&
            !current.Correlation.Equals(correlation) ||
            !_sourceActivationProofs.TryGetValue(target, out var proof))
        {
            return false;
        }

        // The committed proof must still equal a proof built from the resident context with no
        // load in flight, so a later load or resident change retires the activation.
        var snapshot = GetCoordinator(target).GetSnapshot();
        return snapshot.IsOwnerActive &&
            snapshot.InFlightModelContext is null &&
            snapshot.ResidentModelContext is { } resident &&
            proof.Equals(CreateActivationProof(resident));
    }

    internal bool TryGetAwaitingModelRecoveryOperation(
        CharacterRendererTarget target,
        RendererMotionSourceActivationId activationId,
        out RendererModelRecoveryOperationId operationId)
    {
        // Reports the recovery operation only when the activation asked about is the latest one
        // and is the activation that the pending recovery is waiting for.
        if (_currentSourceActivations.TryGetValue(target, out var current) &&
            current.ActivationId == activationId &&
            _modelRecoveries.TryGetValue(target, out var recovery) &&
            recovery.AwaitingActivationId == activationId)
        {
            operationId = recovery.Request.OperationId;
            return true;
        }

        operationId = default;
        return false;
    }

    internal bool AcknowledgeModelRecoveryStateCommitted(
        CharacterRendererTarget target,
        RendererMotionSourceActivationId activationId,
        RendererModelRecoveryOperationId operationId)
    {
        // Both the operation id and the awaited activation id must match; acknowledging ends the
        // recovery, so later activations carry no recovery data until a new one is created.
        if (!_modelRecoveries.TryGetValue(target, out var recovery) ||
            recovery.Request.OperationId != operationId ||
            recovery.AwaitingActivationId != activationId)
        {
            return false;
        }

        _modelRecoveries.Remove(target);
        return true;
    }

    public bool TryCreateResidentContextProof(
        CharacterRendererTarget target,
        out RendererResidentContextProof? proof)
    {
        var coordinator = GetCoordinator(target);
        // The coordinator must issue its own proof first; the runtime then adds the activation
        // checks.
        if (!coordinator.TryCreateResidentContextProof(out var coordinatorProof))
        {
            proof = null;
            return false;
        }

        // Relies on the coordinator having a resident context whenever it issues a proof.
        var attemptedProof = CreateActivationProof(coordinator.ResidentModelContext!);
        // The resident's motion source must have a committed activation proof for exactly this
        // resident, and no failed proof for it may be recorded.
        if (!_sourceActivationProofs.TryGetValue(target, out var committedProof) ||
            !committedProof.Equals(attemptedProof) ||
            _failedSourceActivationProofs.TryGetValue(target, out var failedProof) &&
            failedProof.Equals(attemptedProof))
        {
            proof = null;
            return false;
        }

        proof = coordinatorProof;
        return true;
    }

    public bool IsCurrentResidentContextProof(
        CharacterRendererTarget target,
        RendererResidentContextProof proof)
    {
        ArgumentNullException.ThrowIfNull(proof);
        // Builds a fresh proof and compares it by Equals; false when no proof can be built now.
        return TryCreateResidentContextProof(target, out var current) && Equals(current, proof);
    }

    public RendererModelContextSnapshot GetSnapshot(CharacterRendererTarget target)
    {
        var snapshot = GetCoordinator(target).GetSnapshot();
        // Only a catch-up state the coordinator reports as Current, with desired and resident
        // present and identities equal by Equals, is refined; every other snapshot is returned
        // unchanged.
        var catchUp = snapshot.MotionSourceCatchUp;
        if (catchUp.State != RendererModelContextCatchUpState.Current ||
            snapshot.DesiredModelContext is null ||
            snapshot.ResidentModelContext is null ||
            !Equals(snapshot.DesiredModelContext.Identity, snapshot.ResidentModelContext.Identity))
        {
            return snapshot;
        }

        var attemptedProof = CreateActivationProof(snapshot.ResidentModelContext);
        // A failed proof for this resident takes precedence over a committed one; with neither,
        // the motion source is still CatchingUp.
        var state =
            _failedSourceActivationProofs.TryGetValue(target, out var failedProof) &&
            failedProof.Equals(attemptedProof) ? RendererModelContextCatchUpState.ActivationFailed :
            _sourceActivationProofs.TryGetValue(target, out var committedProof) &&
                committedProof.Equals(attemptedProof) ? RendererModelContextCatchUpState.ActivationCommitted :
            RendererModelContextCatchUpState.CatchingUp;
        return snapshot with { MotionSourceCatchUp = catchUp with { State = state } };
    }

    public FailedModelIntentBarrier? GetFailedModelIntentBarrier(CharacterRendererTarget target)
    {
        return GetCoordinator(target).FailedModelIntentBarrier;
    }

    internal bool IsCurrentTransportLoadRequest(
        CharacterRendererTarget target,
        RendererTransportLoadRequestId requestId)
    {
        // Checks only the dispatched entry; owner and endpoint generations are not rechecked here.
        return _dispatchedLoads.TryGetValue(target, out var dispatched) &&
            dispatched.TransportRequestId == requestId;
    }

    /// <summary>
    /// Whether the exact live request still owns the latest desired catalog. A completed
    /// foreground tier retains its request after transport release so background/full
    /// prefetch can continue within its original owner/endpoint/revision generations.
    /// </summary>
    internal bool IsCurrentModelCatalogRequest(RendererOwnerLease ownerLease, RendererTransportLoadRequestId requestId)
    {
        // The owner lease must be the coordinator's active lease before either table is consulted.
        var coordinator = GetCoordinator(ownerLease.Target);
        if (!coordinator.IsOwnerActive || coordinator.OwnerLeaseGeneration != ownerLease.Generation.Value)
        {
            return false;
        }

        // While a load is dispatched, only that request counts, and only while its endpoint
        // generation is current and it still carries the desired identity and VRM load spec
        // revision; the resident catalog entry is ignored meanwhile.
        if (_dispatchedLoads.TryGetValue(ownerLease.Target, out var dispatched))
        {
            var desired = coordinator.CurrentDesiredModelContext;
            return dispatched.TransportRequestId == requestId &&
                dispatched.TransportCorrelation.OwnerLease == ownerLease &&
                dispatched.TransportCorrelation.Endpoint.Generation.Value ==
                    coordinator.EndpointLifecycleGeneration &&
                desired is not null &&
                Equals(dispatched.ModelContext.Identity, desired.Identity) &&
                dispatched.ModelContext.VrmLoadSpecRevision == desired.VrmLoadSpecRevision;
        }

        // With no load dispatched, the request of the last successful load counts while its owner
        // lease and endpoint generation are still current.
        return _residentModelCatalogRequests.TryGetValue(ownerLease.Target, out var residentCatalog) &&
            residentCatalog.TransportRequestId == requestId &&
            residentCatalog.OwnerLease == ownerLease &&
            residentCatalog.EndpointLifecycleGeneration.Value == coordinator.EndpointLifecycleGeneration;
    }

    /// <summary>
    /// Returns the transport request carrying the owner-current latest-intent model load.
    /// The UI uses this capability only for load progress attribution; it does not own
    /// transport request IDs or coordinator state.
    /// </summary>
    internal RendererTransportLoadRequestId? GetCurrentModelLoadRequestId(RendererOwnerLease ownerLease)
    {
        var coordinator = GetCoordinator(ownerLease.Target);
        // Null unless a dispatched load exists for this exact owner lease under the coordinator's
        // current endpoint generation.
        if (!coordinator.IsOwnerActive ||
            coordinator.OwnerLeaseGeneration != ownerLease.Generation.Value ||
            !_dispatchedLoads.TryGetValue(ownerLease.Target, out var dispatched) ||
            dispatched.TransportCorrelation.OwnerLease != ownerLease ||
            dispatched.TransportCorrelation.Endpoint.Generation.Value !=
            coordinator.EndpointLifecycleGeneration)
        {
            return null;
        }

        return dispatched.TransportRequestId;
    }

    /// <summary>
    /// Dispatches the coordinator's load and, after each failed enqueue, the next load it returns,
    /// until one is enqueued, abandoned, or the chain ends. The initial correlation, when given, is
    /// the only one considered for the first load.
    /// </summary>
    private void DispatchLoadChain(
        CharacterRendererTarget target,
        RendererModelContextCoordinator coordinator,
        InFlightModelContext? load,
        RendererModelContextTransportCorrelation? initialCorrelation = null)
    {
        // Any new load makes the resident catalog request obsolete, even if the load is abandoned
        // below.
        if (load is not null)
        {
            _residentModelCatalogRequests.Remove(target);
        }

        // A load whose generations do not match the usable correlation is abandoned in the
        // coordinator before any activation state or recovery is touched.
        if (load is not null &&
            !TryResolveLoadTransportCorrelation(target, load, initialCorrelation, out _))
        {
            coordinator.AbandonLoadEnqueue(load);
            return;
        }

        // Activation proofs, the current activation and the terminal correlation describe the
        // resident being replaced, so they are cleared before the new load is sent.
        if (load is not null)
        {
            _sourceActivationProofs.Remove(target);
            _failedSourceActivationProofs.Remove(target);
            _currentSourceActivations.Remove(target);
            _currentTerminalCorrelations.Remove(target);
            try
            {
                // If opening the recovery throws, every load of the chain is failed in the
                // coordinator so no in-flight load is left undispatched, and the exception is
                // rethrown.
                EnsureModelRecovery(target, coordinator);
            }
            catch
            {
                FailUndispatchedLoadChain(coordinator, load);
                throw;
            }
        }

        while (load is not null)
        {
            // The coordinator's in-flight load is resolved again on each pass; if it no longer
            // matches by load id and generations, or the owner is inactive, the chain stops
            // silently.
            if (!TryResolveCurrentLoad(coordinator, load, out var current))
            {
                return;
            }

            load = current;
            if (!TryResolveLoadTransportCorrelation(target, load, initialCorrelation, out var correlation))
            {
                coordinator.AbandonLoadEnqueue(load);
                AbandonModelRecovery(target, load);
                return;
            }

            // Reaching here with an entry already present means a second load would be sent for
            // the same target, which this class never allows.
            if (_dispatchedLoads.ContainsKey(target))
            {
                throw new InvalidOperationException("A renderer target cannot dispatch two model loads concurrently.");
            }

            // Each enqueue attempt gets a fresh request id, so a terminal for an earlier attempt
            // cannot match the new entry.
            var transportRequestId = new RendererTransportLoadRequestId(Guid.NewGuid());
            var enqueueOutcome = _transport.TryEnqueueLoadVrm(correlation, transportRequestId, load.LoadSpec);
            // The coordinator is checked again after the transport call; if its load changed
            // meanwhile, nothing is recorded and the enqueued request's terminal is rejected for
            // lack of a dispatched entry.
            if (!TryResolveCurrentLoad(coordinator, load, out current))
            {
                return;
            }

            load = current;
            switch (enqueueOutcome)
            {
                // The chain pauses until the load terminal arrives and
                // HandleLoadTerminalWithCorrelation continues it.
                case RendererModelContextTransportEnqueueOutcome.Enqueued:
                    _dispatchedLoads.Add(target, new DispatchedModelLoad(transportRequestId, load, correlation));
                    return;
                // A stale correlation abandons the load and drops the recovery opened for the same
                // owner and endpoint generations.
                case RendererModelContextTransportEnqueueOutcome.StaleCorrelation:
                    coordinator.AbandonLoadEnqueue(load);
                    AbandonModelRecovery(target, load);
                    return;
                // A transport failure fails this load, takes the coordinator's next load, and
                // clears the initial correlation so the next pass uses the stored correlation.
                case RendererModelContextTransportEnqueueOutcome.TransportFailure:
                    var failure = coordinator.FailLoadEnqueue(load);
                    load = failure.NextLoad;
                    initialCorrelation = null;
                    continue;
                // An undefined outcome still releases the coordinator's load as failed before
                // throwing.
                default:
                    coordinator.FailLoadEnqueue(load);
                    throw new InvalidOperationException("Model-context transport returned an invalid load enqueue outcome.");
            }
        }
    }

    private static bool TryResolveCurrentLoad(
        RendererModelContextCoordinator coordinator,
        InFlightModelContext expected,
        out InFlightModelContext? current)
    {
        // Matches on load request id plus owner and endpoint generations, and returns the
        // coordinator's instance, whose other fields may differ from the expected load.
        var candidate = coordinator.InFlightModelContext;
        if (!coordinator.IsOwnerActive ||
            candidate is null ||
            candidate.LoadRequestId != expected.LoadRequestId ||
            candidate.OwnerLeaseGeneration != expected.OwnerLeaseGeneration ||
            candidate.EndpointLifecycleGeneration != expected.EndpointLifecycleGeneration)
        {
            current = null;
            return false;
        }

        current = candidate;
        return true;
    }

    private static void FailUndispatchedLoadChain(
        RendererModelContextCoordinator coordinator,
        InFlightModelContext load)
    {
        // Fails each load and then the next one the coordinator returns, stopping when none
        // remains or the coordinator no longer holds the expected load.
        InFlightModelContext? pending = load;
        while (pending is not null &&
               TryResolveCurrentLoad(coordinator, pending, out var current))
        {
            pending = coordinator.FailLoadEnqueue(current!).NextLoad;
        }
    }

    /// <summary>
    /// Drains spec applies first, then motion-source activations handed out by the coordinator, and
    /// finally checks whether the resident context itself needs activation.
    /// </summary>
    private void PumpResidentWork(
        CharacterRendererTarget target,
        RendererModelContextCoordinator coordinator,
        RendererMotionSourceActivationKind pendingSourceActivationKind)
    {
        // Each spec apply is enqueued with the stored correlation and completed at once as
        // succeeded when the transport accepts it; no terminal is awaited for specs.
        while (coordinator.TryBeginSpecApply(out var specDispatch))
        {
            var work = specDispatch.Work;
            // Without a correlation for the spec's generations, the apply and its recovery are
            // abandoned and the whole pump stops, skipping activations.
            if (!TryResolveSpecTransportCorrelation(target, work, out var correlation))
            {
                coordinator.AbandonSpecApply(work);
                AbandonModelRecovery(target, work);
                return;
            }

            var enqueueOutcome = _transport.TryEnqueueExpressionOverrides(
                correlation,
                specDispatch.ExpressionOverridesSnapshot);
            if (enqueueOutcome == RendererModelContextTransportEnqueueOutcome.Enqueued)
            {
                coordinator.CompleteSpecApply(work, succeeded: true);
                continue;
            }

            if (enqueueOutcome == RendererModelContextTransportEnqueueOutcome.StaleCorrelation)
            {
                coordinator.AbandonSpecApply(work);
                AbandonModelRecovery(target, work);
                return;
            }

            // Any outcome other than Enqueued or StaleCorrelation marks the apply failed first, so
            // an undefined outcome throws only after the coordinator slot is released.
            coordinator.CompleteSpecApply(work, succeeded: false);
            if (enqueueOutcome != RendererModelContextTransportEnqueueOutcome.TransportFailure)
            {
                throw new InvalidOperationException("Model-context transport returned an invalid spec enqueue outcome.");
            }

            // A transport failure ends the pump here, so no activation runs after a failed spec
            // apply in the same call.
            return;
        }

        while (coordinator.TryBeginMotionSourceActivation(out var activationDispatch))
        {
            var dispatch = activationDispatch;
            // Proof, activation id, correlation and recovery data are all captured before the sink
            // call, so the sink and the later checks see the same values.
            var attemptedProof = CreateActivationProof(dispatch.Work);
            var activationId = new RendererMotionSourceActivationId(Guid.NewGuid());
            var activationCorrelation = CreateActivationCorrelation(target, dispatch.Work);
            // Null when no recovery is pending for the target.
            var recoveryActivation = CreateModelRecoveryActivation(target);
            try
            {
                _motionSourceActivationSink.BeginMotionSourceActivation(new RendererMotionSourceActivationRequest(
                    activationId,
                    pendingSourceActivationKind,
                    activationCorrelation,
                    dispatch.MotionSource,
                    recoveryActivation));
            }
            catch
            {
                // Completion has not entered the coordinator yet; release the pending activation
                // slot when the sink fails synchronously.
                coordinator.CompleteMotionSourceActivation(dispatch.Work, succeeded: false);
                // Recording the failed proof keeps ActivateResidentSource from retrying this
                // resident and lets GetSnapshot report ActivationFailed.
                _failedSourceActivationProofs[target] = attemptedProof;
                throw;
            }

            var result = coordinator.CompleteMotionSourceActivation(dispatch.Work, succeeded: true);
            // Proof, current activation and awaited recovery are recorded only when the
            // coordinator commits; otherwise the sink is simply told the activation did not
            // commit.
            if (result.Committed)
            {
                _sourceActivationProofs[target] = attemptedProof;
                _failedSourceActivationProofs.Remove(target);
                _currentSourceActivations[target] = new CurrentMotionSourceActivation(
                    activationId,
                    activationCorrelation);
                RegisterAwaitingModelRecoveryActivation(target, activationId, recoveryActivation);
            }

            var committedApplyMode = _motionSourceActivationSink.CompleteMotionSourceActivation(activationId, result.Committed);
            ValidateApplyMode(committedApplyMode);
            // Recovery is acknowledged at once only in Synchronous mode. In other modes it stays
            // awaiting until AcknowledgeModelRecoveryStateCommitted is called externally.
            if (result.Committed &&
                committedApplyMode == RendererMotionSourceActivationApplyMode.Synchronous &&
                recoveryActivation is not null)
            {
                AcknowledgeModelRecoveryStateCommitted(target, activationId, recoveryActivation.OperationId);
            }
        }

        // Runs even when the loop handed out nothing, so a resident needing activation with no
        // coordinator work is still covered.
        ActivateResidentSource(target, coordinator);
    }

    private void ActivateResidentSource(
        CharacterRendererTarget target,
        RendererModelContextCoordinator coordinator)
    {
        var desired = coordinator.CurrentDesiredModelContext;
        var resident = coordinator.ResidentModelContext;
        var failed = coordinator.FailedModelIntentBarrier;
        // Nothing to activate while a load is in flight or either context is missing.
        if (coordinator.InFlightModelContext is not null || desired is null || resident is null)
        {
            return;
        }

        // The resident is current when its identity equals the desired one, its applied VRM load
        // spec revision is at least the desired one (desired 4 with applied 5 qualifies, applied 3
        // does not), its motion-source revision is equal, and no failure barrier exists.
        var residentCurrent = Equals(resident.Identity, desired.Identity) &&
            resident.AppliedVrmLoadSpecRevision >= desired.VrmLoadSpecRevision &&
            resident.MotionSourceRevision == desired.MotionSourceRevision &&
            failed is null;
        // Fallback: the resident is a different model while the failure barrier names the desired
        // identity, so the older resident stays shown and is activated.
        var fallbackVisible = !Equals(resident.Identity, desired.Identity) &&
            failed is not null &&
            Equals(failed.Identity, desired.Identity);
        if (!residentCurrent && !fallbackVisible)
        {
            return;
        }

        var attemptedProof = CreateActivationProof(resident);
        // A resident whose proof is already committed or failed is skipped, so repeated pumps do
        // not activate it again.
        if (_sourceActivationProofs.TryGetValue(target, out var committedProof) &&
            committedProof.Equals(attemptedProof))
        {
            return;
        }
        if (_failedSourceActivationProofs.TryGetValue(target, out var failedProof) &&
            failedProof.Equals(attemptedProof))
        {
            return;
        }

        var activationId = new RendererMotionSourceActivationId(Guid.NewGuid());
        var activationCorrelation = CreateActivationCorrelation(target, resident);
        var recoveryActivation = CreateModelRecoveryActivation(target);
        try
        {
            _motionSourceActivationSink.BeginMotionSourceActivation(new RendererMotionSourceActivationRequest(
                activationId,
                RendererMotionSourceActivationKind.ResidentModelContext,
                activationCorrelation,
                resident.MotionSource,
                recoveryActivation));
        }
        catch
        {
            _failedSourceActivationProofs[target] = attemptedProof;
            throw;
        }

        // After the sink call the coordinator is checked again; if no qualifying resident matches
        // the attempted generations and motion revision with correlating identities, the sink is
        // told not committed.
        if (!TryResolveCurrentResidentActivationProof(coordinator, attemptedProof, out var currentProof))
        {
            ValidateApplyMode(_motionSourceActivationSink.CompleteMotionSourceActivation(activationId, committed: false));
            return;
        }

        // If the same proof was committed while the sink call ran, this activation is completed as
        // not committed.
        if (_sourceActivationProofs.TryGetValue(target, out var alreadyCommittedProof) &&
            alreadyCommittedProof.Equals(currentProof))
        {
            ValidateApplyMode(_motionSourceActivationSink.CompleteMotionSourceActivation(activationId, committed: false));
            return;
        }

        // The proof built from the current resident is stored, so an identity alias attached
        // between the two checks is reflected.
        _sourceActivationProofs[target] = currentProof;
        _failedSourceActivationProofs.Remove(target);
        _currentSourceActivations[target] = new CurrentMotionSourceActivation(
            activationId,
            activationCorrelation);
        RegisterAwaitingModelRecoveryActivation(target, activationId, recoveryActivation);
        var applyMode = _motionSourceActivationSink.CompleteMotionSourceActivation(activationId, committed: true);
        ValidateApplyMode(applyMode);
        // Only synchronous application acknowledges the recovery immediately; other modes leave it
        // awaiting external acknowledgement.
        if (applyMode == RendererMotionSourceActivationApplyMode.Synchronous && recoveryActivation is not null)
        {
            AcknowledgeModelRecoveryStateCommitted(target, activationId, recoveryActivation.OperationId);
        }
    }

    private void EnsureModelRecovery(
        CharacterRendererTarget target,
        RendererModelContextCoordinator coordinator,
        RendererModelRecoveryCause cause = RendererModelRecoveryCause.ModelLoad,
        bool forceNew = false)
    {
        // Recovery is only tracked for Desktop and Preview targets, and only while an owner is
        // active.
        if (target != CharacterRendererTarget.Desktop && target != CharacterRendererTarget.Preview ||
            !coordinator.IsOwnerActive)
        {
            return;
        }

        // A pending recovery for the same owner and endpoint generations is reused unless forceNew
        // is set; clearing its awaited activation means only an activation registered after this
        // load can acknowledge it.
        if (!forceNew &&
            _modelRecoveries.TryGetValue(target, out var currentRecovery) &&
            currentRecovery.Request.OwnerLeaseGeneration.Value == coordinator.OwnerLeaseGeneration &&
            currentRecovery.Request.EndpointLifecycleGeneration.Value == coordinator.EndpointLifecycleGeneration)
        {
            // PendingModelRecovery is a class, so this change applies to the stored entry itself.
            currentRecovery.AwaitingActivationId = null;
            return;
        }

        var request = new RendererModelRecoveryRequest(
            new RendererModelRecoveryOperationId(Guid.NewGuid()),
            target,
            new RendererOwnerLeaseGeneration(coordinator.OwnerLeaseGeneration),
            new EndpointLifecycleGeneration(coordinator.EndpointLifecycleGeneration),
            cause);
        // Stored before the sink is told, so the entry already exists if the sink reads recovery
        // state during the call.
        _modelRecoveries[target] = new PendingModelRecovery(request);
        try
        {
            _motionSourceActivationSink.BeginModelRecovery(request);
        }
        catch
        {
            // On a sink exception the entry is removed only if it still holds this operation,
            // leaving any replacement made meanwhile in place.
            if (_modelRecoveries.TryGetValue(target, out var currentPendingRecovery) &&
                currentPendingRecovery.Request.OperationId == request.OperationId)
            {
                _modelRecoveries.Remove(target);
            }

            throw;
        }
    }

    private void MarkModelRecoveryModelCommitted(
        CharacterRendererTarget target,
        InFlightModelContext committedModel)
    {
        // Applies only to a recovery opened for the same owner and endpoint generations as the
        // committed load.
        if (_modelRecoveries.TryGetValue(target, out var recovery) &&
            recovery.Request.OwnerLeaseGeneration.Value == committedModel.OwnerLeaseGeneration &&
            recovery.Request.EndpointLifecycleGeneration.Value == committedModel.EndpointLifecycleGeneration)
        {
            recovery.HasCommittedModel = true;
        }
    }

    private RendererModelRecoveryActivation? CreateModelRecoveryActivation(CharacterRendererTarget target)
    {
        // No pending recovery means activations carry no recovery data and are never registered as
        // awaited.
        if (!_modelRecoveries.TryGetValue(target, out var recovery))
        {
            return null;
        }

        var request = recovery.Request;
        // Before any load commits the recovery resets resident state; after one has committed it
        // preserves the resident snapshot.
        return new RendererModelRecoveryActivation(
            request.OperationId,
            request.OwnerLeaseGeneration,
            request.EndpointLifecycleGeneration,
            request.Cause,
            recovery.HasCommittedModel
                ? RendererModelRecoveryCommitMode.PreserveResidentSnapshot
                : RendererModelRecoveryCommitMode.ResetResidentState);
    }

    private void RegisterAwaitingModelRecoveryActivation(
        CharacterRendererTarget target,
        RendererMotionSourceActivationId activationId,
        RendererModelRecoveryActivation? activation)
    {
        // Registers the activation only if the recovery data it carried still names the pending
        // operation and generations; a recovery replaced or removed during the activation is left
        // alone.
        if (activation is not null &&
            _modelRecoveries.TryGetValue(target, out var recovery) &&
            recovery.Request.OperationId == activation.OperationId &&
            recovery.Request.OwnerLeaseGeneration == activation.OwnerLeaseGeneration &&
            recovery.Request.EndpointLifecycleGeneration == activation.EndpointLifecycleGeneration)
        {
            recovery.AwaitingActivationId = activationId;
        }
    }

    private static void ValidateApplyMode(RendererMotionSourceActivationApplyMode applyMode)
    {
        // Enum.IsDefined rejects values outside the declared members, such as an arbitrary integer
        // cast to the enum.
        if (!Enum.IsDefined(applyMode))
        {
            throw new InvalidOperationException("Motion-source activation sink returned an invalid apply mode.");
        }
    }

    private RendererLoadTerminalOutcome ClassifyAcceptedTerminal(CharacterRendererTarget target)
    {
        var snapshot = GetSnapshot(target);
        // Checks run in priority order: a load still in flight, a ready resident proof, a visible
        // fallback, a failure barrier, and finally blocked catch-up.
        if (snapshot.InFlightModelContext is not null)
        {
            return RendererLoadTerminalOutcome.AcceptedChainContinues;
        }

        // The same proof TryCreateResidentContextProof exposes to callers, so Ready here means the
        // motion source for the current resident has committed.
        if (TryCreateResidentContextProof(target, out _))
        {
            return RendererLoadTerminalOutcome.AcceptedCurrentDesiredReady;
        }

        if (snapshot.ResidentModelContext is not null &&
            snapshot.DesiredModelContext is not null &&
            !Equals(snapshot.ResidentModelContext.Identity, snapshot.DesiredModelContext.Identity) &&
            snapshot.FailedModelIntentBarrier is not null)
        {
            // A different resident stays on screen while the failure barrier exists.
            return RendererLoadTerminalOutcome.AcceptedResidentFallback;
        }

        // No ready proof and no fallback: a barrier means the desired intent failed; without one
        // the resident is waiting on motion-source catch-up.
        return snapshot.FailedModelIntentBarrier is not null
            ? RendererLoadTerminalOutcome.AcceptedFailedBarrier
            : RendererLoadTerminalOutcome.AcceptedCatchUpBlocked;
    }

    /// <summary>
    /// The proof omits the VRM load spec revision, so a spec-only change does not call for a new
    /// activation of the same resident.
    /// </summary>
    private static MotionSourceActivationProof CreateActivationProof(PendingMotionSourceActivation work)
    {
        return new MotionSourceActivationProof(
            work.OwnerLeaseGeneration,
            work.EndpointLifecycleGeneration,
            work.Identity,
            work.MotionSourceRevision);
    }

    /// <summary>
    /// Unlike the proof, the correlation carries the pending work's VRM load spec revision.
    /// </summary>
    private static RendererMotionSourceActivationCorrelation CreateActivationCorrelation(
        CharacterRendererTarget target,
        PendingMotionSourceActivation work)
    {
        return new RendererMotionSourceActivationCorrelation(
            target,
            new RendererOwnerLeaseGeneration(work.OwnerLeaseGeneration),
            new EndpointLifecycleGeneration(work.EndpointLifecycleGeneration),
            work.Identity,
            work.VrmLoadSpecRevision,
            work.MotionSourceRevision);
    }

    /// <summary>
    /// Uses the resident's endpoint generation so it compares equal to proofs made from pending
    /// work on the same resident.
    /// </summary>
    private static MotionSourceActivationProof CreateActivationProof(ActiveModelContext resident)
    {
        return new MotionSourceActivationProof(
            resident.OwnerLeaseGeneration,
            resident.ResidentEndpointLifecycleGeneration,
            resident.Identity,
            resident.MotionSourceRevision);
    }

    /// <summary>
    /// Uses the applied VRM load spec revision, the revision the resident actually runs.
    /// </summary>
    private static RendererMotionSourceActivationCorrelation CreateActivationCorrelation(
        CharacterRendererTarget target,
        ActiveModelContext resident)
    {
        return new RendererMotionSourceActivationCorrelation(
            target,
            new RendererOwnerLeaseGeneration(resident.OwnerLeaseGeneration),
            new EndpointLifecycleGeneration(resident.ResidentEndpointLifecycleGeneration),
            resident.Identity,
            resident.AppliedVrmLoadSpecRevision,
            resident.MotionSourceRevision);
    }

    private static bool TryResolveCurrentResidentActivationProof(
        RendererModelContextCoordinator coordinator,
        MotionSourceActivationProof attemptedProof,
        out MotionSourceActivationProof committedProof)
    {
        var desired = coordinator.CurrentDesiredModelContext;
        var resident = coordinator.ResidentModelContext;
        var failed = coordinator.FailedModelIntentBarrier;
        // Returns false and hands back the attempted proof unchanged when there is nothing to
        // compare with.
        if (coordinator.InFlightModelContext is not null || desired is null || resident is null)
        {
            committedProof = attemptedProof;
            return false;
        }

        var residentCurrent = Equals(resident.Identity, desired.Identity) &&
            resident.AppliedVrmLoadSpecRevision >= desired.VrmLoadSpecRevision &&
            resident.MotionSourceRevision == desired.MotionSourceRevision &&
            failed is null;
        var fallbackVisible = !Equals(resident.Identity, desired.Identity) &&
            failed is not null &&
            Equals(failed.Identity, desired.Identity);
        // Built from the current resident and compared field by field, with identities matched as
        // aliases rather than by Equals, so an asset id attached in the meantime still matches.
        committedProof = CreateActivationProof(resident);
        return (residentCurrent || fallbackVisible) &&
            attemptedProof.OwnerLeaseGeneration == committedProof.OwnerLeaseGeneration &&
            attemptedProof.EndpointLifecycleGeneration == committedProof.EndpointLifecycleGeneration &&
            attemptedProof.MotionSourceRevision == committedProof.MotionSourceRevision &&
            ModelIntentAliasesCorrelate(attemptedProof.Identity, committedProof.Identity);
    }

    private static void RewriteActivationProofIdentity(
        Dictionary<CharacterRendererTarget, MotionSourceActivationProof> proofs,
        CharacterRendererTarget target,
        ActiveModelContext resident)
    {
        // Rewrites only a proof for the same owner generation, endpoint generation and
        // motion-source revision; every other field is kept.
        if (proofs.TryGetValue(target, out var proof) &&
            proof.OwnerLeaseGeneration == resident.OwnerLeaseGeneration &&
            proof.EndpointLifecycleGeneration == resident.ResidentEndpointLifecycleGeneration &&
            proof.MotionSourceRevision == resident.MotionSourceRevision)
        {
            proofs[target] = proof with { Identity = resident.Identity };
        }
    }

    private static bool ModelIntentAliasesCorrelate(
        ModelIntentIdentity left,
        ModelIntentIdentity right)
    {
        // Character ids are compared ordinally, and the intent revision and the persistent VRM
        // path must match.
        if (!string.Equals(left.CharacterId, right.CharacterId, StringComparison.Ordinal) ||
            left.ModelIntentRevision != right.ModelIntentRevision ||
            !left.VrmIdentity.HasSamePersistentPath(right.VrmIdentity))
        {
            return false;
        }

        // Asset ids are compared only when both sides have one; if either lacks an asset id the
        // identities still correlate, for example null versus an assigned asset id.
        return left.VrmIdentity.AssetId is { } leftAssetId &&
            right.VrmIdentity.AssetId is { } rightAssetId
            ? leftAssetId == rightAssetId
            : true;
    }

    private static void ValidateCurrentTransportCorrelation(
        RendererModelContextCoordinator coordinator,
        RendererModelContextTransportCorrelation correlation)
    {
        // Throws instead of returning false, for callers that must not continue with a correlation
        // that is not current.
        if (!coordinator.IsOwnerActive ||
            coordinator.OwnerLeaseGeneration != correlation.OwnerLease.Generation.Value ||
            coordinator.EndpointLifecycleGeneration != correlation.Endpoint.Generation.Value)
        {
            throw new InvalidOperationException("The model-context transport correlation is not current for the coordinator.");
        }
    }

    private bool IsCurrentDesiredTransportCorrelation(
        CharacterRendererTarget target,
        RendererModelContextCoordinator coordinator,
        RendererModelContextTransportCorrelation correlation)
    {
        // Besides live generations, a correlation must exist in the stored table; equality then
        // also covers the navigation version.
        if (correlation.OwnerLease.Target != target ||
            !coordinator.IsOwnerActive ||
            coordinator.OwnerLeaseGeneration != correlation.OwnerLease.Generation.Value ||
            coordinator.EndpointLifecycleGeneration != correlation.Endpoint.Generation.Value ||
            !_desiredTransportCorrelations.TryGetValue(target, out var current))
        {
            return false;
        }

        return current == correlation;
    }

    private bool TryResolveLoadTransportCorrelation(
        CharacterRendererTarget target,
        InFlightModelContext load,
        RendererModelContextTransportCorrelation? preferred,
        out RendererModelContextTransportCorrelation correlation)
    {
        // When a preferred correlation is given, it is the only candidate; a mismatch fails
        // without falling back to the stored one.
        if (preferred is { } initial)
        {
            if (IsTransportCorrelationForWork(
                target,
                load.OwnerLeaseGeneration,
                load.EndpointLifecycleGeneration,
                initial))
            {
                correlation = initial;
                return true;
            }

            correlation = default;
            return false;
        }

        // Without a preferred correlation, the stored one is used if it matches the load's
        // generations.
        if (_desiredTransportCorrelations.TryGetValue(target, out correlation) &&
            IsTransportCorrelationForWork(
                target,
                load.OwnerLeaseGeneration,
                load.EndpointLifecycleGeneration,
                correlation))
        {
            return true;
        }

        correlation = default;
        return false;
    }

    private bool TryResolveSpecTransportCorrelation(
        CharacterRendererTarget target,
        PendingSpecApply work,
        out RendererModelContextTransportCorrelation correlation)
    {
        // Spec applies always use the stored correlation and fail when it is missing or for other
        // generations.
        return _desiredTransportCorrelations.TryGetValue(target, out correlation) &&
            IsTransportCorrelationForWork(
                target,
                work.OwnerLeaseGeneration,
                work.EndpointLifecycleGeneration,
                correlation);
    }

    private static bool IsTransportCorrelationForWork(
        CharacterRendererTarget target,
        long ownerLeaseGeneration,
        long endpointLifecycleGeneration,
        RendererModelContextTransportCorrelation correlation)
    {
        // Target and both generations are compared; the navigation version is not.
        return correlation.OwnerLease.Target == target &&
            correlation.OwnerLease.Generation.Value == ownerLeaseGeneration &&
            correlation.Endpoint.Generation.Value == endpointLifecycleGeneration;
    }

    private void AbandonModelRecovery(
        CharacterRendererTarget target,
        InFlightModelContext work)
    {
        // Both overloads pass the work's generations to the shared check.
        AbandonModelRecovery(target, work.OwnerLeaseGeneration, work.EndpointLifecycleGeneration);
    }

    private void AbandonModelRecovery(
        CharacterRendererTarget target,
        PendingSpecApply work)
    {
        AbandonModelRecovery(target, work.OwnerLeaseGeneration, work.EndpointLifecycleGeneration);
    }

    private void AbandonModelRecovery(
        CharacterRendererTarget target,
        long ownerLeaseGeneration,
        long endpointLifecycleGeneration)
    {
        // Only a recovery opened for the same owner and endpoint generations is dropped, so
        // abandoning outdated work never removes a newer recovery.
        if (_modelRecoveries.TryGetValue(target, out var recovery) &&
            recovery.Request.OwnerLeaseGeneration.Value == ownerLeaseGeneration &&
            recovery.Request.EndpointLifecycleGeneration.Value == endpointLifecycleGeneration)
        {
            _modelRecoveries.Remove(target);
        }
    }

    private static RendererModelContextTransportCorrelation CreateTestingCorrelation(
        CharacterRendererTarget target,
        RendererModelContextCoordinator coordinator)
    {
        // A lease generation of zero or below is rejected before the correlation is built.
        if (coordinator.OwnerLeaseGeneration <= 0)
        {
            throw new InvalidOperationException("A test transport correlation requires a positive owner lease generation.");
        }

        // Navigation version 0 is used, so this correlation equals a stored one only if that was
        // also stored with version 0.
        return new RendererModelContextTransportCorrelation(
            new RendererOwnerLease(target, new RendererOwnerLeaseGeneration(coordinator.OwnerLeaseGeneration)),
            new RendererEndpointLifecycleStamp(
                new EndpointLifecycleGeneration(coordinator.EndpointLifecycleGeneration),
                new RendererNavigationVersion(0)));
    }

    private RendererModelContextCoordinator GetCoordinator(CharacterRendererTarget target)
    {
        if (!_coordinators.TryGetValue(target, out var coordinator))
        {
            // Unknown targets fail loudly instead of silently creating state.
            throw new ArgumentOutOfRangeException(nameof(target), target, "Renderer target is not registered.");
        }

        return coordinator;
    }

    /// <summary>
    /// Pairs the transport request id with the coordinator load and the correlation it was enqueued
    /// under; terminals match on the id and use the other two.
    /// </summary>
    private sealed record DispatchedModelLoad(
        RendererTransportLoadRequestId TransportRequestId,
        InFlightModelContext ModelContext,
        RendererModelContextTransportCorrelation TransportCorrelation);

    /// <summary>
    /// Holds what IsCurrentModelCatalogRequest needs after the dispatched entry is gone.
    /// </summary>
    private sealed record ResidentModelCatalogRequest(
        RendererOwnerLease OwnerLease,
        EndpointLifecycleGeneration EndpointLifecycleGeneration,
        RendererTransportLoadRequestId TransportRequestId);

    /// <summary>
    /// Value-equality record used to decide whether a resident's motion source has already been
    /// activated or has failed.
    /// </summary>
    private sealed record MotionSourceActivationProof(
        long OwnerLeaseGeneration,
        long EndpointLifecycleGeneration,
        ModelIntentIdentity Identity,
        long MotionSourceRevision);

    /// <summary>
    /// Records the activation's id together with its correlation so both can be checked against a
    /// later callback.
    /// </summary>
    private sealed record CurrentMotionSourceActivation(
        RendererMotionSourceActivationId ActivationId,
        RendererMotionSourceActivationCorrelation Correlation);

    /// <summary>
    /// Mutable and a reference type so updates through a dictionary lookup change the stored
    /// recovery directly.
    /// </summary>
    private sealed class PendingModelRecovery
    {
        public PendingModelRecovery(RendererModelRecoveryRequest request)
        {
            Request = request;
        }

        public RendererModelRecoveryRequest Request { get; }

        /// <summary>
        /// Set once a load under the same generations succeeds; decides the recovery commit mode.
        /// </summary>
        public bool HasCommittedModel { get; set; }

        /// <summary>
        /// The activation whose acknowledgement ends the recovery; cleared when a new load reuses
        /// the recovery.
        /// </summary>
        public RendererMotionSourceActivationId? AwaitingActivationId { get; set; }
    }
}
