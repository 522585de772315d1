using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Taldevan.Desktop.Controls;

/// <summary>
/// Keeps a ScrollViewer pinned to the newest item of a collection: collection changes and scroll
/// events are handed to a StickToBottomScrollCoordinator, which runs its callbacks on the UI thread.
/// </summary>
internal sealed class StickToBottomScrollController : IStickToBottomScrollScheduler
{
    private readonly StickToBottomScrollCoordinator _coordinator;
    private INotifyCollectionChanged? _collection;

    public StickToBottomScrollController(ScrollViewer scrollViewer)
    {
        _coordinator = new StickToBottomScrollCoordinator(
            this,
            scrollViewer.ScrollToEnd,
            () => new StickToBottomScrollMetrics(
                scrollViewer.Offset.Y,
                scrollViewer.Extent.Height,
                scrollViewer.Viewport.Height));
        scrollViewer.ScrollChanged += (_, _) => _coordinator.OnScrollChanged();
    }

    /// <summary>
    /// A null collection detaches; the key tells one conversation from the next, so a switch
    /// scrolls to the end again.
    /// </summary>
    public void SetCollection(INotifyCollectionChanged? collection, Func<string?>? getConversationKey = null)
    {
        if (_collection is not null)
        {
            _collection.CollectionChanged -= OnCollectionChanged;
        }

        _collection = collection;
        if (collection is null)
        {
            _coordinator.Detach();
            return;
        }

        collection.CollectionChanged += OnCollectionChanged;
        _coordinator.Attach(getConversationKey ?? (() => null));
    }

    public void ScrollToEndOnNextLayout() => _coordinator.RequestScroll();

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            _coordinator.OnCollectionReset();
        }
        else
        {
            _coordinator.OnContentChanged();
        }
    }

    void IStickToBottomScrollScheduler.PostLoaded(Action callback) =>
        Dispatcher.UIThread.Post(callback, DispatcherPriority.Loaded);

    void IStickToBottomScrollScheduler.PostBackground(Action callback) =>
        Dispatcher.UIThread.Post(callback, DispatcherPriority.Background);
}
