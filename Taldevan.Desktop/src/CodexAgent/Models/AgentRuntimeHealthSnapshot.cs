namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// Process-level runtime health for assistant providers that expose a child process.
/// </summary>
internal sealed record AgentRuntimeHealthSnapshot(
    AgentChildProcessHealthSnapshot ChildProcess,
    int PendingRpcRequestCount);
