/*
 * Holds at most one daemon and forwards health-snapshot requests to it, returning null when none
 * is attached or when the capture throws. Attach replaces the current daemon. Detach clears the
 * slot only if it still holds the same daemon, so a late detach of an old daemon cannot remove a
 * newer one.
 */
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

internal sealed class AgentHealthSnapshotRegistry : IAgentHealthSnapshotSource
{
    private LocalAgentDaemon? _daemon;

    internal void Attach(LocalAgentDaemon daemon)
    {
        ArgumentNullException.ThrowIfNull(daemon);
        Volatile.Write(ref _daemon, daemon);
    }

    internal void Detach(LocalAgentDaemon daemon)
    {
        ArgumentNullException.ThrowIfNull(daemon);
        Interlocked.CompareExchange(ref _daemon, null, daemon);
    }

    public AgentHealthSnapshot? CaptureHealthSnapshot(DateTimeOffset timestamp)
    {
        var daemon = Volatile.Read(ref _daemon);
        if (daemon is null)
        {
            return null;
        }

        try
        {
            return daemon.CaptureHealthSnapshot(timestamp);
        }
        catch
        {
            // Live diagnostics must remain useful and cannot fault idle/scheduled sampling.
            return null;
        }
    }
}
