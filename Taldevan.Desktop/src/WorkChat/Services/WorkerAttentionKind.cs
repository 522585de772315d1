/*
 * The two reasons a worker can need attention: waiting for approval or completed work.
 */
using Avalonia;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

namespace Taldevan.Desktop.Features.WorkChat.Services;

public enum WorkerAttentionKind
{
    ApprovalWait,
    WorkCompleted
}
