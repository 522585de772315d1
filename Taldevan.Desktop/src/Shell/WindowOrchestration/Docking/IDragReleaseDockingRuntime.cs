using System.Diagnostics.CodeAnalysis;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Observes the attached window for drag-release docking and applies or rolls back provisional snaps.
/// </summary>
internal interface IDragReleaseDockingRuntime
{
    event Action<SettleOrigin>? WindowPositionChanged;

    bool TryCaptureSnapshot(
        PhysicalDragStateSnapshot physicalDragState,
        [NotNullWhen(true)] out CharacterPostureDockingSnapshot? snapshot);

    ProvisionalSnapApplyResult TryApplyProvisionalSnap(
        ProvisionalSnapAuthorization authorization,
        SettleOrigin origin);

    bool TryRollbackProvisionalSnap(
        ProvisionalSnapAuthorization authorization,
        ProvisionalSnapApplyReceipt receipt,
        SettleOrigin origin);
}
