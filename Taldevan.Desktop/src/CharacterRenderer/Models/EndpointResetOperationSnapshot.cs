namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

/// <summary>
/// Immutable serial-owned snapshot of one reset generation. Later reset reasons
/// for the same lost endpoint replace this object while preserving the operation ID.
/// </summary>
public sealed record EndpointResetOperationSnapshot
{
    public EndpointResetOperationSnapshot(
        long operationId,
        RendererEndpointLifecycleStamp lostEndpoint,
        RendererEndpointLifecycleStamp replacementEndpoint,
        IReadOnlyCollection<TransportResetReason> reasons,
        bool isInProgress)
    {
        // Operation IDs start at 1, so zero and negative values are rejected rather than treated
        // as "no operation".
        if (operationId <= 0)
            throw new ArgumentOutOfRangeException(nameof(operationId));
        ArgumentNullException.ThrowIfNull(reasons);

        OperationId = operationId;
        LostEndpoint = lostEndpoint;
        ReplacementEndpoint = replacementEndpoint;
        // Copies the reasons into a new array so later changes to the caller's collection cannot
        // alter this snapshot.
        Reasons = Array.AsReadOnly(reasons.ToArray());
        IsInProgress = isInProgress;
    }

    public long OperationId { get; }

    public RendererEndpointLifecycleStamp LostEndpoint { get; }

    public RendererEndpointLifecycleStamp ReplacementEndpoint { get; }

    public IReadOnlyCollection<TransportResetReason> Reasons { get; }

    public bool IsInProgress { get; }
}
