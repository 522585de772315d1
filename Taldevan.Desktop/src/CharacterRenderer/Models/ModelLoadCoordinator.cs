/*
 * Defines two checked, read-only records for renderer model contexts. The first holds the terminal
 * correlation: target, owner-lease and endpoint-lifecycle generations, intent identity, spec and
 * motion-source revisions, and the attempt's request id. The second holds a publish request for an
 * owner lease. Each validates its inputs in its constructor and exposes only getters.
 */
namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

using Taldevan.Desktop.Features.CharacterRenderer.Services;

public sealed record RendererModelContextTerminalCorrelation {
    /// <summary>
    /// The constructor is internal, so only code in this assembly can create a correlation.
    /// </summary>
    internal RendererModelContextTerminalCorrelation(CharacterRendererTarget target, RendererOwnerLeaseGeneration ownerLeaseGeneration,
        EndpointLifecycleGeneration endpointLifecycleGeneration, ModelIntentIdentity identity, long vrmLoadSpecRevision, long motionSourceRevision,
        RendererTransportLoadRequestId attemptRequestId)
    {
        // Enum.IsDefined rejects target values cast from numbers that match no declared member.
        if (!Enum.IsDefined(target)) throw new ArgumentOutOfRangeException(nameof(target));
        ArgumentNullException.ThrowIfNull(identity);
        // Revisions may be zero but not negative; the two generation arguments and the attempt
        // request id are stored without any check here.
        if (vrmLoadSpecRevision < 0) throw new ArgumentOutOfRangeException(nameof(vrmLoadSpecRevision));
        if (motionSourceRevision < 0) throw new ArgumentOutOfRangeException(nameof(motionSourceRevision));
        Target = target; OwnerLeaseGeneration = ownerLeaseGeneration; EndpointLifecycleGeneration = endpointLifecycleGeneration; Identity = identity;
        VrmLoadSpecRevision = vrmLoadSpecRevision; MotionSourceRevision = motionSourceRevision; AttemptRequestId = attemptRequestId;
    }
    public CharacterRendererTarget Target { get; } public RendererOwnerLeaseGeneration OwnerLeaseGeneration { get; }
    public EndpointLifecycleGeneration EndpointLifecycleGeneration { get; } public ModelIntentIdentity Identity { get; }
    public long VrmLoadSpecRevision { get; } public long MotionSourceRevision { get; } public RendererTransportLoadRequestId AttemptRequestId { get; }
}

public sealed record RendererModelContextPublishRequest {
    /// <summary>
    /// When the caller leaves out publishCause, it defaults to ContinueCurrent.
    /// </summary>
    public RendererModelContextPublishRequest(RendererOwnerLease ownerLease, string characterId, VrmIdentity vrmIdentity, VrmLoadSpec loadSpec,
        RendererMotionSourceSnapshot motionSource, RendererModelContextPublishCause publishCause = RendererModelContextPublishCause.ContinueCurrent)
    {
        // Only the VRM identity and load spec are null-checked; the owner lease, character id and
        // motion source are stored as passed.
        ArgumentNullException.ThrowIfNull(vrmIdentity); ArgumentNullException.ThrowIfNull(loadSpec);
        if (!Enum.IsDefined(publishCause)) throw new ArgumentOutOfRangeException(nameof(publishCause));
        OwnerLease = ownerLease; CharacterId = characterId; VrmIdentity = vrmIdentity; LoadSpec = loadSpec; MotionSource = motionSource;
        PublishCause = publishCause;
    }
    public RendererOwnerLease OwnerLease { get; }
    /// <summary>
    /// Target is read from the lease each time instead of being stored, so it always matches
    /// OwnerLease.
    /// </summary>
    public CharacterRendererTarget Target => OwnerLease.Target;
    public string CharacterId { get; }
    public VrmIdentity VrmIdentity { get; }
    public VrmLoadSpec LoadSpec { get; }
    public RendererMotionSourceSnapshot MotionSource { get; }
    public RendererModelContextPublishCause PublishCause { get; }
}
