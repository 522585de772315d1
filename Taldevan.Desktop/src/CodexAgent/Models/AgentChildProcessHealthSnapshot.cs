/*
 * Holds one reading of a child process's state: whether it runs, resource figures that may be
 * unavailable, and how it exited.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Models;

internal sealed record AgentChildProcessHealthSnapshot(
    bool IsRunning,
    double? CpuUtilizationPercent,
    long? WorkingSetBytes,
    int? ThreadCount,
    int? HandleCount,
    long? AgeMilliseconds,
    AgentProcessExitCategory ExitCategory,
    int? ExitCode);
