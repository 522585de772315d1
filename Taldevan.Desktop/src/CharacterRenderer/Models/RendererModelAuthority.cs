/*
 * Defines immutable values that describe the renderer's model state and the work it may dispatch.
 * One record captures the endpoint and owner generations, readiness flags, the desired, in-flight
 * and resident model contexts, the failure barrier and two catch-up revisions at a single moment.
 * Pending spec-apply and motion-source-activation records each stamp one unit of work with the
 * generations, identity and revisions it was created under. Dispatch records pair that work with
 * the data it carries. Changing a pending record's identity produces a new instance, and the
 * original is left untouched.
 */
using System;
using System.Collections.Immutable;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

/// <summary>
/// Holds every field in one value, so code reading it sees generations, flags and contexts taken
/// together rather than read one at a time.
/// </summary>
public sealed record RendererModelContextSnapshot(
    long EndpointLifecycleGeneration,
    long OwnerLeaseGeneration,
    bool IsOwnerActive,
    bool IsEndpointReady,
    CurrentDesiredModelContext DesiredModelContext,
    InFlightModelContext InFlightModelContext,
    ActiveModelContext ResidentModelContext,
    FailedModelIntentBarrier FailedModelIntentBarrier,
    RendererModelContextRevisionSnapshot VrmSpecCatchUp,
    RendererModelContextRevisionSnapshot MotionSourceCatchUp);

/// <summary>
/// Renderer-owned pre-success apply scope. It never resolves resources or
/// projects control, animation, look-at, or spring-bone state.
/// </summary>
public sealed record PendingSpecApply
{
    public PendingSpecApply(
        long endpointLifecycleGeneration,
        long ownerLeaseGeneration,
        ModelIntentIdentity identity,
        long vrmLoadSpecRevision)
    {
        // Validation runs before any property is set, so a failed check leaves no partly built
        // instance; zero is accepted, and -1 throws ArgumentOutOfRangeException.
        ArgumentNullException.ThrowIfNull(identity);
        if (endpointLifecycleGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(endpointLifecycleGeneration));
        }

        if (ownerLeaseGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ownerLeaseGeneration));
        }

        if (vrmLoadSpecRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(vrmLoadSpecRevision));
        }

        EndpointLifecycleGeneration = endpointLifecycleGeneration;
        OwnerLeaseGeneration = ownerLeaseGeneration;
        Identity = identity;
        VrmLoadSpecRevision = vrmLoadSpecRevision;
    }

    public long EndpointLifecycleGeneration { get; }

    public long OwnerLeaseGeneration { get; }

    public ModelIntentIdentity Identity { get; }

    public long VrmLoadSpecRevision { get; }

    /// <summary>
    /// Builds the copy through the constructor, so the checks run again and a null identity throws
    /// ArgumentNullException.
    /// </summary>
    public PendingSpecApply WithIdentity(ModelIntentIdentity identity)
    {
        return new PendingSpecApply(
            EndpointLifecycleGeneration,
            OwnerLeaseGeneration,
            identity,
            VrmLoadSpecRevision);
    }
}

/// <summary>
/// Pairs the work with an ImmutableArray of expression overrides, so the list handed out cannot be
/// changed afterwards.
/// </summary>
public sealed record SpecApplyDispatch(
    PendingSpecApply Work,
    ImmutableArray<VrmExpressionOverrideSnapshot> ExpressionOverridesSnapshot);

/// <summary>
/// Work scope for motion-source activation only.
/// </summary>
public sealed record PendingMotionSourceActivation
{
    public PendingMotionSourceActivation(
        long endpointLifecycleGeneration,
        long ownerLeaseGeneration,
        ModelIntentIdentity identity,
        long vrmLoadSpecRevision,
        long motionSourceRevision)
    {
        // Applies the same checks as the spec-apply record and also requires the motion-source
        // revision to be non-negative.
        ArgumentNullException.ThrowIfNull(identity);
        if (endpointLifecycleGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(endpointLifecycleGeneration));
        }

        if (ownerLeaseGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ownerLeaseGeneration));
        }

        if (vrmLoadSpecRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(vrmLoadSpecRevision));
        }

        if (motionSourceRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(motionSourceRevision));
        }

        EndpointLifecycleGeneration = endpointLifecycleGeneration;
        OwnerLeaseGeneration = ownerLeaseGeneration;
        Identity = identity;
        VrmLoadSpecRevision = vrmLoadSpecRevision;
        MotionSourceRevision = motionSourceRevision;
    }

    public long EndpointLifecycleGeneration { get; }

    public long OwnerLeaseGeneration { get; }

    public ModelIntentIdentity Identity { get; }

    public long VrmLoadSpecRevision { get; }

    public long MotionSourceRevision { get; }

    /// <summary>
    /// Keeps both revisions and both generations, so only the identity differs from the source
    /// record.
    /// </summary>
    public PendingMotionSourceActivation WithIdentity(ModelIntentIdentity identity)
    {
        return new PendingMotionSourceActivation(
            EndpointLifecycleGeneration,
            OwnerLeaseGeneration,
            identity,
            VrmLoadSpecRevision,
            MotionSourceRevision);
    }
}

/// <summary>
/// Pairs the activation work with the motion-source snapshot it should activate.
/// </summary>
public sealed record MotionSourceActivationDispatch(
    PendingMotionSourceActivation Work,
    RendererMotionSourceSnapshot MotionSource);
