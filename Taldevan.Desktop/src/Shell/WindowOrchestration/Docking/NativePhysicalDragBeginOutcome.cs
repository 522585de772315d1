/*
 * Three outcomes of starting a native physical drag, split by commit point.
 */
namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

internal enum NativePhysicalDragBeginOutcome
{
    RejectedBeforePhysicalCommit,
    Accepted,
    SupersededAfterCommit
}
