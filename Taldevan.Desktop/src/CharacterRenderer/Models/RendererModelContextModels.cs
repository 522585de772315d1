/*
 * Holds immutable snapshots of a character model's context at three stages: the desired context,
 * an in-flight load built from a desired context, and the active context. Each constructor that
 * validates rejects negative generation and revision counters, and most also reject a null
 * identity. The public in-flight constructor copies the desired context's fields into its own
 * properties. Each WithIdentity method builds a new record with every other value kept. The proof
 * and the revision snapshot carry counters, and record equality compares all of them.
 */
using System;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public sealed record CurrentDesiredModelContext
{
    /// <summary>
    /// The motion source revision defaults to 0 and the motion source to null, so callers that
    /// leave them out get a context with no motion source. Zero passes the range checks; only
    /// negative values throw.
    /// </summary>
    public CurrentDesiredModelContext(
        ModelIntentIdentity identity,
        long vrmLoadSpecRevision,
        VrmLoadSpec loadSpec,
        long motionSourceRevision = 0,
        RendererMotionSourceSnapshot? motionSource = null)
    {
        // Null checks run before range checks, so a null identity with a revision of -1 throws
        // ArgumentNullException, not ArgumentOutOfRangeException.
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(loadSpec);
        if (vrmLoadSpecRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(vrmLoadSpecRevision));
        }
        if (motionSourceRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(motionSourceRevision));
        }

        Identity = identity;
        VrmLoadSpecRevision = vrmLoadSpecRevision;
        LoadSpec = loadSpec;
        MotionSourceRevision = motionSourceRevision;
        MotionSource = motionSource;
    }

    public ModelIntentIdentity Identity { get; }
    public long VrmLoadSpecRevision { get; }
    public VrmLoadSpec LoadSpec { get; }
    public long MotionSourceRevision { get; }
    public RendererMotionSourceSnapshot? MotionSource { get; }

    /// <summary>
    /// This goes through the validating constructor, so a null identity throws. The revisions, spec
    /// and motion source carry over unchanged; for example, VrmLoadSpecRevision 3 stays 3.
    /// </summary>
    public CurrentDesiredModelContext WithIdentity(ModelIntentIdentity identity) =>
        new(identity, VrmLoadSpecRevision, LoadSpec, MotionSourceRevision, MotionSource);
}

public readonly record struct ModelLoadRequestId
{
    /// <summary>
    /// A request id must be at least 1, while the revisions in this file accept 0.
    /// default(ModelLoadRequestId) skips this constructor and has Value 0, which no constructed id
    /// can have.
    /// </summary>
    public ModelLoadRequestId(long value)
    {
        if (value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        Value = value;
    }

    public long Value { get; }
    /// <summary>
    /// Returns just the number, so id 42 prints as "42" rather than as a listing of the record's
    /// members.
    /// </summary>
    public override string ToString() => Value.ToString();
}

public sealed record InFlightModelContext
{
    /// <summary>
    /// LoadRequestId needs no check here because its own constructor already requires a positive
    /// value. Identity and LoadSpec are not null-checked again because the snapshot's constructor
    /// already checked them.
    /// </summary>
    public InFlightModelContext(
        ModelLoadRequestId loadRequestId,
        long endpointLifecycleGeneration,
        long ownerLeaseGeneration,
        CurrentDesiredModelContext processSnapshot)
    {
        ArgumentNullException.ThrowIfNull(processSnapshot);
        if (endpointLifecycleGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(endpointLifecycleGeneration));
        }
        if (ownerLeaseGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ownerLeaseGeneration));
        }
        LoadRequestId = loadRequestId;
        EndpointLifecycleGeneration = endpointLifecycleGeneration;
        OwnerLeaseGeneration = ownerLeaseGeneration;
        Identity = processSnapshot.Identity;
        VrmLoadSpecRevision = processSnapshot.VrmLoadSpecRevision;
        LoadSpec = processSnapshot.LoadSpec;
        MotionSourceRevision = processSnapshot.MotionSourceRevision;
        MotionSource = processSnapshot.MotionSource;
    }

    /// <summary>
    /// This constructor skips every check. Because it is private, only WithIdentity calls it,
    /// passing values copied from an existing instance.
    /// </summary>
    private InFlightModelContext(
        ModelLoadRequestId loadRequestId,
        long endpointLifecycleGeneration,
        long ownerLeaseGeneration,
        ModelIntentIdentity identity,
        long vrmLoadSpecRevision,
        VrmLoadSpec loadSpec,
        long motionSourceRevision,
        RendererMotionSourceSnapshot? motionSource)
    {
        LoadRequestId = loadRequestId;
        EndpointLifecycleGeneration = endpointLifecycleGeneration;
        OwnerLeaseGeneration = ownerLeaseGeneration;
        Identity = identity;
        VrmLoadSpecRevision = vrmLoadSpecRevision;
        LoadSpec = loadSpec;
        MotionSourceRevision = motionSourceRevision;
        MotionSource = motionSource;
    }

    public ModelLoadRequestId LoadRequestId { get; }
    public long EndpointLifecycleGeneration { get; }
    public long OwnerLeaseGeneration { get; }
    public ModelIntentIdentity Identity { get; }
    public long VrmLoadSpecRevision { get; }
    public VrmLoadSpec LoadSpec { get; }
    public long MotionSourceRevision { get; }
    public RendererMotionSourceSnapshot? MotionSource { get; }

    public InFlightModelContext WithIdentity(ModelIntentIdentity identity) =>
        new(LoadRequestId, EndpointLifecycleGeneration, OwnerLeaseGeneration, identity, VrmLoadSpecRevision, LoadSpec, MotionSourceRevision, MotionSource);
}

public sealed record ActiveModelContext
{
    /// <summary>
    /// The active context keeps only the applied load spec revision number, not the spec itself.
    /// </summary>
    public ActiveModelContext(
        ModelIntentIdentity identity,
        long residentEndpointLifecycleGeneration,
        long ownerLeaseGeneration,
        long appliedVrmLoadSpecRevision,
        long motionSourceRevision,
        RendererMotionSourceSnapshot? motionSource)
    {
        ArgumentNullException.ThrowIfNull(identity);
        if (residentEndpointLifecycleGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(residentEndpointLifecycleGeneration));
        }
        if (ownerLeaseGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ownerLeaseGeneration));
        }
        if (appliedVrmLoadSpecRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(appliedVrmLoadSpecRevision));
        }
        if (motionSourceRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(motionSourceRevision));
        }
        Identity = identity;
        ResidentEndpointLifecycleGeneration = residentEndpointLifecycleGeneration;
        OwnerLeaseGeneration = ownerLeaseGeneration;
        AppliedVrmLoadSpecRevision = appliedVrmLoadSpecRevision;
        MotionSourceRevision = motionSourceRevision;
        MotionSource = motionSource;
    }

    public ModelIntentIdentity Identity { get; }
    public long ResidentEndpointLifecycleGeneration { get; }
    public long OwnerLeaseGeneration { get; }
    public long AppliedVrmLoadSpecRevision { get; }
    public long MotionSourceRevision { get; }
    public RendererMotionSourceSnapshot? MotionSource { get; }

    public ActiveModelContext WithIdentity(ModelIntentIdentity identity) =>
        new(identity, ResidentEndpointLifecycleGeneration, OwnerLeaseGeneration, AppliedVrmLoadSpecRevision, MotionSourceRevision, MotionSource);

    /// <summary>
    /// This goes through the validating constructor, so a revision of -1 throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public ActiveModelContext WithAppliedSpecRevision(long revision) =>
        new(Identity, ResidentEndpointLifecycleGeneration, OwnerLeaseGeneration, revision, MotionSourceRevision, MotionSource);
    /// <summary>
    /// The revision and the snapshot are replaced together, so one cannot change without the other.
    /// A null motion source is accepted.
    /// </summary>
    public ActiveModelContext WithMotionSource(long motionSourceRevision, RendererMotionSourceSnapshot? motionSource) =>
        new(Identity, ResidentEndpointLifecycleGeneration, OwnerLeaseGeneration, AppliedVrmLoadSpecRevision, motionSourceRevision, motionSource);
}

public sealed record RendererResidentContextProof
{
    /// <summary>
    /// Because the constructor is internal, only code in the same assembly can create a proof.
    /// Negative counters and a null identity are rejected as they are elsewhere in this file.
    /// </summary>
    internal RendererResidentContextProof(
        long ownerLeaseGeneration,
        long endpointLifecycleGeneration,
        ModelIntentIdentity identity,
        long vrmLoadSpecRevision,
        long motionSourceRevision)
    {
        if (ownerLeaseGeneration < 0) throw new ArgumentOutOfRangeException(nameof(ownerLeaseGeneration));
        if (endpointLifecycleGeneration < 0) throw new ArgumentOutOfRangeException(nameof(endpointLifecycleGeneration));
        ArgumentNullException.ThrowIfNull(identity);
        if (vrmLoadSpecRevision < 0) throw new ArgumentOutOfRangeException(nameof(vrmLoadSpecRevision));
        if (motionSourceRevision < 0) throw new ArgumentOutOfRangeException(nameof(motionSourceRevision));
        OwnerLeaseGeneration = ownerLeaseGeneration;
        EndpointLifecycleGeneration = endpointLifecycleGeneration;
        Identity = identity;
        VrmLoadSpecRevision = vrmLoadSpecRevision;
        MotionSourceRevision = motionSourceRevision;
    }
    public long OwnerLeaseGeneration { get; }
    public long EndpointLifecycleGeneration { get; }
    public ModelIntentIdentity Identity { get; }
    public long VrmLoadSpecRevision { get; }
    public long MotionSourceRevision { get; }
}

/// <summary>
/// Unlike the records above, this struct does no validation, so either revision may be null or
/// negative.
/// </summary>
public readonly record struct RendererModelContextRevisionSnapshot(
    long? DesiredRevision,
    long? ResidentRevision,
    RendererModelContextCatchUpState State);
