/*
 * Keeps a scrolling view pinned to its bottom as content grows, unless the user has scrolled away.
 * Scrolls run as a chain of callbacks posted through the scheduler. The first scrolls to the end,
 * and a later one checks the result and runs one coalesced follow-up if more requests arrived.
 * While the chain runs, scroll events may set the sticky flag but never clear it. A collection
 * reset saves the earlier sticky state and conversation key, and the reset finishes on the next
 * content change or a posted callback. A generation counter makes callbacks posted before a Detach
 * or re-Attach do nothing.
 */
namespace Taldevan.Desktop.Controls;

internal readonly record struct StickToBottomScrollMetrics(
    double OffsetY,
    double ExtentHeight,
    double ViewportHeight);

internal sealed class StickToBottomScrollCoordinator
{
    /// <summary>
    /// Example: with extent 1000 and viewport 400, offset 593 counts as bottom because 993 is at
    /// least 992.
    /// </summary>
    private const double BottomThreshold = 8;
    /// <summary>
    /// Offset moves of 0.5 or less are not taken as the user scrolling away.
    /// </summary>
    private const double OffsetChangeThreshold = 0.5;

    private readonly IStickToBottomScrollScheduler _scheduler;
    private readonly Action _scrollToEnd;
    private readonly Func<StickToBottomScrollMetrics> _readMetrics;

    private Func<string?>? _getConversationKey;
    private string? _conversationKey;
    private string? _conversationKeyBeforeReset;
    /// <summary>
    /// Posted callbacks capture this value and do nothing if it has changed since.
    /// </summary>
    private long _generation;
    private double _lastOffsetY;
    private bool _attached;
    private bool _stickToBottom = true;
    /// <summary>
    /// Set for a whole scroll chain so the scroll events it causes cannot clear _stickToBottom.
    /// </summary>
    private bool _suppressScrollChanged;
    private bool _scrollChainPending;
    /// <summary>
    /// Requests made during a chain are merged into this single flag, giving at most one extra
    /// scroll.
    /// </summary>
    private bool _scrollFollowUpRequested;
    private bool _resetPending;
    /// <summary>
    /// Ensures only one reset-completion callback is queued for a burst of resets.
    /// </summary>
    private bool _resetCompletionPending;
    private bool _stickToBottomBeforeReset;

    internal bool IsScrollChainPending => _scrollChainPending;
    internal bool IsSuppressingScrollChanged => _suppressScrollChanged;

    public StickToBottomScrollCoordinator(
        IStickToBottomScrollScheduler scheduler,
        Action scrollToEnd,
        Func<StickToBottomScrollMetrics> readMetrics)
    {
        _scheduler = scheduler;
        _scrollToEnd = scrollToEnd;
        _readMetrics = readMetrics;
        // The metrics delegate must already be callable when the object is constructed.
        _lastOffsetY = readMetrics().OffsetY;
    }

    public void Attach(Func<string?> getConversationKey)
    {
        // Earlier callbacks are voided before the new key is read, so nothing left from a previous
        // attachment can scroll this one.
        InvalidatePendingCallbacks();
        _attached = true;
        _getConversationKey = getConversationKey;
        _conversationKey = ReadConversationKey();
        _stickToBottom = true;
        _lastOffsetY = _readMetrics().OffsetY;
        RequestScroll();
    }

    public void Detach()
    {
        InvalidatePendingCallbacks();
        _attached = false;
        _getConversationKey = null;
        _conversationKey = null;
        _conversationKeyBeforeReset = null;
    }

    public void RequestScroll()
    {
        if (!_attached)
        {
            return;
        }

        // Set even when joining a running chain so its follow-up scroll stays suppressed too.
        _suppressScrollChanged = true;
        if (_scrollChainPending)
        {
            _scrollFollowUpRequested = true;
            return;
        }

        _scrollChainPending = true;
        PostLoadedScroll(_generation);
    }

    public void OnContentChanged()
    {
        if (!_attached)
        {
            return;
        }

        // A pending reset decides for itself whether to scroll, so the normal sticky path is
        // skipped.
        if (_resetPending)
        {
            CompletePendingReset();
            return;
        }

        _conversationKey = ReadConversationKey();
        if (_stickToBottom)
        {
            RequestScroll();
        }
    }

    public void OnCollectionReset()
    {
        if (!_attached)
        {
            return;
        }

        // Only the first reset of a burst records the earlier state, so repeated resets keep what
        // was there before the first one.
        if (!_resetPending)
        {
            _resetPending = true;
            _stickToBottomBeforeReset = _stickToBottom;
            _conversationKeyBeforeReset = _conversationKey;
        }

        if (_resetCompletionPending)
        {
            return;
        }

        _resetCompletionPending = true;
        var generation = _generation;
        _scheduler.PostLoaded(() =>
        {
            if (!IsCurrent(generation))
            {
                return;
            }

            // CompletePendingReset returns at once if OnContentChanged has already completed the
            // reset.
            _resetCompletionPending = false;
            CompletePendingReset();
        });
    }

    public void OnScrollChanged()
    {
        if (!_attached)
        {
            return;
        }

        var metrics = _readMetrics();
        var offsetChanged = Math.Abs(metrics.OffsetY - _lastOffsetY) > OffsetChangeThreshold;
        // Stored before the suppression check so the next comparison starts from the latest
        // offset, even for events caused by a programmatic scroll.
        _lastOffsetY = metrics.OffsetY;

        if (_suppressScrollChanged)
        {
            if (IsNearBottom(metrics))
            {
                _stickToBottom = true;
            }
            return;
        }

        if (IsNearBottom(metrics))
        {
            _stickToBottom = true;
            return;
        }

        // A change in extent or viewport that leaves the offset put does not unstick the view.
        if (offsetChanged)
        {
            _stickToBottom = false;
        }
    }

    private void PostLoadedScroll(long generation)
    {
        _scheduler.PostLoaded(() =>
        {
            if (!IsCurrent(generation))
            {
                return;
            }

            _scrollToEnd();
            // Recording the offset right after scrolling means the event that scroll raises sees
            // no offset change.
            _lastOffsetY = _readMetrics().OffsetY;
            _scheduler.PostBackground(() => CompleteScroll(generation));
        });
    }

    private void CompleteScroll(long generation)
    {
        if (!IsCurrent(generation))
        {
            return;
        }

        if (IsNearBottom(_readMetrics()))
        {
            _stickToBottom = true;
        }

        if (_scrollFollowUpRequested)
        {
            _scrollFollowUpRequested = false;
            // The follow-up reuses the same generation, and suppression stays on until a
            // completion finds no follow-up.
            PostLoadedScroll(generation);
            return;
        }

        _scrollChainPending = false;
        _suppressScrollChanged = false;
    }

    private void CompletePendingReset()
    {
        if (!_resetPending)
        {
            return;
        }

        var newConversationKey = ReadConversationKey();
        // Scrolls when the conversation changed, compared ordinally with two null keys counting as
        // equal, or when the view was stuck before the reset. For example, a switch from key "a"
        // to "b" scrolls even if the user had scrolled up.
        var shouldScroll = !string.Equals(
            _conversationKeyBeforeReset,
            newConversationKey,
            StringComparison.Ordinal) || _stickToBottomBeforeReset;

        _conversationKey = newConversationKey;
        _resetPending = false;
        _stickToBottom = shouldScroll;

        if (shouldScroll)
        {
            RequestScroll();
        }
    }

    private void InvalidatePendingCallbacks()
    {
        // _stickToBottom and _lastOffsetY are left alone. Attach sets both itself.
        _generation++;
        _scrollChainPending = false;
        _scrollFollowUpRequested = false;
        _resetPending = false;
        _resetCompletionPending = false;
        _suppressScrollChanged = false;
    }

    private bool IsCurrent(long generation) =>
        _attached && generation == _generation;

    private string? ReadConversationKey() =>
        _getConversationKey?.Invoke();

    private static bool IsNearBottom(StickToBottomScrollMetrics metrics)
    {
        // Content that fits inside the viewport always counts as being at the bottom.
        if (metrics.ExtentHeight <= metrics.ViewportHeight)
        {
            return true;
        }

        return metrics.OffsetY + metrics.ViewportHeight >=
            metrics.ExtentHeight - BottomThreshold;
    }
}
