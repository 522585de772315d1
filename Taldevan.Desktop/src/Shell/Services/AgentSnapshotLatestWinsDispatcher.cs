using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Shell.Ports;

namespace Taldevan.Desktop.Features.Shell.Services;

/// <summary>
/// Hands agent snapshots to the UI thread, keeping only the newest one while a hand-off is pending.
/// A snapshot from another user session, or one arriving while snapshots are not accepted, is
/// dropped both on arrival and again when it reaches the UI thread.
/// </summary>
internal sealed class AgentSnapshotLatestWinsDispatcher
{
    private readonly IUiDispatcher _dispatcher;
    private readonly Func<long> _expectedUserSessionGeneration;
    private readonly Func<bool> _isAccepting;
    private readonly Action<AgentSnapshot> _apply;
    private AgentSnapshot? _pending;
    private int _isScheduled;

    public AgentSnapshotLatestWinsDispatcher(
        IUiDispatcher dispatcher,
        Func<long> expectedUserSessionGeneration,
        Func<bool> isAccepting,
        Action<AgentSnapshot> apply)
    {
        _dispatcher = dispatcher;
        _expectedUserSessionGeneration = expectedUserSessionGeneration;
        _isAccepting = isAccepting;
        _apply = apply;
    }

    public bool TryEnqueue(AgentSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!IsCurrent(snapshot))
        {
            return false;
        }

        Interlocked.Exchange(ref _pending, snapshot);
        if (Interlocked.Exchange(ref _isScheduled, 1) == 0)
        {
            _dispatcher.Dispatch(Drain);
        }

        return true;
    }

    private void Drain()
    {
        // Cleared before taking the snapshot, so one arriving meanwhile schedules a new drain.
        Volatile.Write(ref _isScheduled, 0);
        var snapshot = Interlocked.Exchange(ref _pending, null);
        if (snapshot is not null && IsCurrent(snapshot))
        {
            _apply(snapshot);
        }
    }

    private bool IsCurrent(AgentSnapshot snapshot)
        => _isAccepting() && snapshot.UserSessionGeneration == _expectedUserSessionGeneration();
}
