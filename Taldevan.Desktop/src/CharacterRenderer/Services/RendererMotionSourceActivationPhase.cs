/*
 * Defines immutable records that carry a renderer motion-source activation request and,
 * optionally, a model-recovery context. Each explicit constructor checks its inputs before
 * assigning: enum arguments must be defined members, the correlation identity must be non-null,
 * and both revisions must be non-negative. An activation request combines a correlation, a
 * motion-source snapshot and an optional recovery activation, and takes its target from the
 * correlation. Recovery requests and recovery activations are tied together by an operation ID
 * whose constructor rejects Guid.Empty.
 */
namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

public readonly record struct RendererModelRecoveryOperationId
{
    public RendererModelRecoveryOperationId(Guid value)
    {
        // Only this constructor performs the check, so default(RendererModelRecoveryOperationId)
        // still holds Guid.Empty because it never runs this code.
        if (value == Guid.Empty)
            throw new ArgumentException("Model recovery operation ID must not be empty.", nameof(value));

        Value = value;
    }

    public Guid Value { get; }

    /// <summary>
    /// The "N" format writes the 32 hex digits with no hyphens or braces.
    /// </summary>
    public override string ToString() => Value.ToString("N");
}

public sealed record RendererModelRecoveryRequest
{
    public RendererModelRecoveryRequest(
        RendererModelRecoveryOperationId operationId,
        CharacterRendererTarget target,
        Models.RendererOwnerLeaseGeneration ownerLeaseGeneration,
        Models.EndpointLifecycleGeneration endpointLifecycleGeneration,
        RendererModelRecoveryCause cause)
    {
        // Enum.IsDefined rejects integers cast to the enum that match no named member, such as
        // (CharacterRendererTarget)999.
        if (!Enum.IsDefined(target))
            throw new ArgumentOutOfRangeException(nameof(target));

        if (!Enum.IsDefined(cause))
            throw new ArgumentOutOfRangeException(nameof(cause));

        OperationId = operationId;
        Target = target;
        OwnerLeaseGeneration = ownerLeaseGeneration;
        EndpointLifecycleGeneration = endpointLifecycleGeneration;
        Cause = cause;
    }

    public RendererModelRecoveryOperationId OperationId { get; }
    public CharacterRendererTarget Target { get; }
    public Models.RendererOwnerLeaseGeneration OwnerLeaseGeneration { get; }
    public Models.EndpointLifecycleGeneration EndpointLifecycleGeneration { get; }
    public RendererModelRecoveryCause Cause { get; }
}

public sealed record RendererModelRecoveryActivation
{
    /// <summary>
    /// The constructor takes no target, unlike the recovery request. It adds a commit mode, and
    /// both enum arguments are checked against their defined members.
    /// </summary>
    public RendererModelRecoveryActivation(
        RendererModelRecoveryOperationId operationId,
        Models.RendererOwnerLeaseGeneration ownerLeaseGeneration,
        Models.EndpointLifecycleGeneration endpointLifecycleGeneration,
        RendererModelRecoveryCause cause,
        RendererModelRecoveryCommitMode commitMode)
    {
        if (!Enum.IsDefined(cause))
            throw new ArgumentOutOfRangeException(nameof(cause));

        if (!Enum.IsDefined(commitMode))
            throw new ArgumentOutOfRangeException(nameof(commitMode));

        OperationId = operationId;
        OwnerLeaseGeneration = ownerLeaseGeneration;
        EndpointLifecycleGeneration = endpointLifecycleGeneration;
        Cause = cause;
        CommitMode = commitMode;
    }

    public RendererModelRecoveryOperationId OperationId { get; }
    public Models.RendererOwnerLeaseGeneration OwnerLeaseGeneration { get; }
    public Models.EndpointLifecycleGeneration EndpointLifecycleGeneration { get; }
    public RendererModelRecoveryCause Cause { get; }
    public RendererModelRecoveryCommitMode CommitMode { get; }
}

public sealed record RendererMotionSourceActivationCorrelation
{
    public RendererMotionSourceActivationCorrelation(
        CharacterRendererTarget target,
        Models.RendererOwnerLeaseGeneration ownerLeaseGeneration,
        Models.EndpointLifecycleGeneration endpointLifecycleGeneration,
        Models.ModelIntentIdentity identity,
        long vrmLoadSpecRevision,
        long motionSourceRevision)
    {
        if (!Enum.IsDefined(target))
            throw new ArgumentOutOfRangeException(nameof(target));

        // Only the reference is checked here, so the contents of the identity are not validated.
        ArgumentNullException.ThrowIfNull(identity);

        // Zero is accepted for both revisions, and only values below zero throw.
        if (vrmLoadSpecRevision < 0)
            throw new ArgumentOutOfRangeException(nameof(vrmLoadSpecRevision));

        if (motionSourceRevision < 0)
            throw new ArgumentOutOfRangeException(nameof(motionSourceRevision));

        Target = target;
        OwnerLeaseGeneration = ownerLeaseGeneration;
        EndpointLifecycleGeneration = endpointLifecycleGeneration;
        Identity = identity;
        VrmLoadSpecRevision = vrmLoadSpecRevision;
        MotionSourceRevision = motionSourceRevision;
    }

    public CharacterRendererTarget Target { get; }
    public Models.RendererOwnerLeaseGeneration OwnerLeaseGeneration { get; }
    public Models.EndpointLifecycleGeneration EndpointLifecycleGeneration { get; }
    public Models.ModelIntentIdentity Identity { get; }
    public long VrmLoadSpecRevision { get; }
    public long MotionSourceRevision { get; }
}

/// <summary>
/// Positional parameters become properties without any validation in this record, and ModelRecovery
/// stays null unless a value is passed.
/// </summary>
public sealed record RendererMotionSourceActivationRequest(
    RendererMotionSourceActivationId ActivationId,
    RendererMotionSourceActivationKind Kind,
    RendererMotionSourceActivationCorrelation Correlation,
    Models.RendererMotionSourceSnapshot MotionSource,
    RendererModelRecoveryActivation? ModelRecovery = null)
{
    /// <summary>
    /// The target is read from Correlation on every access, so it cannot differ from the
    /// correlation's target.
    /// </summary>
    public CharacterRendererTarget Target => Correlation.Target;
}
