/*
 * Holds the worker harness kind, the service tier strings, and the categories that summarize agent
 * health and how the agent process ended.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Models;

public enum WorkerHarnessKind
{
    Codex
}

public static class WorkModelServiceTiers
{
    public const string Standard = "standard";
    public const string Fast = "fast";
}

internal enum AgentHealthStatusCategory
{
    Unknown,
    Stopped,
    Starting,
    Ready,
    Working,
    Unavailable,
    Error,
}

internal enum AgentProcessExitCategory
{
    NotStarted,
    Running,
    CleanExit,
    NonZeroExit,
    Stopped,
    LaunchFailed,
    Unknown,
}
