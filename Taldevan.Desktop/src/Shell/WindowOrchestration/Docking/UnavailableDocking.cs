using System;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

internal sealed class UnavailableDragReleaseDockingRuntime
    : IDragReleaseDockingRuntime
{
    public static UnavailableDragReleaseDockingRuntime Instance { get; } = new();

    private UnavailableDragReleaseDockingRuntime()
    {
    }

    /// <summary>
    /// Both accessors discard the handler, so subscribing keeps no reference and the event is never
    /// raised.
    /// </summary>
    public event Action<SettleOrigin>? WindowPositionChanged
    {
        add
        {
        }

        remove
        {
        }
    }

    /// <summary>
    /// The argument is still validated, so malformed drag state throws here as it would elsewhere.
    /// </summary>
    public bool TryCaptureSnapshot(
        PhysicalDragStateSnapshot physicalDragState,
        out CharacterPostureDockingSnapshot snapshot)
    {
        physicalDragState.Validate();
        // The snapshot is null despite its non-nullable type. Callers must honour the false result
        // before reading it.
        snapshot = null!;
        return false;
    }

    public ProvisionalSnapApplyResult TryApplyProvisionalSnap(
        ProvisionalSnapAuthorization authorization,
        SettleOrigin origin)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        authorization.Validate();
        if (!Enum.IsDefined(origin))
        {
            throw new ArgumentOutOfRangeException(nameof(origin));
        }

        // Failure is reported as a not-applied result carrying the exception rather than by
        // throwing it.
        return ProvisionalSnapApplyResult.NotApplied(
            new InvalidOperationException(
                "The drag release docking runtime is unavailable."));
    }

    public bool TryRollbackProvisionalSnap(
        ProvisionalSnapAuthorization authorization,
        ProvisionalSnapApplyReceipt receipt,
        SettleOrigin origin)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        ArgumentNullException.ThrowIfNull(receipt);
        authorization.Validate();
        receipt.Validate();
        if (!Enum.IsDefined(origin))
        {
            throw new ArgumentOutOfRangeException(nameof(origin));
        }

        // Rollback always fails because no snap was ever applied.
        return false;
    }
}

internal sealed class UnavailableGroundingStageProjectionPort
    : IGroundingStageProjectionPort,
      IGroundingStageProjectionObservationSource,
      IDisposable
{
    public static UnavailableGroundingStageProjectionPort Instance { get; } = new();

    private UnavailableGroundingStageProjectionPort()
    {
    }

    public event Action<GroundingStageProjectionObservation>? ProjectionObserved
    {
        add
        {
        }

        remove
        {
        }
    }

    /// <summary>
    /// The request and its correlation are checked before returning null, which signals that no
    /// projection was queued.
    /// </summary>
    public long? QueueProjection(GroundingStageProjectionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.Correlation.Validate();
        return null;
    }

    /// <summary>
    /// The singleton holds no resources, so Dispose does nothing.
    /// </summary>
    public void Dispose()
    {
    }
}
