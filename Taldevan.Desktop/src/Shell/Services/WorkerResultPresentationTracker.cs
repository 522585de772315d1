/*
 * Reports each latest worker result from agent snapshots at most once per user session generation.
 * It remembers consumed worker run ids and clears them when the generation changes or Reset is
 * called.
 */
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.Shell.Services;

internal sealed class WorkerResultPresentationTracker
{
    private long _userSessionGeneration = long.MinValue;
    private readonly HashSet<string> _consumedWorkerRunIds = new(StringComparer.Ordinal);

    public bool TryConsume(AgentSnapshot snapshot, out bool success)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (_userSessionGeneration != snapshot.UserSessionGeneration)
        {
            _userSessionGeneration = snapshot.UserSessionGeneration;
            _consumedWorkerRunIds.Clear();
        }

        AgentWorkerResultView? result = snapshot.WorkChat.LatestWorkerResult;
        // Add returns false for an id already seen, so a repeated snapshot yields false; blank ids
        // are never recorded.
        if (result is null ||
            string.IsNullOrWhiteSpace(result.WorkerRunId) ||
            !_consumedWorkerRunIds.Add(result.WorkerRunId))
        {
            success = false;
            return false;
        }

        success = result.Success;
        return true;
    }

    public void Reset()
    {
        _userSessionGeneration = long.MinValue;
        _consumedWorkerRunIds.Clear();
    }
}
