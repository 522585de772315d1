/*
 * Holds the value types for a failed model intent and for the results of model-load, spec-apply
 * and motion-source-activation completions. The barrier checks its generations and identity when
 * it is built, and can be re-keyed to another identity while keeping both generations.
 */
namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

/// <summary>A failed exact intent remains a barrier for the same endpoint lifecycle and owner lease.</summary>
public sealed record FailedModelIntentBarrier
{
    public FailedModelIntentBarrier(long endpointLifecycleGeneration, long ownerLeaseGeneration, ModelIntentIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        // Zero is allowed for both generations; only negative values are rejected, and the checks
        // run before any property is assigned.
        if (endpointLifecycleGeneration < 0) throw new ArgumentOutOfRangeException(nameof(endpointLifecycleGeneration));
        if (ownerLeaseGeneration < 0) throw new ArgumentOutOfRangeException(nameof(ownerLeaseGeneration));
        EndpointLifecycleGeneration = endpointLifecycleGeneration; OwnerLeaseGeneration = ownerLeaseGeneration; Identity = identity;
    }
    public long EndpointLifecycleGeneration { get; }
    public long OwnerLeaseGeneration { get; }
    public ModelIntentIdentity Identity { get; }

    /// <summary>
    /// Returns a new barrier instead of changing this one, so the new identity passes the same null
    /// check in the constructor.
    /// </summary>
    public FailedModelIntentBarrier WithIdentity(ModelIntentIdentity identity) => new(EndpointLifecycleGeneration, OwnerLeaseGeneration, identity);
}

public readonly record struct ModelLoadCompletionResult(bool Accepted, InFlightModelContext NextLoad);
public readonly record struct SpecApplyCompletionResult(bool Accepted, bool Committed);
public readonly record struct MotionSourceActivationCompletionResult(bool Accepted, bool Committed);
