/*
 * Keeps at most one pointer capture lease at a time, tracked in a single slot guarded by one lock.
 * Acquiring, releasing and handling a lost capture all follow the same sequence. Each one updates
 * the lease under the lock and then calls the port outside the lock. It then reads the port's
 * captured owner back and reconciles the slot under the lock again, because another entry point
 * may have changed it in between. When reading the port throws, ownership counts as unknown. In
 * that case the lease is parked in CleanupPending and keeps the slot rather than freeing it.
 * Leases send their state reads and operations back through the manager.
 */
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Views;

/// <summary>
/// Lease is non-null only when the outcome is Acquired or CleanupPending.
/// </summary>
internal readonly record struct NativePointerCaptureAcquireResult(
    NativePointerCaptureAcquireOutcome Outcome,
    NativePointerCaptureLease? Lease)
{
    public bool Acquired => Outcome is NativePointerCaptureAcquireOutcome.Acquired;
}

/// <summary>
/// Serializes native pointer capture ownership across entry points that can execute concurrently.
/// Capture ownership is re-observed through the port after every capture change.
/// </summary>
internal sealed class NativePointerCaptureManager
{
    private enum CaptureOwnership
    {
        /// <summary>
        /// Unknown means reading the port's captured owner threw.
        /// </summary>
        Unknown,
        Owned,
        NotOwned,
    }

    private readonly Action<string, Exception>? _reportException;
    private readonly object _gate = new();
    /// <summary>
    /// A non-null slot makes every new TryAcquire return RejectedBusy. This includes a lease stuck
    /// in CleanupPending, which holds the slot until a later release or capture-lost observation
    /// confirms the capture is gone.
    /// </summary>
    private NativePointerCaptureLease? _current;

    public NativePointerCaptureManager(Action<string, Exception>? reportException = null)
    {
        _reportException = reportException;
    }

    public NativePointerCaptureLease? CurrentLease
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    /// <summary>
    /// Claims the slot first, asks the port to capture, and then trusts only what the port reports
    /// back.
    /// </summary>
    public NativePointerCaptureAcquireResult TryAcquire(INativePointerCapturePort port, object owner)
    {
        ArgumentNullException.ThrowIfNull(port);
        ArgumentNullException.ThrowIfNull(owner);

        NativePointerCaptureLease lease;
        lock (_gate)
        {
            if (_current is not null)
            {
                return new NativePointerCaptureAcquireResult(
                    NativePointerCaptureAcquireOutcome.RejectedBusy,
                    Lease: null);
            }

            // The lease is registered before the port call, so a concurrent TryAcquire sees the
            // slot as busy while capture is in progress.
            lease = new NativePointerCaptureLease(this, port, owner);
            _current = lease;
        }

        // A throwing Capture is only reported. The outcome is decided by the observation that
        // follows, so the capture may still have taken effect.
        try
        {
            port.Capture(owner);
        }
        catch (Exception exception)
        {
            ReportException("acquire", exception);
        }

        var ownership = ObserveOwnership(lease, "acquire_observe");
        lock (_gate)
        {
            // A release or capture-lost call cleared or replaced the slot while the port call ran.
            // If the slot is free and the capture is not known to be gone, the lease takes the
            // slot back.
            if (!ReferenceEquals(_current, lease))
            {
                if (_current is null && ownership != CaptureOwnership.NotOwned)
                {
                    _current = lease;
                    lease.State = ownership == CaptureOwnership.Owned
                        ? NativePointerCaptureState.Active
                        : NativePointerCaptureState.CleanupPending;
                    return new NativePointerCaptureAcquireResult(
                        ownership == CaptureOwnership.Owned
                            ? NativePointerCaptureAcquireOutcome.Acquired
                            : NativePointerCaptureAcquireOutcome.CleanupPending,
                        lease);
                }

                lease.State = NativePointerCaptureState.Released;
                return new NativePointerCaptureAcquireResult(
                    NativePointerCaptureAcquireOutcome.RejectedNotCaptured,
                    Lease: null);
            }

            // A concurrent release or capture-lost call has already moved the lease out of
            // Acquiring.
            if (lease.State != NativePointerCaptureState.Acquiring)
            {
                if (lease.State == NativePointerCaptureState.Released)
                {
                    _current = null;
                    return new NativePointerCaptureAcquireResult(
                        NativePointerCaptureAcquireOutcome.RejectedNotCaptured,
                        Lease: null);
                }
                // For example, if a release is still in flight (Releasing), the caller gets the
                // lease back in CleanupPending instead of Acquired.
                lease.State = NativePointerCaptureState.CleanupPending;
                return new NativePointerCaptureAcquireResult(
                    NativePointerCaptureAcquireOutcome.CleanupPending,
                    lease);
            }

            // If the port reports the same owner reference, the result is Acquired. A different
            // element or null frees the slot and returns RejectedNotCaptured. A throwing read
            // returns the lease in CleanupPending so the caller can still release it.
            switch (ownership)
            {
                case CaptureOwnership.Owned:
                    lease.State = NativePointerCaptureState.Active;
                    return new NativePointerCaptureAcquireResult(
                        NativePointerCaptureAcquireOutcome.Acquired,
                        lease);
                case CaptureOwnership.NotOwned:
                    lease.State = NativePointerCaptureState.Released;
                    _current = null;
                    return new NativePointerCaptureAcquireResult(
                        NativePointerCaptureAcquireOutcome.RejectedNotCaptured,
                        Lease: null);
                default:
                    lease.State = NativePointerCaptureState.CleanupPending;
                    return new NativePointerCaptureAcquireResult(
                        NativePointerCaptureAcquireOutcome.CleanupPending,
                        lease);
            }
        }
    }

    internal NativePointerCaptureState GetState(NativePointerCaptureLease lease)
    {
        lock (_gate)
        {
            return lease.State;
        }
    }

    /// <summary>
    /// Returns true only when this lease held the slot and the port confirms it no longer owns the
    /// capture.
    /// </summary>
    internal bool TryRelease(NativePointerCaptureLease lease)
    {
        lock (_gate)
        {
            // Leases that do not hold the slot get false, and so does a second release racing one
            // that is already running.
            if (!ReferenceEquals(_current, lease)
                || lease.State is NativePointerCaptureState.Releasing
                    or NativePointerCaptureState.Released)
            {
                return false;
            }

            lease.State = NativePointerCaptureState.Releasing;
        }

        try
        {
            // Capturing null asks the pointer to drop its capture.
            lease.Port.Capture(owner: null);
        }
        catch (Exception exception)
        {
            ReportException("release", exception);
        }

        var ownership = ObserveOwnership(lease, "release_observe");
        lock (_gate)
        {
            if (!ReferenceEquals(_current, lease))
            {
                // The slot was cleared during the port call, but the capture may still be held.
                // The lease re-takes the slot so the slot is not freed while capture may remain.
                if (_current is null && ownership != CaptureOwnership.NotOwned)
                {
                    _current = lease;
                    lease.State = NativePointerCaptureState.CleanupPending;
                    return false;
                }

                lease.State = NativePointerCaptureState.Released;
                return false;
            }

            if (ownership == CaptureOwnership.NotOwned)
            {
                lease.State = NativePointerCaptureState.Released;
                _current = null;
                return true;
            }
            // The capture is still owned or could not be read. The lease keeps the slot, and since
            // CleanupPending passes the check above, TryRelease can be called again.
            lease.State = NativePointerCaptureState.CleanupPending;
            return false;
        }
    }

    /// <summary>
    /// Confirms a reported loss through the port rather than trusting the notification, and frees
    /// the slot only when the port shows another owner or none.
    /// </summary>
    internal bool ObserveCaptureLost(NativePointerCaptureLease lease)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_current, lease)
                || lease.State == NativePointerCaptureState.Released)
            {
                return false;
            }
        }

        var ownership = ObserveOwnership(lease, "capture_lost_observe");
        lock (_gate)
        {
            if (!ReferenceEquals(_current, lease))
            {
                lease.State = NativePointerCaptureState.Released;
                return false;
            }

            if (ownership == CaptureOwnership.NotOwned)
            {
                lease.State = NativePointerCaptureState.Released;
                _current = null;
                return true;
            }

            // While Acquiring, the lease is left alone so that TryAcquire's own reconciliation
            // decides its state. A still-owned capture changes nothing.
            if (ownership == CaptureOwnership.Unknown
                && lease.State != NativePointerCaptureState.Acquiring)
            {
                lease.State = NativePointerCaptureState.CleanupPending;
            }
            return false;
        }
    }

    private CaptureOwnership ObserveOwnership(
        NativePointerCaptureLease lease,
        string operation)
    {
        try
        {
            // The owners are compared by reference, not by Equals.
            return ReferenceEquals(lease.Port.CapturedOwner, lease.Owner)
                ? CaptureOwnership.Owned
                : CaptureOwnership.NotOwned;
        }
        catch (Exception exception)
        {
            ReportException(operation, exception);
            return CaptureOwnership.Unknown;
        }
    }

    private void ReportException(string operation, Exception exception)
    {
        try
        {
            // Observer failures are swallowed, so a throwing reporter cannot break the
            // reconciliation steps that call it.
            _reportException?.Invoke(operation, exception);
        }
        catch
        {
            // A diagnostic observer cannot change capture ownership.
        }
    }
}

/// <summary>
/// A handle to one capture attempt. Its state is written only by the manager while holding the
/// manager's lock.
/// </summary>
internal sealed class NativePointerCaptureLease
    : IPhysicalDragCaptureLease
{
    private readonly NativePointerCaptureManager _manager;

    internal NativePointerCaptureLease(
        NativePointerCaptureManager manager,
        INativePointerCapturePort port,
        object owner)
    {
        _manager = manager;
        Port = port;
        Owner = owner;
        State = NativePointerCaptureState.Acquiring;
    }

    internal INativePointerCapturePort Port { get; }
    internal object Owner { get; }

    internal NativePointerCaptureState State { get; set; }

    /// <summary>
    /// True in every state except Released, including CleanupPending, where the capture may still
    /// be held.
    /// </summary>
    public bool IsCaptureActive =>
        _manager.GetState(this) is not NativePointerCaptureState.Released;

    internal NativePointerCaptureState CaptureState => _manager.GetState(this);

    public bool TryReleaseCapture()
    {
        return _manager.TryRelease(this);
    }

    public bool ObserveCaptureLost()
    {
        return _manager.ObserveCaptureLost(this);
    }
}
