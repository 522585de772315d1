/*
 * Swaps a renderer target's character motion source in two phases. BeginMotionSourceActivation
 * installs the new source in the playback controller, starts a matching body-motion activation for
 * Desktop and Preview targets, and records what it replaced. CompleteMotionSourceActivation then
 * either commits or rolls back. A commit publishes Activated, either directly or through a
 * captured model-context effect. A rollback restores the earlier source and aborts the body
 * activation. Per-target bookkeeping tracks the newest activation ID, so finishing an older,
 * superseded activation does not undo a newer one's source; a second Complete for the same ID
 * finds nothing and returns Synchronous.
 */
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using System;
using System.Collections.Generic;

namespace Taldevan.Desktop.Features.Motion.Services;

public sealed record RendererMotionSourceActivation(
    RendererMotionSourceActivationId ActivationId,
    RendererMotionSourceActivationKind Kind,
    RendererMotionSourceActivationCorrelation Correlation,
    CharacterMotionSourceView? Source,
    RendererModelRecoveryActivation? ModelRecovery = null)
{
    /// <summary>
    /// Target and revision are read from the correlation rather than stored separately.
    /// </summary>
    public CharacterRendererTarget Target => Correlation.Target;
    public long Revision => Correlation.MotionSourceRevision;
}

public sealed class RendererMotionSourceActivationService : IRendererMotionSourceActivationSink
{
    /// <summary>
    /// Guards the three collections below; playback and body-motion calls are made outside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Activations whose Begin has finished and which await Complete, together with what they
    /// replaced.
    /// </summary>
    private readonly Dictionary<RendererMotionSourceActivationId, PreparedActivation> _prepared = [];
    /// <summary>
    /// Newest prepared activation per target; it is filled for every target, not only resolver
    /// ones, and is used to detect superseded activations.
    /// </summary>
    private readonly Dictionary<
        CharacterRendererTarget,
        RendererMotionSourceActivationId> _resolverActivations = [];
    /// <summary>
    /// IDs whose Begin is running outside the lock, so a concurrent Begin with the same ID is
    /// rejected before it touches playback state.
    /// </summary>
    private readonly HashSet<RendererMotionSourceActivationId> _preparing = [];
    private readonly MotionPlaybackController _playbackController;
    private readonly BodyMotionOrchestrator _bodyMotion;

    public RendererMotionSourceActivationService(
        MotionPlaybackController playbackController,
        BodyMotionOrchestrator bodyMotion)
    {
        ArgumentNullException.ThrowIfNull(playbackController);
        ArgumentNullException.ThrowIfNull(bodyMotion);
        _playbackController = playbackController;
        _bodyMotion = bodyMotion;
    }

    public event Action<RendererMotionSourceActivation>? Activated;

    /// <summary>
    /// Only Desktop and Preview requests reach body motion; other targets are ignored without
    /// error.
    /// </summary>
    public void BeginModelRecovery(RendererModelRecoveryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        CharacterRendererTarget target = request.Target;
        if (target == CharacterRendererTarget.Desktop ||
            target == CharacterRendererTarget.Preview)
        {
            _bodyMotion.BeginModelRecovery(request);
        }
    }

    public void BeginMotionSourceActivation(
        RendererMotionSourceActivationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Correlation);
        if (!Enum.IsDefined(request.Kind))
        {
            throw new ArgumentOutOfRangeException(nameof(request));
        }
        // A missing character ID falls back to a fixed placeholder, and a null MotionSource clears
        // the target's source.
        CharacterMotionSourceView? source = request.MotionSource is null
            ? null
            : new CharacterMotionSourceView(
                request.MotionSource.CharacterId ?? "renderer-model-context",
                request.MotionSource.DirectoryPath,
                request.MotionSource.Assignments);
        bool usesResolver = request.Target is
            CharacterRendererTarget.Desktop or CharacterRendererTarget.Preview;
        lock (_gate)
        {
            // Rejects an ID that is still awaiting Complete or is being prepared by another call.
            if (_prepared.ContainsKey(request.ActivationId) ||
                !_preparing.Add(request.ActivationId))
            {
                throw new InvalidOperationException(
                    "Motion-source activation ID is already prepared.");
            }
        }
        CharacterMotionSourceView? previousSource = null;
        bool acquiredResolver = false;
        bool exchanged = false;
        try
        {
            if (usesResolver)
            {
                // Set before the call, so that if the body-motion begin itself throws, the catch
                // still aborts it.
                acquiredResolver = true;
                _bodyMotion.BeginMotionSourceActivation(
                    request.Target,
                    request.ActivationId,
                    request.Kind,
                    new RendererOwnerLease(
                        request.Target,
                        request.Correlation.OwnerLeaseGeneration),
                    request.ModelRecovery);
            }
            // Keeps the replaced source so that a rollback can put it back.
            previousSource = _playbackController.ExchangeCharacterMotionSource(
                request.Target,
                source);
            exchanged = true;
            lock (_gate)
            {
                // When the target has no earlier entry, the out value is the default ID.
                _resolverActivations.TryGetValue(
                    request.Target,
                    out RendererMotionSourceActivationId previousActivationId);
                _prepared.Add(
                    request.ActivationId,
                    new PreparedActivation(
                        new RendererMotionSourceActivation(
                            request.ActivationId,
                            request.Kind,
                            request.Correlation,
                            source,
                            request.ModelRecovery),
                        previousSource,
                        previousActivationId,
                        usesResolver));
                // This activation becomes the newest for the target, and the earlier one stays
                // reachable through PreviousActivationId.
                _resolverActivations[request.Target] = request.ActivationId;
                _ = _preparing.Remove(request.ActivationId);
            }
        }
        catch
        {
            // Undoes the steps in reverse: it releases the reservation, restores the source if it
            // was swapped, and aborts body motion in a finally so the abort runs even if the
            // restore throws. The original exception is then rethrown.
            lock (_gate)
            {
                _ = _preparing.Remove(request.ActivationId);
            }
            try
            {
                if (exchanged)
                {
                    _playbackController.ExchangeCharacterMotionSource(
                        request.Target,
                        previousSource);
                }
            }
            finally
            {
                if (acquiredResolver)
                {
                    _bodyMotion.AbortMotionSourceActivation(
                        request.Target,
                        request.ActivationId);
                }
            }
            throw;
        }
    }

    /// <summary>
    /// Returns Synchronous for unknown or already completed IDs, for rollbacks and for superseded
    /// activations. It returns Deferred only when a committed, still-current activation has a body
    /// target.
    /// </summary>
    public RendererMotionSourceActivationApplyMode CompleteMotionSourceActivation(
        RendererMotionSourceActivationId activationId,
        bool committed)
    {
        PreparedActivation prepared;
        bool currentResolverActivation = false;
        lock (_gate)
        {
            if (!_prepared.Remove(activationId, out prepared!))
            {
                return RendererMotionSourceActivationApplyMode.Synchronous;
            }
            // Example: A then B begin on Desktop, so the target maps to B and B remembers A.
            // Completing A then finds B current, so A counts as superseded.
            currentResolverActivation = _resolverActivations.TryGetValue(
                                                prepared.Activation.Target,
                                                out RendererMotionSourceActivationId currentActivationId) &&
                currentActivationId == activationId;
            if (!committed && currentResolverActivation)
            {
                // Rolling back the newest activation hands the target back to the one before it,
                // or removes the entry when that earlier ID is empty.
                if (prepared.PreviousActivationId.Value == Guid.Empty)
                {
                    _ = _resolverActivations.Remove(prepared.Activation.Target);
                }
                else
                {
                    _resolverActivations[prepared.Activation.Target] =
                        prepared.PreviousActivationId;
                }
            }
        }
        // A committed but superseded activation is aborted like a rollback and never raises
        // Activated.
        if (!committed || !currentResolverActivation)
        {
            // Only the current activation restores its previous source, because a superseded one
            // would overwrite the newer activation's source. In the example, rolling back B
            // restores the source A installed, while completing A leaves B's source in place.
            if (currentResolverActivation)
            {
                _playbackController.ExchangeCharacterMotionSource(
                    prepared.Activation.Target,
                    prepared.PreviousSource);
            }
            if (prepared.HasBodyTarget)
            {
                _bodyMotion.AbortMotionSourceActivation(
                    prepared.Activation.Target,
                    activationId);
            }
            return RendererMotionSourceActivationApplyMode.Synchronous;
        }
        // If the scope does not capture the effect, the event is raised immediately instead.
        if (!RendererModelContextEffectScope.TryCapture(
            new RendererMotionSourceActivatedEffect(this, prepared.Activation)))
        {
            PublishActivated(prepared.Activation);
        }
        return prepared.HasBodyTarget
            ? RendererMotionSourceActivationApplyMode.Deferred
            : RendererMotionSourceActivationApplyMode.Synchronous;
    }

    private void PublishActivated(RendererMotionSourceActivation activation)
    {
        Activated?.Invoke(activation);
    }

    /// <summary>
    /// Snapshot of an activation and of what it replaced, used to commit or roll it back;
    /// HasBodyTarget mirrors whether the resolver was used.
    /// </summary>
    private sealed record PreparedActivation(
        RendererMotionSourceActivation Activation,
        CharacterMotionSourceView? PreviousSource,
        RendererMotionSourceActivationId PreviousActivationId,
        bool HasBodyTarget);

    /// <summary>
    /// Lets a capturing scope raise Activated later through the service's private publisher.
    /// </summary>
    private sealed record RendererMotionSourceActivatedEffect(
        RendererMotionSourceActivationService Service,
        RendererMotionSourceActivation Activation)
        : IRendererModelContextEffect
    {
        public void Publish()
        {
            Service.PublishActivated(Activation);
        }
    }
}
