/*
 * Holds loaded images under ordinal string keys, bounded by the total length of their encoded
 * bytes, and evicts the least recently used entries first. A dictionary maps keys to nodes of a
 * linked list whose front is the entry most recently read or written, and every operation runs
 * under one lock. An epoch counter, bumped by Clear, lets a writer that captured the epoch earlier
 * skip storing if a clear has happened since.
 */
namespace Taldevan.Desktop.Features.WorkChat.Markdown.Images;

internal sealed class WorkerMarkdownImageMemoryCache
{
    public const int MaximumBytes = 32 * 1024 * 1024;

    private readonly object _sync = new();
    private readonly Dictionary<string, LinkedListNode<CacheEntry>> _entries = new(StringComparer.Ordinal);
    private readonly LinkedList<CacheEntry> _leastRecentlyUsed = [];
    private long _currentBytes;
    private long _epoch;

    public int Count
    {
        get
        {
            lock (_sync)
                return _entries.Count;
        }
    }

    public long CurrentBytes
    {
        get
        {
            lock (_sync)
                return _currentBytes;
        }
    }

    public bool TryGet(string key, out WorkerMarkdownLoadedImage image)
    {
        lock (_sync)
        {
            if (!_entries.TryGetValue(key, out var node))
            {
                image = null!;
                return false;
            }
            _leastRecentlyUsed.Remove(node);
            _leastRecentlyUsed.AddFirst(node);
            image = node.Value.Image;
            return true;
        }
    }

    public void Set(string key, WorkerMarkdownLoadedImage image)
        => SetIfCurrentEpoch(key, image, CaptureEpoch());

    public long CaptureEpoch()
    {
        lock (_sync)
            return _epoch;
    }

    public bool SetIfCurrentEpoch(string key, WorkerMarkdownLoadedImage image, long epoch)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(image);
        // An image bigger than the whole cache is rejected before locking rather than flushing
        // every other entry.
        if (image.EncodedBytes.Length > MaximumBytes)
            return false;

        lock (_sync)
        {
            if (epoch != _epoch) return false;
            // Replacing a key first subtracts the old size, so the byte total stays equal to the
            // sum of stored images.
            if (_entries.Remove(key, out var existingNode))
            {
                _leastRecentlyUsed.Remove(existingNode);
                _currentBytes -= existingNode.Value.Image.EncodedBytes.Length;
            }

            var entry = new CacheEntry(key, image);
            var node = _leastRecentlyUsed.AddFirst(entry);
            _entries.Add(key, node);
            _currentBytes += image.EncodedBytes.Length;
            // Evicts from the back; the new entry at the front alone fits, so it survives.
            // Example: with 30 MiB held, adding 5 MiB removes older entries until the total is at
            // most 32 MiB.
            while (_currentBytes > MaximumBytes)
            {
                var evicted = _leastRecentlyUsed.Last;
                if (evicted is null) break;
                _leastRecentlyUsed.RemoveLast();
                _entries.Remove(evicted.Value.Key);
                _currentBytes -= evicted.Value.Image.EncodedBytes.Length;
            }
            return true;
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _entries.Clear();
            _leastRecentlyUsed.Clear();
            _currentBytes = 0;
            _epoch++;
        }
    }

    private sealed record CacheEntry(string Key, WorkerMarkdownLoadedImage Image);
}
