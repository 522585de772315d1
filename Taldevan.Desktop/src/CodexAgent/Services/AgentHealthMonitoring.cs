using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

    /// <summary>
    /// The caller passes the timestamp, so a snapshot can be lined up with other snapshots taken at
    /// the same moment.
    /// </summary>
    internal interface IAgentHealthSnapshotSource
    {
        AgentHealthSnapshot CaptureHealthSnapshot(DateTimeOffset timestamp);
    }

    internal interface IAgentRuntimeHealthSource
    {
        // Combines the adapter's conversation-lifecycle handshake state with the
        // child-only process snapshot below. The first remains application liveness,
        // the second only describes the owned ACP pipe/executable process.
        AgentRuntimeHealthSnapshot CaptureHealthSnapshot(DateTimeOffset timestamp);
    }
