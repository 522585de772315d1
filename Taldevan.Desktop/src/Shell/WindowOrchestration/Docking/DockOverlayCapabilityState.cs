using System;
using System.Threading;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Immutable hit-testable capability observation consumed by live proxy windows.
/// </summary>
internal sealed record DockOverlayCapabilitySnapshot
{
    /// <summary>Unavailable capability with the lowest monotonic revision.</summary>
    internal static DockOverlayCapabilitySnapshot Unavailable { get; } =
        new(0, isEligible: false);

    /// <summary>Initializes an immutable source-valid capability snapshot.</summary>
    internal DockOverlayCapabilitySnapshot(long revision, bool isEligible)
    {
        if (revision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(revision));
        }

        Revision = revision;
        IsEligible = isEligible;
    }

    /// <summary>Gets the monotonic capability revision.</summary>
    internal long Revision { get; }

    /// <summary>Gets whether a retained drag currently exposes a valid overlay route.</summary>
    internal bool IsEligible { get; }
}

/// <summary>
/// Capability owner publishing authoritative availability before a candidate exists.
/// </summary>
internal sealed class DockOverlayCapabilityState : IDockOverlayCapabilityPublisher, IDockOverlayCapabilitySource
{
    private readonly object _gate = new();
    private DockOverlayCapabilitySnapshot _snapshot =
        DockOverlayCapabilitySnapshot.Unavailable;

    /// <inheritdoc />
    public event Action<DockOverlayCapabilitySnapshot>? Changed;

    /// <inheritdoc />
    public DockOverlayCapabilitySnapshot CaptureSnapshot()
    {
        return Volatile.Read(ref _snapshot);
    }

    /// <inheritdoc />
    public bool Publish(bool isEligible)
    {
        Action<DockOverlayCapabilitySnapshot>? changed;
        DockOverlayCapabilitySnapshot snapshot;
        lock (_gate)
        {
            var current = _snapshot;
            // Repeating the current eligibility publishes nothing and keeps the revision, so
            // listeners see only real transitions.
            if (current.IsEligible == isEligible)
            {
                return false;
            }

            // Revisions must keep increasing for refresh gates to reject already-handled
            // snapshots.
            if (current.Revision == long.MaxValue)
            {
                throw new InvalidOperationException(
                    "Dock overlay capability revision is exhausted.");
            }

            snapshot = new DockOverlayCapabilitySnapshot(
                current.Revision + 1,
                isEligible);
            // Volatile write lets CaptureSnapshot read without the lock and still see a fully
            // built snapshot.
            Volatile.Write(ref _snapshot, snapshot);
            changed = Changed;
        }

        // Invoked outside the lock so handlers can call back into CaptureSnapshot or Publish.
        changed?.Invoke(snapshot);
        return true;
    }
}

/// <summary>
/// Makes one capability-only change reach a live overlay window at most once.
/// </summary>
internal sealed class DockOverlayCapabilityRefreshGate
{
    private readonly object _gate = new();
    private DockOverlayCapabilitySnapshot? _pending;
    private long _handledRevision;

    /// <summary>Stores a live snapshot and consumes a closed snapshot revision.</summary>
    internal bool Observe(
        DockOverlayCapabilitySnapshot snapshot,
        bool isWindowReady)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (_gate)
        {
            // Closing clears live intent, but every previously observed
            // revision remains consumed and cannot be exposed by reopening.
            var handled = Math.Max(
                _handledRevision,
                _pending?.Revision ?? 0);
            if (!isWindowReady)
            {
                _pending = null;
                _handledRevision = Math.Max(handled, snapshot.Revision);
                return false;
            }

            // Older or repeated revisions are ignored, so each change reaches the open window at
            // most once.
            if (snapshot.Revision <= handled)
            {
                return false;
            }

            _pending = snapshot;
            return true;
        }
    }

    /// <summary>Consumes the single pending snapshot for this refresh attempt.</summary>
    internal bool TryConsume(out DockOverlayCapabilitySnapshot snapshot)
    {
        lock (_gate)
        {
            var pending = _pending;
            if (pending is null)
            {
                // Callers must check the return value; the out value is null on failure.
                snapshot = null!;
                return false;
            }

            _pending = null;
            // Consuming marks the revision handled, so observing the same snapshot again returns
            // false.
            _handledRevision = pending.Revision;
            snapshot = pending;
            return true;
        }
    }
}
