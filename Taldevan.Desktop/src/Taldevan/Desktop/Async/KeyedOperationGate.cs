/*
 * Gives each key its own async lock so that only one caller per key holds it at a time, while
 * different keys run concurrently. Each key's entry has a one-slot semaphore and a count of
 * callers waiting on it or holding it. EnterAsync creates the entry or joins it under a shared
 * lock and returns a lease. Disposing the lease releases the slot, and the last caller out removes
 * the entry and disposes its semaphore.
 */
namespace Taldevan.Desktop.Async;

internal sealed class KeyedOperationGate<TKey> where TKey : notnull
{
    private readonly object _sync = new();
    private readonly Dictionary<TKey, Entry> _entries = [];

    public async Task<IDisposable> EnterAsync(TKey key, CancellationToken cancellationToken)
    {
        Entry entry;
        lock (_sync)
        {
            if (!_entries.TryGetValue(key, out var existing))
            {
                entry = new Entry();
                _entries.Add(key, entry);
            }
            else
            {
                entry = existing;
            }

            // Counted before waiting so another caller leaving cannot remove and dispose this
            // semaphore while this caller is still waiting on it.
            entry.ReferenceCount++;
        }

        try
        {
            await entry.Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            return new Lease(this, key, entry);
        }
        catch
        {
            // On cancellation or failure the slot was never taken, so only the count is dropped.
            Exit(key, entry, acquired: false);
            throw;
        }
    }

    private void Exit(TKey key, Entry entry, bool acquired)
    {
        if (acquired)
        {
            entry.Semaphore.Release();
        }

        SemaphoreSlim? semaphoreToDispose = null;
        lock (_sync)
        {
            entry.ReferenceCount--;
            // The entry is removed only if the dictionary still maps the key to this exact entry.
            if (entry.ReferenceCount == 0 &&
                _entries.TryGetValue(key, out var current) &&
                ReferenceEquals(current, entry))
            {
                _entries.Remove(key);
                semaphoreToDispose = entry.Semaphore;
            }
        }

        // Disposed outside the lock. No other caller can reach it because the count reached zero
        // under the lock.
        semaphoreToDispose?.Dispose();
    }

    private sealed class Entry
    {
        public int ReferenceCount { get; set; }

        public SemaphoreSlim Semaphore { get; } = new(1, 1);
    }

    private sealed class Lease : IDisposable
    {
        private KeyedOperationGate<TKey>? _owner;
        private readonly TKey _key;
        private readonly Entry _entry;

        public Lease(KeyedOperationGate<TKey> owner, TKey key, Entry entry)
        {
            _owner = owner;
            _key = key;
            _entry = entry;
        }

        public void Dispose()
        {
            // The exchange lets only the first Dispose release the slot, even when several threads
            // dispose the same lease.
            Interlocked.Exchange(ref _owner, null)?.Exit(_key, _entry, acquired: true);
        }
    }
}
