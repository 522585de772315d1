/*
 * Tracks decoded bitmap sizes against a byte ceiling and evicts the oldest registrations when a
 * new one pushes the total over it. Register adds an entry to an id map and an insertion-ordered
 * list under one lock, trims from the front, and returns a lease whose disposal removes the entry
 * without calling its callback. Eviction callbacks are gathered under the lock and run after it is
 * released, so a callback can call back into the budget without deadlocking.
 */
namespace Taldevan.Desktop.Features.WorkChat.Markdown.Images;

/// <summary>
/// Process-wide byte budget retaining decoded bitmaps for constructed visual images.
/// </summary>
internal sealed class WorkerMarkdownDecodedImageBudget
{
    public const long MaximumBytes = 32L * 1024 * 1024;

    public static WorkerMarkdownDecodedImageBudget Shared { get; } = new(MaximumBytes);

    private readonly long _maximumBytes;
    private readonly object _sync = new();
    private readonly Dictionary<long, LinkedListNode<Entry>> _entries = [];
    private readonly LinkedList<Entry> _oldestFirst = [];
    private long _currentBytes;
    private long _nextId;

    public WorkerMarkdownDecodedImageBudget(long maximumBytes = MaximumBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumBytes);
        _maximumBytes = maximumBytes;
    }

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

    public IDisposable Register(long decodedBytes, Action onEvicted)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(decodedBytes);
        ArgumentNullException.ThrowIfNull(onEvicted);
        // An entry larger than the whole budget could never fit, so it is refused instead of
        // evicting everything.
        if (decodedBytes > _maximumBytes)
            throw new ArgumentOutOfRangeException(nameof(decodedBytes));

        List<Action>? evictions = null;
        long id;
        lock (_sync)
        {
            // Ids start at 1 and only increase, so a stale lease cannot release a newer entry.
            id = ++_nextId;
            var entry = new Entry(id, decodedBytes, onEvicted);
            var node = _oldestFirst.AddLast(entry);
            _entries.Add(id, node);
            _currentBytes += decodedBytes;
            // Insertion order is eviction order, and the new entry is last; since it alone fits
            // within the limit, the loop stops before reaching it. Example: with a 32 MiB limit
            // and 30 MiB held, registering 4 MiB evicts the oldest entries until the total is at
            // most 32 MiB.
            while (_currentBytes > _maximumBytes)
            {
                var oldest = _oldestFirst.First;
                if (oldest is null)
                    break;
                RemoveUnderLock(oldest);
                (evictions ??= []).Add(oldest.Value.OnEvicted);
            }
        }
        InvokeEvictions(evictions);
        return new Lease(this, id);
    }

    public void Clear()
    {
        List<Action>? evictions = null;
        lock (_sync)
        {
            if (_oldestFirst.Count > 0)
            {
                evictions = new List<Action>(_oldestFirst.Count);
                foreach (var entry in _oldestFirst)
                    evictions.Add(entry.OnEvicted);
            }
            _entries.Clear();
            _oldestFirst.Clear();
            _currentBytes = 0;
        }
        InvokeEvictions(evictions);
    }

    private static void InvokeEvictions(List<Action>? evictions)
    {
        if (evictions is null) return;
        foreach (var eviction in evictions)
            eviction();
    }

    private void Release(long id)
    {
        lock (_sync)
        {
            if (_entries.TryGetValue(id, out var node))
                RemoveUnderLock(node);
        }
    }

    private void RemoveUnderLock(LinkedListNode<Entry> node)
    {
        _oldestFirst.Remove(node);
        _entries.Remove(node.Value.Id);
        _currentBytes -= node.Value.DecodedBytes;
    }

    private sealed record Entry(long Id, long DecodedBytes, Action OnEvicted);

    /// <summary>
    /// Interlocked.Exchange lets only the first Dispose reach Release, even under concurrent calls;
    /// Release ignores an id that was already evicted or cleared.
    /// </summary>
    private sealed class Lease(WorkerMarkdownDecodedImageBudget owner, long id) : IDisposable
    {
        private WorkerMarkdownDecodedImageBudget? _owner = owner;

        public void Dispose()
        {
            var owner = Interlocked.Exchange(ref _owner, null);
            owner?.Release(id);
        }
    }
}
