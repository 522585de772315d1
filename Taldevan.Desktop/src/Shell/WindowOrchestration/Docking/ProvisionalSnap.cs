/*
 * Carries one provisional window snap through three records: an authorization holding the
 * proposal, a receipt proving the move happened, and an internal result tying the apply outcome to
 * its receipt or error. Each record validates its parts in the constructor and repeats the same
 * checks in Validate(). A receipt is tied to its source pose by requiring the post-move pose
 * revision to be strictly greater than the source revision. A small extension sorts SettleOrigin
 * values into external and non-external.
 */
using Avalonia;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Admission of one read-only snap proposal: the operation key, the source
/// window snapshot it was read against, and the target position in integer
/// physical-desktop coordinates.
/// </summary>
public sealed record ProvisionalSnapAuthorization
{
    private readonly ProvisionalSnapOperationKey operationKey;
    private readonly DockingWindowGeometrySnapshot sourceWindow;
    private readonly PixelPoint targetPosition;

    /// <summary>
    /// The key and snapshot are validated before any field is stored, so a failing check leaves no
    /// half-built record. The target position is not checked, so any PixelPoint, including negative
    /// coordinates, is accepted.
    /// </summary>
    public ProvisionalSnapAuthorization(
        ProvisionalSnapOperationKey operationKey,
        DockingWindowGeometrySnapshot sourceWindow,
        PixelPoint targetPosition)
    {
        operationKey.Validate();
        sourceWindow.Validate();
        this.operationKey = operationKey;
        this.sourceWindow = sourceWindow;
        this.targetPosition = targetPosition;
    }

    public ProvisionalSnapOperationKey OperationKey => operationKey;
    public DockingWindowGeometrySnapshot SourceWindow => sourceWindow;
    public PixelPoint TargetPosition => targetPosition;

    /// <summary>
    /// Rechecks only the key and the snapshot; the target position has no rule to recheck.
    /// </summary>
    public void Validate()
    {
        OperationKey.Validate();
        SourceWindow.Validate();
    }
}

/// <summary>
/// Proof that the window was moved. Carries the operation key, the source
/// pose revision, and the achieved geometry. AppliedWindow carries the
/// window's post-move pose revision, which must be newer than the source one.
/// </summary>
public sealed record ProvisionalSnapApplyReceipt
{
    private readonly ProvisionalSnapOperationKey operationKey;
    private readonly long sourceWindowPoseRevision;
    private readonly DockingWindowGeometrySnapshot appliedWindow;

    public ProvisionalSnapApplyReceipt(
        ProvisionalSnapOperationKey operationKey,
        long sourceWindowPoseRevision,
        DockingWindowGeometrySnapshot appliedWindow)
    {
        operationKey.Validate();
        appliedWindow.Validate();
        // Together with the next check, this means the applied revision is always at least 1. For
        // example, a source revision of 7 needs an applied revision of 8 or more; 7 throws even if
        // the geometry did not change.
        if (sourceWindowPoseRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceWindowPoseRevision));
        }

        if (appliedWindow.WindowPoseRevision <= sourceWindowPoseRevision)
        {
            // Post-move state must be distinguishable from the source pose,
            // even for a no-op move.
            throw new ArgumentException(
                "A provisional snap receipt must carry a new pose operation stamp, including for a no-op move.",
                nameof(appliedWindow));
        }

        this.operationKey = operationKey;
        this.sourceWindowPoseRevision = sourceWindowPoseRevision;
        this.appliedWindow = appliedWindow;
    }

    public ProvisionalSnapOperationKey OperationKey => operationKey;
    public long SourceWindowPoseRevision => sourceWindowPoseRevision;
    public DockingWindowGeometrySnapshot AppliedWindow => appliedWindow;

    /// <summary>
    /// Repeats the constructor's rules so a holder of an existing receipt can recheck it on demand.
    /// </summary>
    public void Validate()
    {
        OperationKey.Validate();
        AppliedWindow.Validate();
        if (SourceWindowPoseRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(SourceWindowPoseRevision));
        }

        if (AppliedWindow.WindowPoseRevision <= SourceWindowPoseRevision)
        {
            throw new ArgumentException(
                "A provisional snap receipt must carry a new pose operation stamp, including for a no-op move.",
                nameof(AppliedWindow));
        }
    }
}

/// <summary>
/// Pairs an outcome with its evidence. Applied must carry a receipt that passes Validate and may
/// carry an error. NotApplied must carry an error and never a receipt.
/// </summary>
internal sealed record ProvisionalSnapApplyResult
{
    private ProvisionalSnapApplyResult(
        ProvisionalSnapApplyOutcome outcome,
        ProvisionalSnapApplyReceipt? receipt,
        Exception? error)
    {
        // Rejects integers cast to the enum that match no declared member, so later outcome checks
        // only see known values.
        if (!Enum.IsDefined(outcome))
        {
            throw new ArgumentOutOfRangeException(nameof(outcome));
        }

        // Under Applied, the error is optional and may be null.
        if (outcome == ProvisionalSnapApplyOutcome.Applied)
        {
            ArgumentNullException.ThrowIfNull(receipt);
            receipt.Validate();
        }
        else
        {
            if (receipt is not null)
            {
                throw new ArgumentException(
                    "A snap that was not applied cannot grant a rollback receipt.",
                    nameof(receipt));
            }

            ArgumentNullException.ThrowIfNull(error);
        }

        Outcome = outcome;
        Receipt = receipt;
        Error = error;
    }

    internal ProvisionalSnapApplyOutcome Outcome { get; }
    internal ProvisionalSnapApplyReceipt? Receipt { get; }
    internal Exception? Error { get; }

    /// <summary>
    /// Lets a move that already happened still return its receipt while also reporting a failure
    /// that occurred after the move.
    /// </summary>
    internal static ProvisionalSnapApplyResult Applied(
        ProvisionalSnapApplyReceipt receipt,
        Exception? postMoveError = null)
        => new(ProvisionalSnapApplyOutcome.Applied, receipt, postMoveError);

    internal static ProvisionalSnapApplyResult NotApplied(Exception error)
        => new(ProvisionalSnapApplyOutcome.NotApplied, null, error);
}

public static class SettleOriginExtensions
{
    /// <summary>
    /// Returns true for exactly the five listed origins. Every other value, including one cast from
    /// an undeclared integer, returns false.
    /// </summary>
    public static bool IsExternal(this SettleOrigin origin)
        => origin is SettleOrigin.ExternalProgrammaticMove
            or SettleOrigin.ScreensChanged
            or SettleOrigin.SurfaceChanged
            or SettleOrigin.ModelRecovered
            or SettleOrigin.MotionSourceActivated;
}
