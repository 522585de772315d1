/*
 * Counts live uses of marketplace assets so that other code can ask whether a given account's
 * product or release is still in use. Acquire rejects an identity with any empty ID, raises that
 * identity's count under the lock and returns a lease. Disposing the lease lowers the count once,
 * and the entry is removed when it reaches zero. The two queries take the same lock and scan every
 * entry, so all calls are serialized.
 */
namespace Taldevan.Desktop.Features.Marketplace.Services;

/// <summary>
/// An InvalidOperationException with a fixed, user-facing message. Nothing in this file throws it.
/// </summary>
internal sealed class MarketplaceAssetInUseException : InvalidOperationException
{
    public MarketplaceAssetInUseException()
        : base("使用中のアイテムは削除できません。キャラクターの利用を終了してからもう一度お試しください。")
    {
    }
}

internal interface IMarketplaceAssetUsageRegistry
{
    IDisposable Acquire(MarketplaceAssetIdentity identity);
    bool IsReleaseInUse(Guid accountId, Guid productId, Guid releaseId);
    /// <summary>
    /// This default implementation reports no product as in use for implementers that do not
    /// override it. The registry below overrides it.
    /// </summary>
    bool IsProductInUse(Guid accountId, Guid productId) => false;
}

internal sealed class MarketplaceAssetUsageRegistry : IMarketplaceAssetUsageRegistry
{
    private readonly object _gate = new();
    /// <summary>
    /// Lease count per full identity, which includes ItemId. Acquire always stores at least 1 and
    /// Release removes the key instead of storing 0, so every stored entry is at least 1.
    /// </summary>
    private readonly Dictionary<MarketplaceAssetIdentity, int> _counts = new();

    public IDisposable Acquire(MarketplaceAssetIdentity identity)
    {
        Validate(identity);
        lock (_gate)
        {
            // For a new identity TryGetValue leaves count at 0, so the first acquire stores 1 and
            // a second acquire stores 2. Because of checked, an increment past int.MaxValue throws
            // OverflowException instead of wrapping.
            _counts.TryGetValue(identity, out int count);
            _counts[identity] = checked(count + 1);
        }

        // The lease captures the exact identity, so its Release lowers the same key that was
        // raised here.
        return new UsageLease(this, identity);
    }

    public bool IsReleaseInUse(Guid accountId, Guid productId, Guid releaseId)
    {
        // Validate rejects empty IDs, so no such identity can be registered and the answer is
        // false without taking the lock.
        if (accountId == Guid.Empty || productId == Guid.Empty || releaseId == Guid.Empty)
        {
            return false;
        }

        lock (_gate)
        {
            // This is a linear scan because the key also contains ItemId. A live lease on any item
            // of the release makes it in use.
            foreach (KeyValuePair<MarketplaceAssetIdentity, int> entry in _counts)
            {
                if (entry.Value > 0
                    && entry.Key.AccountId == accountId
                    && entry.Key.ProductId == productId
                    && entry.Key.ReleaseId == releaseId)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public bool IsProductInUse(Guid accountId, Guid productId)
    {
        if (accountId == Guid.Empty || productId == Guid.Empty)
        {
            return false;
        }

        lock (_gate)
        {
            // This scan is the same as for releases but ignores ReleaseId, so any live lease on
            // any release of the product counts.
            foreach (KeyValuePair<MarketplaceAssetIdentity, int> entry in _counts)
            {
                if (entry.Value > 0
                    && entry.Key.AccountId == accountId
                    && entry.Key.ProductId == productId)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private void Release(MarketplaceAssetIdentity identity)
    {
        lock (_gate)
        {
            // An unknown identity is ignored rather than treated as an error.
            if (!_counts.TryGetValue(identity, out int count))
            {
                return;
            }

            // A count of 1 removes the key, and a count of 3 becomes 2.
            if (count <= 1)
            {
                _ = _counts.Remove(identity);
            }
            else
            {
                _counts[identity] = count - 1;
            }
        }
    }

    private static void Validate(MarketplaceAssetIdentity identity)
    {
        if (identity.AccountId == Guid.Empty ||
            identity.ProductId == Guid.Empty ||
            identity.ReleaseId == Guid.Empty ||
            identity.ItemId == Guid.Empty)
        {
            throw new ArgumentException("Marketplace asset identity is incomplete.", nameof(identity));
        }
    }

    private sealed class UsageLease(
        MarketplaceAssetUsageRegistry owner,
        MarketplaceAssetIdentity identity) : IDisposable
    {
        private MarketplaceAssetUsageRegistry? _owner = owner;

        /// <summary>
        /// Interlocked.Exchange clears the owner on the first Dispose. A repeated or concurrent
        /// Dispose then finds null and does not lower the count a second time.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.Release(identity);
    }
}
