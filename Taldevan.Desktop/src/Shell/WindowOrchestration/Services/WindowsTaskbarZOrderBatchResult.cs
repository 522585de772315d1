/*
 * Gathers the results of one z-order pass: the taskbar lookup, the result for each window, and
 * whether the observed stacking matched the expected order. IsFullyApplied combines these. It
 * relies on AllWindowsApplied requiring IsApplied on every entry, so skipped windows still pass.
 */
namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

internal sealed record WindowsTaskbarZOrderBatchResult
{
    internal WindowsTaskbarZOrderBatchResult(
        WindowsTaskbarWindowLookupResult taskbar,
        IReadOnlyList<WindowsDaldalixWindowZOrderResult> windows,
        bool? matchesDaldalixOrder)
    {
        Taskbar = taskbar;
        // A null list throws, but an empty list is accepted here and then fails IsFullyApplied
        // through its count check.
        Windows = windows ?? throw new ArgumentNullException(nameof(windows));
        MatchesDaldalixOrder = matchesDaldalixOrder;
    }

    internal WindowsTaskbarWindowLookupResult Taskbar { get; }
    internal IReadOnlyList<WindowsDaldalixWindowZOrderResult> Windows { get; }
    internal bool? MatchesDaldalixOrder { get; }

    /// <summary>
    /// Requires exactly three window results, matching the three handles in
    /// WindowsDaldalixWindowHandles; an order check that is unknown (null) counts as not applied.
    /// </summary>
    internal bool IsFullyApplied =>
        Taskbar.IsAvailable &&
        MatchesDaldalixOrder == true &&
        Windows.Count == 3 &&
        AllWindowsApplied(Windows);

    private static bool AllWindowsApplied(
        IReadOnlyList<WindowsDaldalixWindowZOrderResult> windows)
    {
        // Stops at the first window that is not applied. An empty list yields true, so
        // IsFullyApplied must also check the count.
        for (var index = 0; index < windows.Count; index++)
        {
            if (!windows[index].IsApplied)
            {
                return false;
            }
        }

        return true;
    }
}
